using System.Collections.Generic;
using System.Linq;

namespace Pelveza.InstallationModel;

/// <summary>
/// The established servicing identities installed by the committed history — the
/// provenance the end-to-end probe requires <em>independent of the registry's own
/// restore block</em>: a registry carrying its own identity is not evidence of having
/// serviced that identity (the trap the probe exists to catch). They are recorded here
/// as History-root entries of category <see cref="ProvenanceCategory.PelvezaCreated"/>,
/// artifact reference form <c>servicing-identity:{purpose}:{principal}</c> — the same
/// Section-6.16 record facts every installer provenance entry uses.
/// </summary>
public sealed record EstablishedServicingIdentity(
    string Principal,
    string Purpose,
    ProvenanceCategory Category,
    bool Superseded);

/// <summary>
/// The servicing-identity provenance convention, dependency-neutral so the F5.7
/// provenance extractor and the registry-content extractor agree on its shape.
/// </summary>
public static class ServicingIdentityProvenance
{
    /// <summary>
    /// Artifact-reference prefix marking a servicing identity as an established
    /// (bootstrap-purpose, general-purpose, or superseded-bootstrap) installation fact.
    /// </summary>
    public const string ArtifactPrefix = "servicing-identity:";

    /// <summary>
    /// The well-formed artifact reference for a servicing identity. Writers must use it
    /// for every identity whose trust entry they create, so consumers find it by the
    /// same formula rather than re-guessing the convention.
    /// </summary>
    public static string ArtifactRefFor(string purpose, string principal) =>
        ArtifactPrefix + purpose + ":" + principal;

    /// <summary>
    /// A null reference throws; the prefix match is ordinal and case-sensitive.
    /// </summary>
    public static bool IsServicingIdentity(string artifactRef) =>
        artifactRef.StartsWith(ArtifactPrefix, System.StringComparison.Ordinal);

    /// <summary>
    /// The servicing identities established by a committed history: every valid
    /// servicing-identity trust entry's provenance, whether current or superseded.
    /// Superseded identities remain established installation facts — the bootstrap
    /// identity's eventual retirement does not make it never-installed (AP-18) — and the
    /// consumer that needs only the current ones filters <see cref="Superseded"/>.
    /// </summary>
    public static IReadOnlyList<EstablishedServicingIdentity> EstablishedFrom(
        HistoryParseResult history)
    {
        // Throws on null history; an empty entry list yields an empty result.
        ArgumentNullException.ThrowIfNull(history);

        // Withdrawn-interrupted entries are left out, but superseded ones are kept and flagged, so
        // a retired identity still counts as established.
        return history.Entries
            .Where(entry =>
                IsServicingIdentity(entry.ArtifactRef)
                && entry.State != DerivedEntryState.Intended)
            .Select(entry =>
            {
                // Example: "servicing-identity:bootstrap:svc-a" gives spec "bootstrap:svc-a",
                // Purpose "bootstrap" and Principal "svc-a".
                string spec = entry.ArtifactRef[ArtifactPrefix.Length..];
                // The split is at the first colon, so a principal may itself contain colons while
                // a purpose cannot.
                int separator = spec.IndexOf(':');
                // With no colon the whole spec becomes the Principal and Purpose is empty.
                return new EstablishedServicingIdentity(
                    separator >= 0 ? spec[(separator + 1)..] : spec,
                    separator >= 0 ? spec[..separator] : string.Empty,
                    entry.Category,
                    entry.State == DerivedEntryState.Superseded);
            })
            .ToList();
    }
}
