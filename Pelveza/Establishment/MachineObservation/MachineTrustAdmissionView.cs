using System.Linq;

namespace Pelveza.Establishment.MachineObservation;

/// <summary>
/// The steady-state source of <see cref="IMachineTrustAdmissionView"/>: how the
/// selected machine trust <b>material itself</b> is admitted.
///
/// <para>
/// Two observations. The operating system's certificate store presence is read
/// through the trust-selector probe; the ledger's admission record is read
/// through the composed provenance reading. The admission <b>state</b> is their
/// combination: trust not admitted, present but not recorded, recorded but not
/// present, and admitted.
/// </para>
/// </summary>
public sealed class MachineTrustAdmissionView : IMachineTrustAdmissionView
{
    private readonly string _selectorCarrierPath;
    private readonly System.Security.Cryptography.X509Certificates.StoreLocation _location;
    private readonly string _storeName;

    /// <param name="selectorCarrierPath">The managed carrier whose committed
    /// <c>TrustSpecificIssuer</c> names the material.</param>
    public MachineTrustAdmissionView(
        string selectorCarrierPath,
        System.Security.Cryptography.X509Certificates.StoreLocation location =
            System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine,
        string storeName = "My")
    {
        _selectorCarrierPath = selectorCarrierPath;
        _location = location;
        _storeName = storeName;
    }

    public MachineTrustAdmissionObservation Observe()
    {
        var selector =
            Pelveza.InstallationProbes.TrustSelectorProbe.Observe(
                _selectorCarrierPath, _location);

        // Admission is judged only for a committed store-lookup selector; any
        // other outcome or selector form yields DivergentOrUnobservable with no material identity.
        if (selector.Outcome != Pelveza.InstallationModel.ObservationOutcome.Committed
            || selector.Form != Pelveza.InstallationModel.TrustSelectorForm.StoreLookup)
        {
            return new MachineTrustAdmissionObservation(
                Pelveza.InstallationContinuation.MachineTrustAdmissionState.DivergentOrUnobservable,
                $"The trust selector is {selector.Outcome}/{selector.Form}; the " +
                "admission state cannot be determined.",
                MaterialIdentity: null);
        }

        // More than one matching candidate means the material cannot be pinned to a single
        // certificate, so no presence or ledger check is attempted.
        if (selector.MatchedCandidateCount > 1)
            return new MachineTrustAdmissionObservation(
                Pelveza.InstallationContinuation.MachineTrustAdmissionState.DivergentOrUnobservable,
                $"The selector resolves to {selector.MatchedCandidateCount} " +
                "representations; the admission state is ambiguous.",
                MaterialIdentity: null);

        // The certificate thumbprint is the last segment of the material identity; case varies.
        var materialIdentity = selector.SelectedMaterialIdentity;
        // A null identity leaves tokens and thumbprint null, which makes both present and admitted
        // false and lands in Absent.
        var tokens = materialIdentity?.Split('/');
        var thumbprint = tokens?.LastOrDefault();
        var present = thumbprint is not null && this.CertificatePresent(thumbprint);
        // Only non-superseded admission records count, compared case-insensitively against the
        // whole identity, not just the thumbprint.
        var admitted = materialIdentity is not null
            && AdmittedMachineTrust().Any(a =>
                !a.Superseded && string.Equals(
                    a.MaterialIdentity, materialIdentity,
                    System.StringComparison.OrdinalIgnoreCase));

        // Present without a record is PresentButUnadmitted, recorded without presence is divergent and
        // reported as DivergentOrUnobservable, and neither is Absent.
        return present switch
        {
            true when admitted => new MachineTrustAdmissionObservation(
                Pelveza.InstallationContinuation.MachineTrustAdmissionState.AdmissionRecorded,
                "The selected material is present and a completed admission records it.",
                materialIdentity),
            true when !admitted => new MachineTrustAdmissionObservation(
                Pelveza.InstallationContinuation.MachineTrustAdmissionState.PresentButUnadmitted,
                "The selected material is present in the store and no admission records it.",
                materialIdentity),
            false when admitted => new MachineTrustAdmissionObservation(
                Pelveza.InstallationContinuation.MachineTrustAdmissionState.DivergentOrUnobservable,
                "An admission records material that is not present in the store; the "
                + "admission state is divergent.",
                materialIdentity),
            _ => new MachineTrustAdmissionObservation(
                Pelveza.InstallationContinuation.MachineTrustAdmissionState.Absent,
                "No trust material is present and no admission records any. After a "
                + "successful install this is a damaged state.",
                MaterialIdentity: null),
        };
    }

    private bool CertificatePresent(string thumbprint)
    {
        try
        {
            using var store = new System.Security.Cryptography.X509Certificates.X509Store(
                _storeName, _location);
            // OpenExistingOnly keeps an observation from creating a missing store; a missing store
            // throws and is treated as absent.
            store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.OpenExistingOnly);
            return store.Certificates.Any(c =>
                string.Equals(c.Thumbprint, thumbprint,
                    System.StringComparison.OrdinalIgnoreCase));
        }
        catch (System.Exception e) when (e is System.Security.Cryptography.CryptographicException
                or System.UnauthorizedAccessException or System.PlatformNotSupportedException)
        {
            // An unreadable, inaccessible or unsupported store reads as not present rather than
            // failing the observation.
            return false;
        }
    }

    /// <summary>
    /// The admitted surface the steady-state reader composes; a read that fails
    /// observes an empty admission rather than failing.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<
        Pelveza.InstallationModel.AdmittedTrustMaterial> AdmittedMachineTrust()
    {
        try
        {
            return Pelveza.ProvenanceStore.ComposedProvenanceReading
                .ReadAdmittedMachineTrust();
        }
        catch (Pelveza.ProvenanceStore.ProvenanceStoreException)
        {
            // A failed ledger read returns an empty list, so a present certificate is then
            // reported as PresentButUnadmitted rather than an error.
            return System.Array.Empty<Pelveza.InstallationModel.AdmittedTrustMaterial>();
        }
        catch (System.IO.IOException)
        {
            return System.Array.Empty<Pelveza.InstallationModel.AdmittedTrustMaterial>();
        }
        catch (System.UnauthorizedAccessException)
        {
            return System.Array.Empty<Pelveza.InstallationModel.AdmittedTrustMaterial>();
        }
    }
}
