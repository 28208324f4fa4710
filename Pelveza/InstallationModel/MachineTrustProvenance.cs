using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Pelveza.InstallationModel;

/// <summary>
/// J4-I3 — the provenance vocabulary, and the seam through which admitting machine
/// trust material and replacing it are intended to become ordinary admissions.
///
/// <para>This is a DECLARED VOCABULARY, not an operational provenance path. It names
/// where a representation lives and how its admissions are recognised in an
/// already-parsed history; nothing here constructs, appends, or transitions anything.</para>
/// </summary>
public static class MachineTrustProvenance
{
    /// <summary>
    /// A trust representation is named by its location, not by its bytes.
    /// </summary>
    public const string ArtifactPrefix = "machine-trust:";

    /// <summary>
    /// The single reserved construction configuration consumed by the relevant programmes.
    /// </summary>
    public const string SelectorConfigSection = "MachineTrust:Certificate";

    /// <summary>
    /// Holds the same two segments as SelectorConfigSection split at its colon, for callers that
    /// walk configuration one key at a time.
    /// </summary>
    public static readonly IReadOnlyList<string> SelectorConfigPath = new[] { "MachineTrust", "Certificate" };

    /// <summary>
    /// The artifact ref under which a material's admission or supersession is written.
    /// </summary>
    public static string ArtifactRefFor(string materialIdentity) => ArtifactPrefix + materialIdentity;

    /// <summary>
    /// J4-I8 — the CONSUMED material identity: store location, store name, and the
    /// thumbprint canonicalised to upper case.
    ///
    /// <para><see cref="MaterialIdentity"/> is a MEMBERSHIP AXIS ONLY; admissibility,
    /// selection, and supersession finding are concerns of the boundary assessment.</para>
    /// </summary>
    public static string MaterialIdentity(StoreLocation location, string storeName, string thumbprint)
        => $"{location}/{storeName}/{thumbprint.ToUpperInvariant()}";

    /// <summary>
    /// J4-I14 — whether an artifact ref names TRUST material at all.
    /// </summary>
    public static bool IsTrustMaterial(string artifactRef) => artifactRef.StartsWith(ArtifactPrefix, StringComparison.Ordinal);

    /// <summary>
    /// J4-I14 — the AdmittedSet for this artifact type, as a projection over a single
    /// already-parsed history. Ordered and superseded entries are carried through,
    /// deliberately NOT collapsed: a resolver needs to know whether one supersedes
    /// another, and flattening "admitted" would discard exactly the distinction the
    /// events record.
    /// </summary>
    public static IReadOnlyList<AdmittedTrustMaterial> AdmittedFrom(HistoryParseResult history)
    {
        ArgumentNullException.ThrowIfNull(history);

        // Entries whose state is the enum default are dropped. Every other state is kept, and only
        // Superseded sets the flag, so superseded admissions survive into the list.
        return history.Entries
            .Where(entry => IsTrustMaterial(entry.ArtifactRef) && entry.State != default(DerivedEntryState))
            .Select(entry => new AdmittedTrustMaterial(
                MaterialIdentity: entry.ArtifactRef[ArtifactPrefix.Length..],
                Category: entry.Category,
                Superseded: entry.State == DerivedEntryState.Superseded))
            .ToList();
    }
}
