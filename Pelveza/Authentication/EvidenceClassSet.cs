using System;
using System.Collections.Generic;
using System.Linq;
using Pelveza.PrincipalCore;

namespace Pelveza.Authentication;

// What an established context satisfied (ADR-016, ATS-15..18).
//
// A COMPOSITION, not a single value: "Authenticated via Passphrase + Possession" is a
// different statement from "via Inherence". A record that could hold only one evidence class
// could not say which combination a context carried. Hence a dedicated type, not an alias for
// IReadOnlySet<EvidenceClass>.
//
// Non-empty by construction (ATS-15). A composition that fails a check establishes no context,
// rather than producing an empty context that later satisfies every rule by iterating over nothing.
public sealed class EvidenceClassSet : IReadOnlyCollection<EvidenceClass>, IEquatable<EvidenceClassSet>
{
    private readonly SortedSet<EvidenceClass> _classes;

    /// <summary>
    /// Private, so every instance passes through Establish and is never empty or holding a class
    /// foreign to its category.
    /// </summary>
    private EvidenceClassSet(SortedSet<EvidenceClass> classes) => _classes = classes;

    // The classes recognized for a Human Principal.
    private static readonly IReadOnlySet<EvidenceClass> HumanClasses =
        new HashSet<EvidenceClass> { EvidenceClass.Knowledge, EvidenceClass.Possession, EvidenceClass.Inherence };

    // The SYSTEM set is DISJOINT from the Human one. Folding the System Verification Key into
    // `HumanClasses` would let a Human passphrase establish a System Principal and a System key
    // establish a Human one (ADR-016, ATS-11..12).
    private static readonly IReadOnlySet<EvidenceClass> SystemClasses =
        new HashSet<EvidenceClass> { EvidenceClass.SystemProving };

    public static IReadOnlySet<EvidenceClass> RecognizedFor(PrincipalCategory category) => category switch
    {
        PrincipalCategory.Human => HumanClasses,
        PrincipalCategory.System => SystemClasses,
        // Any other category has NO defined authentication taxonomy, so it borrows neither the
        // interactive evidence classes nor the SYSTEM key's. Establishing one therefore throws.
        _ => throw new ArgumentOutOfRangeException(
            nameof(category),
            category,
            "No evidence taxonomy is recognized for this Principal category."),
    };

    // Takes the category explicitly. There is no Human fallback: a caller that forgot the
    // category must not silently classify another category's composition as Human.
    //
    // Each class is checked against the CATEGORY'S OWN TAXONOMY. A failure to establish produces no
    // context, rather than a context that says it proved more than it did.
    public static EvidenceClassSet Establish(PrincipalCategory category, params EvidenceClass[] classes)
    {
        ArgumentNullException.ThrowIfNull(classes);
        if (classes.Length == 0)
            throw new ArgumentException(
                "An authentication composition is a non-empty set (ADR-016 ATS-15). Failure to establish produces no context, not an empty composition.",
                nameof(classes));

        var recognized = RecognizedFor(category);
        // Distinct keeps each unrecognized class named once in the message, even when the caller
        // repeated it.
        var unrecognized = classes.Where(c => !recognized.Contains(c)).Distinct().ToList();
        if (unrecognized.Count > 0)
            throw new ArgumentException(
                $"Evidence class(es) {string.Join(", ", unrecognized)} are not recognized for a {category} Principal (ADR-016 ATS-18).",
                nameof(classes));

        // Duplicates collapse here: Establish(Human, Knowledge, Knowledge) yields a set with Count
        // 1, which then equals Establish(Human, Knowledge).
        return new EvidenceClassSet(new SortedSet<EvidenceClass>(classes));
    }

    public int Count => _classes.Count;

    public bool Contains(EvidenceClass evidenceClass) => _classes.Contains(evidenceClass);

    public IEnumerator<EvidenceClass> GetEnumerator() => _classes.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    // Value equality on the SET, not the sequence: two compositions that satisfied the same
    // evidence are the same composition regardless of the order they were gathered in.
    public bool Equals(EvidenceClassSet? other) =>
        other is not null && _classes.SetEquals(other._classes);

    public override bool Equals(object? obj) => Equals(obj as EvidenceClassSet);

    /// <summary>
    /// XOR over members is order-independent, matching set equality; for example {Knowledge,
    /// Possession} hashes the same whichever order built it.
    /// </summary>
    public override int GetHashCode() => _classes.Aggregate(0, (h, c) => h ^ c.GetHashCode());

    // "Knowledge + Inherence" — the order a different set with the same members would print is
    // not observable, because equality treats them as one.
    public override string ToString() => string.Join(" + ", _classes);
}
