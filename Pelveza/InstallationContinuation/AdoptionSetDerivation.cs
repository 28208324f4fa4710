using Pelveza.InstallationModel;

namespace Pelveza.InstallationContinuation;

/// <summary>Length-prefixed append identities for one entry's adoption under one establishment
/// transaction, encoded the way <see cref="Object1TransitionIdentity"/> encodes its phases.</summary>
public static class AdoptionIdentity
{
    private const string Prefix = "adoption.";

    /// <summary>
    /// Both parts are restricted to ASCII letters, digits, '-', '.' and '_', so the identity is a
    /// representable record name; otherwise encoding fails rather than producing another identity.
    /// </summary>
    public static bool TryEncode(string transactionId, string entryIdentity, out string? appendId)
    {
        appendId = null;
        if (!Representable(transactionId) || !Representable(entryIdentity))
        {
            return false;
        }
        // For example, "tx-1" and "e1" give "adoption.4.tx-1.2.e1".
        appendId = $"{Prefix}{transactionId.Length}.{transactionId}.{entryIdentity.Length}.{entryIdentity}";
        return true;
    }

    private static bool Representable(string part) =>
        part.Length > 0 && part.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');
}

/// <summary>The pre-binding entries an establishment transaction owes adoption: those already
/// adopted into its binding and those still outstanding.</summary>
public sealed record AdoptionSet(int Total, int AlreadyAdopted, IReadOnlyList<DerivedEntry> Outstanding)
{
    public bool IsComplete => Outstanding.Count == 0;
}

/// <summary>A derivation's whole result; only <see cref="AdoptionSetFinding.Derived"/> carries a set.</summary>
public sealed record AdoptionSetDerivationResult(AdoptionSetFinding Finding, AdoptionSet? Set, string Detail);

/// <summary>
/// Derives the R8 required adoption set from one Object 8 observation and the accepted Binding
/// Establishment. Anything short of a complete observation refuses: a set derived from part of
/// the container would report adoption complete while entries are unseen.
/// </summary>
public static class AdoptionSetDerivation
{
    public static AdoptionSetDerivationResult Derive(Object8Adaptation adaptation, AcceptedBindingEstablishment? proof)
    {
        var container = adaptation.Container.Outcome;
        if (container is not (ObservationOutcome.Committed or ObservationOutcome.Absent))
            return new(AdoptionSetFinding.ContainerUnobservable, null, $"The Object 8 container is {container}; its membership is not established.");
        if (proof is null)
            return new(AdoptionSetFinding.ContainerUnobservable, null, "No accepted Binding Establishment names a transaction; no adoption set can be derived.");
        // Attempts have no provenance effect; a committed record that is not recognizable is
        // membership this observation could not establish.
        var unestablished = adaptation.Children
            .Where(c => c.InstanceKey.StartsWith(Object8Adapter.CommittedPrefix, StringComparison.Ordinal)
                        && c.Outcome != ObservationOutcome.Committed)
            .Select(c => c.InstanceKey).ToList();
        if (unestablished.Count > 0)
            return new(AdoptionSetFinding.ChildrenUnestablished, null, "Committed records could not be established: " + string.Join(", ", unestablished) + ".");
        if (adaptation.History.Violations.Count > 0)
            return new(AdoptionSetFinding.HistoryViolations, null, string.Join(" ", adaptation.History.Violations.Select(v => v.Description)));
        var adopted = adaptation.History.Entries
            .Where(e => e.Lineage.Kind == LineageAssociationKind.ReAnchored
                        && string.Equals(e.Lineage.EstablishmentTransactionId, proof.TransactionId, StringComparison.Ordinal))
            .ToList();
        var foreign = adopted.Where(e => !string.Equals(e.Lineage.BindingReference, proof.BindingReference, StringComparison.Ordinal)).ToList();
        if (foreign.Count > 0)
            return new(AdoptionSetFinding.AdoptedIntoAnotherBinding, null,
                $"Entries of transaction '{proof.TransactionId}' are adopted into another binding than '{proof.BindingReference}': "
                + string.Join(", ", foreign.Select(e => e.EntryIdentity)) + ".");
        var outstanding = BindingEstablishmentProtocol.OutstandingAdoptions(adaptation.History, proof.TransactionId);
        return new(AdoptionSetFinding.Derived, new AdoptionSet(adopted.Count + outstanding.Count, adopted.Count, outstanding),
            $"{adopted.Count} of {adopted.Count + outstanding.Count} pre-binding entries are adopted into '{proof.BindingReference}'.");
    }
}
