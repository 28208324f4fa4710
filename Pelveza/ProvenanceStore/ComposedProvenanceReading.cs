/*
 * Builds one view of machine-trust provenance from two store roots: trust admitted in the
 * dedicated machine-trust locus, foreign artifacts committed there, and trust material derived
 * from the general store, which is kept apart as not credited. Store, I/O or access errors in any
 * read yield an empty list instead of failing the observation.
 */
using Pelveza.InstallationModel;

namespace Pelveza.ProvenanceStore;

public sealed record ComposedProvenanceObservation(IReadOnlyList<AdmittedTrustMaterial> MachineTrust, IReadOnlyList<AdmittedTrustMaterial> GeneralLocusMachineTrustNotCredited, IReadOnlyList<string> ForeignInMachineTrustLocus);

public static class ComposedProvenanceReading
{
    public static IReadOnlyList<AdmittedTrustMaterial> ReadAdmittedMachineTrust(string? generalRoot = null, string? machineTrustRoot = null) => Observe(generalRoot, machineTrustRoot).MachineTrust;

    public static ComposedProvenanceObservation Observe(string? generalRoot = null, string? machineTrustRoot = null)
    {
        // A null root falls back to that store's default locus.
        var mtRoot = machineTrustRoot ?? MachineTrustAdmissionLocus.DefaultLocus;
        var genRoot = generalRoot ?? Object8Store.DefaultLocus;
        // Each read opens its store separately, so one failing read still leaves the other results
        // intact.
        var machineTrust = ReadAdmittedTrust(() => MachineTrustAdmissionLocus.OpenForObservation(mtRoot).ReadAdmitted());
        var foreign = ReadForeign(() => MachineTrustAdmissionLocus.OpenForObservation(mtRoot).ForeignCommittedArtifacts());
        // General-store history goes through the same admission derivation, but lands in the
        // not-credited field.
        var generalNotCredited = ReadAdmittedTrust(() => MachineTrustProvenance.AdmittedFrom(Object8Store.OpenForObservation(genRoot).ReadCommittedHistory()));
        return new ComposedProvenanceObservation(machineTrust, generalNotCredited, foreign);
    }

    private static IReadOnlyList<AdmittedTrustMaterial> ReadAdmittedTrust(Func<IReadOnlyList<AdmittedTrustMaterial>> read)
    {
        try { return read(); }
        catch (Exception exception) when (exception is ProvenanceStoreException or IOException or UnauthorizedAccessException) { return Array.Empty<AdmittedTrustMaterial>(); }
    }

    private static IReadOnlyList<string> ReadForeign(Func<IReadOnlyList<string>> read)
    {
        try { return read(); }
        catch (Exception exception) when (exception is ProvenanceStoreException or IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
    }
}
