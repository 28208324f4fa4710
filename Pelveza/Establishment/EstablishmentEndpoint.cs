using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Pelveza.Establishment.Contract;
using Pelveza.InstallationContinuation;







namespace Pelveza.Establishment;

/// <summary>
/// The elevated boundary's installation-owner client edge: accepts a requested transition
/// from a client, with one request-correlated result, as an
/// <see cref="IEstablishmentChannel"/>.
///
/// Durable state, not the request, decides the facts: the endpoint re-observes at decision
/// time and authorizes nothing the operator was not shown. Decisions are serialized by the endpoint.
/// </summary>
public sealed class EstablishmentEndpoint : IEstablishmentChannel
{
    /// <summary>
    /// All decisions go through one coordinator, so the semaphore here serializes observation and
    /// action for this endpoint instance only.
    /// </summary>
    private EstablishmentCoordinator _coordinator;

    // Serializes decisions. Observation and mutation are one ordered operation, so two
    // concurrent requests cannot both judge a stale view and both act.
    private readonly SemaphoreSlim _oneAtATime = new(1, 1);

    public EstablishmentEndpoint(EstablishmentCoordinator coordinator)
    {
        _coordinator = coordinator;
    }

    public async Task<EstablishmentDisposition> ObserveAsync(
        ObserveRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Describe(await _coordinator.AuthorizedAsync(ct));
    }

    public async Task<EstablishmentReply> ProceedAsync(
        ProceedRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // An empty or whitespace fingerprint is refused before the lock, so it can never match an
        // empty Malformed fingerprint and proceed.
        if (string.IsNullOrWhiteSpace(request.WorldFingerprint))
        {
            // A reply that carries no world would be a reply the caller cannot confirm.
            return Malformed("The request names no observed world. A request that named none would be a "
                + "request to perform whatever is current.");
        }
        // Casting arbitrary integers to the enum is possible, so undefined intents are refused
        // without observing anything.
        if (!Enum.IsDefined(request.Intent))
        {
            return Malformed($"The request carries an unrecognized intent ({(int)request.Intent}).");
        }

        // Waiting honors cancellation; if it is cancelled the lock was not taken and the finally
        // is never entered.
        await _oneAtATime.WaitAsync(ct);
        try
        {
            // Re-observed under the lock so the fingerprint and the act come from the same view
            // that is then performed.
            var now = await _coordinator.AuthorizedAsync(ct);
            var disposition = Describe(now);

            // Ordinal comparison of lowercase hex; any change in the hashed fields or in the
            // authorized act counts as a moved world.
            if (!string.Equals(
                    request.WorldFingerprint, disposition.WorldFingerprint, StringComparison.Ordinal))
            {
                // The world moved between display and the ask. Saying which changed and
                // performing nothing is the only honest answer; performing the request against
                // the new world would be acting on what the operator was never shown.
                return new EstablishmentReply(
                    EstablishmentRequestOutcome.Stale,
                    "The world moved after this was displayed. Nothing was performed; the current "
                    + "disposition is below.",
                    disposition);
            }

            // Only the Proceed intent is compatible, and only with acts listed in IsCompatible.
            if (!IsCompatible(request.Intent, now.Act))
            {
                return new EstablishmentReply(
                    EstablishmentRequestOutcome.Refused,
                    $"What was supplied ({request.Intent}) is not what '{now.Act}' requires.",
                    disposition);
            }

            // The coordinator's own act is passed, never the request's, so the coordinator
            // observes again and can still refuse if state moved since.
            var outcome = await _coordinator.PerformAsync(now.Act, ct);
            return new EstablishmentReply(
                Translate(outcome.Kind), outcome.Detail, Describe(outcome.Authorized));
        }
        finally
        {
            // Released in finally so an exception or cancellation inside the decision cannot leave
            // later requests blocked.
            _oneAtATime.Release();
        }
    }

    /// <summary>
    /// The empty fingerprint marks that no world was observed for this reply.
    /// </summary>
    private static EstablishmentReply Malformed(string detail) => new(
        EstablishmentRequestOutcome.Refused,
        detail,
        new EstablishmentDisposition(
            WorldFingerprint: string.Empty,
            ActLabel: "Unknown",
            Detail: "No observation was made for a request that could not be understood."));

    private static bool IsCompatible(EstablishmentIntent intent, EstablishmentAct act) => intent switch
    {
        EstablishmentIntent.ProceedWithNoAdditionalMaterial =>
            act is EstablishmentAct.ObserveDurableState
                or EstablishmentAct.PrepareInstitutionalStore
                or EstablishmentAct.EnrolRecoveryKey
                or EstablishmentAct.EstablishBinding
                or EstablishmentAct.ContinueAdoption
                or EstablishmentAct.CompleteTransitionInFlight
                or EstablishmentAct.GenerateMachineTrustMaterial
                or EstablishmentAct.AdmitMachineTrust
                or EstablishmentAct.RequestServingStart
                or EstablishmentAct.AwaitHostServing,
        _ => false,
    };

    /// <summary>
    /// Any kind not listed, including Refused, maps to Refused.
    /// </summary>
    private static EstablishmentRequestOutcome Translate(EstablishmentOutcomeKind kind) => kind switch
    {
        EstablishmentOutcomeKind.Performed => EstablishmentRequestOutcome.Performed,
        EstablishmentOutcomeKind.Resumable => EstablishmentRequestOutcome.Resumable,
        EstablishmentOutcomeKind.Unavailable => EstablishmentRequestOutcome.Unavailable,
        _ => EstablishmentRequestOutcome.Refused,
    };

    private static EstablishmentDisposition Describe(AuthorizedAct authorized) =>
        new(Fingerprint(authorized), authorized.Act.ToString(), authorized.Why);

    /// <summary>
    /// A fingerprint of the world as judged, sufficient to detect that it has moved. It is not a
    /// secret; it identifies a judgment.
    /// </summary>
    private static string Fingerprint(AuthorizedAct authorized)
    {
        // Observation details and reasons are not hashed, apart from the machine-trust reason, so
        // text-only changes do not mark the world as moved.
        var observation = authorized.Observation;
        var constitutional = observation.Constitutional;
        // Fields are joined in a fixed order with a version tag first; reordering fields or
        // changing the tag changes every fingerprint and makes pending requests stale.
        const char separator = '|';
        string joined = string.Join(
            separator,
            "v2",
            observation.Store,
            constitutional.ObservationPerformed,
            constitutional.EstablishmentCommitted,
            constitutional.ContinuationComplete,
            constitutional.TransitionInFlight,
            constitutional.DurableStateContradictory,
            observation.ServingIdentity,
            observation.MachineTrust is null
                ? "trust:none" : $"trust:{observation.MachineTrust.State}:{observation.MachineTrust.Reason}",
            observation.MachineTrustAdmission is null
                ? "adm:none" : $"adm:{observation.MachineTrustAdmission.State}",
            observation.Serving is null
                ? "serving:none" : $"serving:{observation.Serving.Finding}",
            authorized.Act);

        // SHA-256 gives 32 bytes, so the fingerprint is always 64 lowercase hex characters.
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(joined));
        return Convert.ToHexString(bytes).ToLower(CultureInfo.InvariantCulture);
    }
}
