using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelveza.InstallationModel;

/// <summary>
/// An Object 1 read as model observations: the constitutional, bypass and residue reads
/// are observations with provenance and category, so the model's comparison machinery
/// ranges over live Object 1 facts.
/// </summary>
/// <param name="Constitutional">
/// The constitutional carrier's read — considered FIRST by category, never by position.
/// </param>
/// <param name="Bypass">
/// The environment bypass's read, or null when the observed environment carries none.
/// </param>
/// <param name="Residue">
/// Reads of retired or undeclared source surfaces, each adapted as its own observation.
/// </param>
/// <param name="CheckpointFacts">The checkpoint's ledger facts.</param>
/// <param name="Contradictions">Contradictions found between the reads.</param>
public sealed record Object1Adaptation(
    Observation Constitutional,
    Observation? Bypass,
    IReadOnlyList<Observation> Residue,
    TransitionCheckpoint CheckpointFacts,
    IReadOnlyList<ObservationContradiction> Contradictions);

public static class Object1Adapter
{
    public const string ConstitutionalInstance = "constitutional";
    /// <summary>
    /// The environment bypass's instance key, naming the exact transport that carried
    /// the value.
    /// </summary>
    public const string BypassInstance = "bypass:ConnectionStrings__Authoritative";
    public const string ResiduePrefix = "legacy-residue:";
    public const string ResidueEvidence = "unmarked-legacy-checkpoint-residue";
    public const string ServerAnswersEvidence = "server-answers";
    public const string AccessibleAsPrefix = "database-accessible:as=";
    public const string ReadbackMatchEvidence = "current-database-readback-match";

    public static Object1Adaptation Adapt(
        RawCoordinateRead constitutional,
        CoordinateProbeFacts constitutionalProbe,
        RawCoordinateRead? bypass,
        IReadOnlyList<RawCoordinateRead> residue,
        TransitionCheckpoint checkpointFacts,
        ObserverIdentity observer,
        AcquisitionPass pass)
    {
        // Categories are checked instead of trusting argument order, so a bypass or residue read
        // passed first is rejected rather than silently treated as the official value.
        if (constitutional.Category != CoordinateSourceCategory.ConstitutionalCarrier)
            throw new ArgumentException(
                "The first read must be the constitutional carrier; categories are kinds, not an ordering.");
        // A null bypass is allowed and yields a null bypass observation.
        if (bypass is not null && bypass.Category != CoordinateSourceCategory.BypassEnvironment)
            throw new ArgumentException("The bypass read must carry the bypass category.");

        var constitutionalObs = new Observation(
            InstallationObjectId.DatabaseCoordinates,
            ConstitutionalInstance,
            constitutional.CarrierOutcome,
            constitutional.Value,
            observer,
            pass,
            EvidenceFor(constitutional, constitutionalProbe),
            IdentityFor(constitutionalProbe));

        // Bypass reads get no probe evidence or identity, only the carrier marker, so
        // accessibility and schema questions can only be answered from the constitutional read.
        Observation? bypassObs = bypass is null ? null : new Observation(
            InstallationObjectId.DatabaseCoordinates,
            BypassInstance,
            bypass.CarrierOutcome,
            bypass.Value,
            observer,
            pass,
            new[] { "bypass-carrier" },
            Array.Empty<string>());

        // A null residue list is treated as empty. Instance keys follow list position, so the
        // third residue read becomes "legacy-residue:2" and reordering the input renames them.
        var residueObs = (residue ?? new List<RawCoordinateRead>()).Select((read, index) => new Observation(
            InstallationObjectId.DatabaseCoordinates,
            $"{ResiduePrefix}{index}",
            read.CarrierOutcome,
            read.Value,
            observer,
            pass,
            new[] { ResidueEvidence },
            Array.Empty<string>())).ToList();

        var contradictions = new List<ObservationContradiction>();
        // A contradiction needs both reads accepted; a rejected or absent bypass never conflicts.
        // Values are compared ignoring case, so "Host=A" and "host=a" agree.
        if (constitutional.CarrierOutcome == ObservationOutcome.Committed
            && bypass is { CarrierOutcome: ObservationOutcome.Committed }
            && !string.Equals(constitutional.Value, bypass.Value, StringComparison.OrdinalIgnoreCase))
        {
            contradictions.Add(new ObservationContradiction(
                InstallationObjectId.DatabaseCoordinates,
                "The environment bypass names a different coordinate than the constitutional carrier.",
                new[] { ConstitutionalInstance, BypassInstance }));
        }

        return new Object1Adaptation(constitutionalObs, bypassObs, residueObs, checkpointFacts, contradictions);
    }

    /// <summary>
    /// Evidence strings are the contract the queries parse; the accessibility entry is the prefix
    /// followed by the principal, e.g. "database-accessible:as=app_user".
    /// </summary>
    private static IReadOnlyList<string> EvidenceFor(RawCoordinateRead read, CoordinateProbeFacts? probe)
    {
        var evidence = new List<string>();
        if (read.CarrierOutcome == ObservationOutcome.Committed) evidence.Add("parse-valid");
        // Without a probe only parse validity can be recorded.
        if (probe is null) return evidence;

        if (probe.ServerAnswers) evidence.Add(ServerAnswersEvidence);
        var access = probe.Accessibility;
        // An inaccessible result adds nothing, so absence of the entry covers both "not probed"
        // and "probed and refused".
        if (access is { Accessible: true })
            evidence.Add(AccessibleAsPrefix + access.Principal.Principal);
        // Any schema relationship outside the three named ones is reported as divergent.
        if (probe.Schema is { } schema)
            evidence.Add(schema switch
            {
                SchemaRelationship.Match => "schema-match",
                SchemaRelationship.Behind => "schema-behind",
                SchemaRelationship.Ahead => "schema-ahead",
                _ => "schema-divergent",
            });
        // A null readback means not probed and, like false, adds no evidence.
        if (probe.ReadbackMatchesCoordinate == true) evidence.Add(ReadbackMatchEvidence);
        return evidence;
    }

    /// <summary>
    /// The cluster identifier is the only identity fact; without it the identity list is empty.
    /// </summary>
    private static IReadOnlyList<string> IdentityFor(CoordinateProbeFacts? probe) =>
        probe?.ClusterSystemIdentifier is { } id
            ? new[] { "cluster-system-identifier:" + id }
            : Array.Empty<string>();
}

/// <summary>
/// The Object 1 acquisition surface: questions answered over an adapted Object 1 read.
/// </summary>
public static class Object1Queries
{
    /// <summary>
    /// Only an accepted constitutional read supplies the coordinate; the bypass never does, even
    /// when it is the only accepted read.
    /// </summary>
    public static string? CoordinateValue(Object1Adaptation adaptation)
    {
        var c = adaptation.Constitutional;
        return c is not null && c.Outcome == ObservationOutcome.Committed ? c.Value : null;
    }

    /// <summary>
    /// Principal matching ignores case, but the prefix must match exactly as written by the
    /// adapter.
    /// </summary>
    public static bool AccessibleTo(Object1Adaptation adaptation, string principal)
    {
        var c = adaptation.Constitutional;
        return c is not null && c.ValidityEvidence.Any(e =>
            e.StartsWith(Object1Adapter.AccessibleAsPrefix, StringComparison.Ordinal)
            && string.Equals(e[Object1Adapter.AccessibleAsPrefix.Length..], principal,
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Ownership follows the character of the value authority: Object-1-owned content is
    /// owned by PROVENANCE, and nothing else.
    /// </summary>
    public static bool OwnershipEstablished(Object1Adaptation adaptation, ProvenanceEntry provenance)
        => Ownership.IsOwned(provenance);
}
