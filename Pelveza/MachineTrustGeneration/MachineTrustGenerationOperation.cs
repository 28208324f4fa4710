namespace Pelveza.MachineTrustGeneration;

/// <summary>
/// The generate-if-absent / converge-if-present administrative act for the
/// machine's own serving certificate.
/// </summary>
/// <remarks>
/// <para>
/// This composes two seams supplied to it:
/// </para>
/// <list type="number">
///   <item><description>read the candidates under the governed subject →
///     <see cref="IMachineCertStore.FindBySubject"/>;</description></item>
///   <item><description>select one, keep it, grant the fixed serving principal the
///     read ACE on its private key, and stage the selector →
///     <see cref="IMachineCertStore"/> and <see cref="ISelectorCarrier"/>.</description></item>
/// </list>
/// </remarks>
public sealed class MachineTrustGenerationOperation
{
    private readonly IMachineCertStore _store;
    private readonly ISelectorCarrier _carrier;
    private readonly Func<DateTimeOffset> _now;
    private readonly ServingPosture _posture;

    /// <summary>
    /// Initializes a convergence act against the supplied seams, carrying the
    /// chosen serving posture.
    /// </summary>
    /// <param name="store">The governed store, or an inert fake.</param>
    /// <param name="selector">
    /// The selector carrier that records the subject / store / location of the
    /// governed material.
    /// </param>
    /// <param name="now">The clock against which candidate validity is judged.</param>
    /// <param name="posture">
    /// The serving posture to generate and bind under.
    /// <see cref="ServingPosture.Standalone"/> is the default.
    /// </param>
    public MachineTrustGenerationOperation(
        IMachineCertStore store,
        ISelectorCarrier selector,
        Func<DateTimeOffset> now,
        ServingPosture posture = ServingPosture.Standalone)
    {
        _store = store;
        _carrier = selector;
        _now = now;
        _posture = posture;
    }

    /// <summary>Performs one convergence act under the injected store and carrier.</summary>
    /// <returns>The typed outcome, with its exit status and a deterministic detail line.</returns>
    public GenerationResult Converge()
    {
        // The serving identity is resolved once for the posture and used both
        // for the subject lookup and for generation.
        var identity = MachineTrustGenerationPolicy.IdentityFor(_posture);
        // The subject comes from the posture's identity, so the Server posture looks up "CN=" plus
        // the resolved host name, not the CN=localhost constant.
        var subject = identity.SubjectDistinguishedName;

        // The store could not be read at all: fail closed, with nothing generated.
        IReadOnlyList<MachineTrustCandidate> candidates;
        try
        {
            // Materialised here so the enumeration, and any exception it throws, happens inside
            // this try rather than later during filtering.
            candidates = _store.FindBySubject(subject).ToList();
        }
        catch (Exception ex)
        {
            return new GenerationResult(
                GenerationOutcome.Failed,
                null,
                $"the certificate store could not be read ({ex.GetType().Name}); nothing was generated.");
        }

        // The clock is read once so every candidate is judged against the same moment; a
        // certificate expiring exactly at that moment is not valid.
        var moment = _now();
        // A candidate counts only with a private key that is definitively non-exportable and not
        // yet expired; an ambiguous export classification arrives as exportable and is excluded.
        var valid = candidates
            .Where(c => c.HasPrivateKey && !c.KeyIsExportable && c.NotAfter > moment)
            .ToList();

        // Several valid non-exportable candidates: ambiguity, established
        // deterministically rather than resolved by arbitrary selection.
        if (valid.Count > 1)
        {
            return new GenerationResult(
                GenerationOutcome.RefusedConflicting,
                null,
                $"{valid.Count} valid candidates already exist under '{subject}'; refusing rather than choosing one or minting another.");
        }

        // Certificates exist under the subject but none is a valid non-exportable
        // candidate: mint-protection also refuses, rather than minting beside them.
        if (valid.Count == 0 && candidates.Count > 0)
        {
            // Expired, exportable or keyless certificates under the subject block minting, so a
            // second certificate is never created beside them; clearing them is left to the
            // administrator.
            return new GenerationResult(
                GenerationOutcome.RefusedConflicting,
                null,
                $"certificate(s) exist under '{subject}' but none is a valid non-exportable candidate; refusing rather than minting beside them.");
        }

        try
        {
            string thumbprint;
            GenerationOutcome outcome;
            if (valid.Count == 1)
            {
                // Converge: the single valid candidate stands; mint nothing.
                thumbprint = valid[0].Thumbprint;
                outcome = GenerationOutcome.Converged;
            }
            else
            {
                // Generate: no certificate under the subject at all.
                thumbprint = _store.CreateSelfSignedNonExportable(identity);
                outcome = GenerationOutcome.Generated;
            }

            // Both branches perform the governed grant and stage the selector.
            if (!_store.ServingPrincipalHasKeyRead(thumbprint, MachineTrustGenerationPolicy.ServingPrincipal))
            {
                _store.GrantServingPrincipalKeyRead(thumbprint, MachineTrustGenerationPolicy.ServingPrincipal);
            }

            // The selector is rewritten only when it disagrees, so a matching file is left
            // untouched on convergence.
            if (!SelectorNamesGovernedMaterial(_carrier.Read(), subject))
            {
                _carrier.Write(
                    subject,
                    MachineTrustGenerationPolicy.StoreName,
                    MachineTrustGenerationPolicy.StoreLocation);
            }

            var detail = outcome == GenerationOutcome.Generated
                ? $"generated Pelveza machine-trust material {thumbprint}; present and unadmitted."
                : $"converged existing Pelveza machine-trust material {thumbprint}; present and unadmitted.";
            return new GenerationResult(outcome, thumbprint, detail);
        }
        catch (Exception ex)
        {
            return new GenerationResult(
                GenerationOutcome.Failed,
                null,
                $"the generation effect could not be completed ({ex.GetType().Name}); nothing institutional was recorded.");
        }
    }

    // The carried binding names exactly this act's subject / store / location —
    // present, non-blank, and agreeing — so a complete, well-named, but stale
    // binding (naming something else) does not converge: the authored selector
    // is then restaged to name the governed material actually in the store.
    private static bool SelectorNamesGovernedMaterial(SelectorState selector, string subject)
    {
        // Comparisons ignore case, so "my" and "localmachine" in the file count as agreeing and
        // are not rewritten.
        return selector.Present
            && string.Equals(selector.SubjectDistinguishedName, subject, StringComparison.OrdinalIgnoreCase)
            && string.Equals(selector.StoreName, MachineTrustGenerationPolicy.StoreName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(selector.StoreLocation, MachineTrustGenerationPolicy.StoreLocation, StringComparison.OrdinalIgnoreCase);
    }
}
