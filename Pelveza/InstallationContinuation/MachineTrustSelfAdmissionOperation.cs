using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using Pelveza.InstallationModel;
using Pelveza.InstallationProbes;
using Pelveza.ProvenanceStore;

namespace Pelveza.InstallationContinuation;

/// <summary>
/// The application seam of MA-D's first application abstraction: a complete
/// machine-trust self-admission — one generated representation observed, named, and
/// admitted through the machine-trust locus, and nothing else.
///
/// <para>Admission refuses when the selector is not a usable store-lookup selector,
/// when it resolves to more than one subject, when no generated material is present,
/// when the material is not the Pelveza-created standalone kind (external material is
/// admitted through its own path), or when an admission for the same material already
/// reads as current.</para>
///
/// <para>Admitted, never accepted: the locus records that the material exists and this
/// record marked it. It says nothing about whether any process can serve with it —
/// presence is not usability. The supersession seam (MA-D's second abstraction) moves a
/// material's state to SUPERSEDED without deleting it; this operation only admits.</para>
/// </summary>
[SupportedOSPlatform("windows")]
public static class MachineTrustSelfAdmissionOperation
{
    /// <summary>
    /// Refusals run cheapest first and each returns before any write, so a refusal never leaves a
    /// record behind. The admissionTransactionId parameter is not read; the transaction token is
    /// generated fresh below.
    /// </summary>
    public static SelfAdmissionResult Admit(
        SelectedGeneratedMaterial observed,
        MachineTrustAdmissionLocus locus,
        string admissionTransactionId,
        LineageAssociation lineage)
    {
        ArgumentNullException.ThrowIfNull(observed);
        ArgumentNullException.ThrowIfNull(locus);
        ArgumentNullException.ThrowIfNull(lineage);

        if (observed.SelectorOutcome != ObservationOutcome.Committed
            || observed.SelectorForm != TrustSelectorForm.StoreLookup)
        {
            return new(SelfAdmissionOutcome.RefusedSelectorUnusable,
                $"The selector is {observed.SelectorOutcome}/{observed.SelectorForm}, not a usable store-lookup selector. Nothing was recorded.");
        }
        // Ambiguity is checked before absence, so a selector matching two certificates reports
        // ambiguity even when the store read found neither.
        if (observed.MatchedCandidateCount > 1)
        {
            return new(SelfAdmissionOutcome.RefusedSelectorAmbiguous,
                $"The selector resolves to {observed.MatchedCandidateCount} representations; there is no single subject to admit. Nothing was recorded.");
        }
        // A count of zero is refused here even when a thumbprint and certificate were read,
        // because the selector itself matched nothing.
        if (!observed.CandidatePresent
            || string.IsNullOrWhiteSpace(observed.Thumbprint)
            || observed.MatchedCandidateCount < 1)
        {
            return new(SelfAdmissionOutcome.RefusedMaterialAbsent,
                "No generated material is present for the selector to name. Admission refuses; it does not generate. Nothing was recorded.");
        }
        if (!PelvezaCreatedMaterialPolicy.Matches(
                observed.SubjectDistinguishedName, observed.IssuerDistinguishedName))
        {
            return new(SelfAdmissionOutcome.RefusedNotPelvezaCreated,
                $"'{observed.SubjectDistinguishedName}' (issuer '{observed.IssuerDistinguishedName}') is not the Pelveza-created "
                + "standalone material; external material is admitted through its own path. Nothing was recorded.");
        }

        // Identity is the scope/store/thumbprint record identity of the observation.
        var materialIdentity = MachineTrustProvenance.MaterialIdentity(
            observed.Location, observed.StoreName, observed.Thumbprint!);

        // Only non-superseded admissions block. A superseded admission of the same material may be
        // admitted again, which appends a new entry beside the old one.
        if (locus.ReadAdmitted().Any(a =>
                !a.Superseded
                && string.Equals(a.MaterialIdentity, materialIdentity, StringComparison.OrdinalIgnoreCase)))
        {
            return new(SelfAdmissionOutcome.RefusedAlreadyAdmitted,
                "A completed admission already records this material; nothing was recorded and nothing changed.",
                materialIdentity);
        }

        // The "N" format gives 32 hex digits with no hyphens, so the "mtsa-i-" and "mtsa-c-"
        // record ids share one token and pair up.
        string admissionTxn = Guid.NewGuid().ToString("N");

        try
        {
            locus.AppendAdmissionIntent(
                observed.Location,
                observed.StoreName,
                observed.Thumbprint!,
                ProvenanceCategory.PelvezaCreated,
                RecordedDisposition.InstallationOwned,
                lineage,
                entryIdentity: admissionTxn,
                appendId: $"mtsa-i-{admissionTxn}");
        }
        catch (Exception ex) when (ex is ProvenanceStoreException or IOException or UnauthorizedAccessException)
        {
            // The same FailedAfterIntent kind is used here, but no transaction id is returned
            // because the intent did not land.
            return new(SelfAdmissionOutcome.FailedAfterIntent,
                $"The admission intent could not be recorded: {ex.GetType().Name}. Nothing was recorded.", materialIdentity);
        }

        try
        {
            // The completion is keyed by the intent's token, so it must follow a successful intent
            // append and never stand alone.
            locus.AppendAdmissionCompletion(admissionTxn, appendId: $"mtsa-c-{admissionTxn}");
        }
        catch (Exception ex) when (ex is ProvenanceStoreException or IOException or UnauthorizedAccessException)
        {
            // The intent survives and records no admission.
            return new(SelfAdmissionOutcome.FailedAfterIntent,
                $"The admission completion did not land: {ex.GetType().Name}. The intent stands and records no admission.",
                materialIdentity, admissionTxn);
        }

        // A completed append is not trusted on its own; success is claimed only when the admission
        // reads back from the locus.
        if (!locus.ReadAdmitted().Any(a => string.Equals(a.MaterialIdentity, materialIdentity, StringComparison.OrdinalIgnoreCase)))
        {
            return new(SelfAdmissionOutcome.FailedAfterIntent,
                "The admission did not read back from the locus after completion.", materialIdentity, admissionTxn);
        }

        return new(SelfAdmissionOutcome.Admitted,
            $"Admitted {materialIdentity} as PelvezaCreated. This records provenance only; the host proves serving usability separately.",
            materialIdentity, admissionTxn);
    }

    /// <summary>The live observation of the generated-material location: the selector's
    /// matched public certificate, read from the named store for its subject and issuer.</summary>
    public static SelectedGeneratedMaterial Observe(
        StoreLocation location, string storeName, string selectorCarrierPath)
    {
        var observation = TrustSelectorProbe.Observe(selectorCarrierPath, location);
        // Takes the segment after the last '/' of the selected identity as the thumbprint. A null
        // identity leaves the thumbprint null, so the store is not read and the material reports
        // as absent.
        var thumbprint = observation.SelectedMaterialIdentity?
            .Split('/').LastOrDefault();
        string? subject = null, issuer = null;
        var present = false;
        if (thumbprint is not null)
        {
            (present, subject, issuer) = ReadPublicCertificate(location, storeName, thumbprint);
        }

        return new SelectedGeneratedMaterial(
            observation.Outcome, observation.Form, observation.MatchedCandidateCount,
            location, storeName, thumbprint, present, subject, issuer);
    }

    /// <summary>
    /// Store or permission failures collapse to "not present", which Admit turns into
    /// RefusedMaterialAbsent rather than throwing.
    /// </summary>
    private static (bool Present, string? Subject, string? Issuer) ReadPublicCertificate(
        StoreLocation location, string storeName, string thumbprint)
    {
        try
        {
            using var store = new X509Store(storeName, location);
            // OpenExistingOnly keeps the read from creating a store that does not exist.
            store.Open(OpenFlags.OpenExistingOnly);
            // Thumbprints compare case-insensitively because the selector's hex case may differ
            // from the store's.
            var certificate = store.Certificates.FirstOrDefault(c =>
                string.Equals(c.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase));
            // Only the public subject fields continue, never private material.
            return certificate is null
                ? (false, null, null)
                : (true, certificate.Subject, certificate.Issuer);
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
            or UnauthorizedAccessException
            or PlatformNotSupportedException)
        {
            return (false, null, null);
        }
    }
}
