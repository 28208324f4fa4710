/*
 * Decides whether a recovery ceremony's presentations satisfy a required set of constituents.
 * Compose refuses unless the ceremony was entered and carries a challenge. For each required
 * constituent it then demands exactly one registered verifier and exactly one presentation, and
 * checks that presentation against the ceremony's challenge. After that loop, presentations for
 * constituents outside the set are refused, and success wraps the ceremony with the verified set.
 */
using System.Collections.Generic;
using System.Linq;

namespace Pelveza.Authentication;

public sealed class RecoveryEvidenceComposition
{
    private readonly IReadOnlyList<IRecoveryConstituentVerifier> _verifiers;
    private readonly IReadOnlySet<RecoveryConstituent> _required;

    public RecoveryEvidenceComposition(IEnumerable<IRecoveryConstituentVerifier> verifiers, IReadOnlySet<RecoveryConstituent>? required = null)
    {
        // The verifiers are copied into an array, so later changes to the source sequence have no
        // effect; a null sequence throws.
        _verifiers = verifiers?.ToArray() ?? throw new System.ArgumentNullException(nameof(verifiers));
        _required  = required ?? RequiredForRestoreAndDeclare;
    }

    // The required set used when the deployment supplies none: restore and declare,
    // the two-of-two pair.
    public static IReadOnlySet<RecoveryConstituent> RequiredForRestoreAndDeclare { get; } =
        new HashSet<RecoveryConstituent> { RecoveryConstituent.InstitutionCustodied, RecoveryConstituent.DeploymentResident };

    public RecoveryCompositionOutcome Compose(RecoveryCeremonyEntry ceremony, IReadOnlyList<RecoveryConstituentPresentation> presentations)
    {
        System.ArgumentNullException.ThrowIfNull(ceremony);
        System.ArgumentNullException.ThrowIfNull(presentations);

        if (!ceremony.Entered || ceremony.Challenge is not { } challenge)
            return RecoveryCompositionOutcome.Refused("Composition requires a ceremony that was entered.");

        var verified = new HashSet<RecoveryConstituent>();
        // An empty required set skips this loop, so any presentation then refuses at the next
        // check.
        foreach (var constituent in _required)
        {
            var verifiers = _verifiers.Where(v => v.Constituent == constituent).ToArray();
            // Zero verifiers and two verifiers both refuse, so a duplicate registration never has
            // to be chosen between.
            if (verifiers.Length != 1)
                return RecoveryCompositionOutcome.Refused(
                    $"Recovery constituent {constituent} has {verifiers.Length} registered verifiers; exactly one is required.");

            var presented = presentations.Where(p => p.Constituent == constituent).ToArray();
            if (presented.Length != 1)
                return RecoveryCompositionOutcome.Refused(
                    $"Recovery constituent {constituent} was presented {presented.Length} times; exactly one is required.");

            if (!verifiers[0].Verify(presented[0], challenge))
                return RecoveryCompositionOutcome.Refused($"Recovery constituent {constituent} did not verify.");

            verified.Add(constituent);
        }

        // If the required set holds only InstitutionCustodied, a DeploymentResident presentation
        // refuses here even though the loop passed.
        if (presentations.Any(p => !_required.Contains(p.Constituent)))
            return RecoveryCompositionOutcome.Refused("A presentation was made for a constituent this posture does not require.");

        if (!verified.SetEquals(_required))
            return RecoveryCompositionOutcome.Refused("Not every required recovery constituent verified.");

        return RecoveryCompositionOutcome.Composed(RecoveryComposition.Of(ceremony, verified));
    }
}
