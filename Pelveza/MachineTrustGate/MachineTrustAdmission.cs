using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Pelveza.InstallationModel;
using Pelveza.ProvenanceStore;

namespace Pelveza.MachineTrustGate;

/// <summary>
/// The machine-trust admission gate: the serving material the configuration selects must be
/// admitted by a completed, non-superseded admission in the machine-trust admission locus, the
/// record the machine-trust ceremony writes. Required in every environment.
/// </summary>
public static class MachineTrustAdmission
{
    /// <summary>The serving-state reason the host records when this gate refuses.</summary>
    public const string NotAdmitted = "MACHINE_TRUST_NOT_ADMITTED";

    /// <summary>
    /// Throws <see cref="InvalidOperationException"/> unless the selected material is admitted.
    /// </summary>
    /// <param name="admissionLocusRoot">The admission locus; null reads the canonical
    /// <see cref="MachineTrustAdmissionLocus.DefaultLocus"/>, as the composed provenance reading does.</param>
    public static void RequireAdmitted(
        IConfiguration configuration, IHostEnvironment environment, string? admissionLocusRoot = null)
    {
        var selected = MachineTrustServingGate.Select(configuration, environment);
        using var certificate = selected.Certificate
            ?? throw Refusal(selected.Detail);
        var materialIdentity = MachineTrustProvenance.MaterialIdentity(
            selected.Location, selected.StoreName!, certificate.Thumbprint);

        IReadOnlyList<AdmittedTrustMaterial> admitted;
        try
        {
            admitted = MachineTrustAdmissionLocus
                .OpenForObservation(admissionLocusRoot ?? MachineTrustAdmissionLocus.DefaultLocus)
                .ReadAdmitted();
        }
        catch (Exception e) when (e is ProvenanceStoreException or IOException or UnauthorizedAccessException)
        {
            // An unreadable locus admits nothing.
            throw Refusal($"The machine-trust admission locus could not be read ({e.GetType().Name}: {e.Message}).");
        }

        // Only a current admission counts; a superseded one no longer admits its material.
        if (!admitted.Any(a => !a.Superseded
                && string.Equals(a.MaterialIdentity, materialIdentity, StringComparison.OrdinalIgnoreCase)))
            throw Refusal($"No current admission records the selected serving material {materialIdentity}.");
    }

    private static InvalidOperationException Refusal(string detail) =>
        new($"{NotAdmitted}: {detail} Machine trust is admitted through the machine-trust ceremony.");
}
