using Pelveza.Authentication;
using Pelveza.Authorization;
using Pelveza.Contracts;
using Pelveza.InstitutionalConfiguration;
using Pelveza.Kernel;
using Pelveza.OperationalHistory;
using Pelveza.Persistence;
using Pelveza.PrincipalCore;

namespace Pelveza.Orchestration;

/// <summary>
/// Reads and sets the deployment's name and <b>its loan and overdue-fine policy</b> (ADR-0033 /
/// §18.1), end to end. Get/Set resolve the attributed Actor from their authenticated Principal,
/// consult policy via Authorization (<c>Configuration.*</c> acts),
/// then read/commit through the authoritative store. Setting follows the ADR-0030
/// <b>DisruptiveOperation</b> class: the configuration effect and a SELF-EFFECT-DERIVED Occurrence
/// commit together in ONE transition, and a stale expected version is a concurrency conflict the
/// optimistic store detects (ADR-0030 Decision #3).
/// </summary>
public sealed class InstitutionalConfigurationOrchestrator : IInstitutionalConfigurationOrchestrator
{
    /// <summary>The effect-derived occurrence type the set step records.</summary>
    public const string OccurrenceType = "InstitutionalConfigurationSet";

    private readonly IPrincipalDirectory _principals;
    private readonly IAuthorizationService _authorization;
    private readonly IInstitutionalConfigurationStore _configuration;
    private readonly IAuthoritativeStore _store;
    private readonly IClock _clock;

    // The single institutional configuration row, so a set's effect names it as its target.
    private const string InstitutionalConfigurationRowSubject = "authoritative-deployment-configuration";

    /// <summary>Assembles the orchestrator over the same authoritative seams every other vertical uses.</summary>
    public InstitutionalConfigurationOrchestrator(
        IPrincipalDirectory principals, IAuthorizationService authorization,
        IInstitutionalConfigurationStore configuration, IAuthoritativeStore store, IClock clock)
    {
        _principals = principals;
        _authorization = authorization;
        _configuration = configuration;
        _store = store;
        _clock = clock;
    }

    /// <inheritdoc />
    public async Task<InstitutionalConfigurationView> GetAsync(
        EstablishedActor establishedActor, CancellationToken ct = default)
    {
        // Reads throw on denial while SetAsync returns a typed response; callers must handle
        // AuthorizationDeniedException here.
        RequireAuthorized(establishedActor, InstitutionalConfigurationActs.Read);
        return View(await _configuration.GetAsync(ct));
    }

    /// <inheritdoc />
    public async Task<InstitutionalConfigurationResponse> SetAsync(
        EstablishedActor establishedActor, SetInstitutionalConfigurationRequest request, CancellationToken ct = default)
    {
        // An unresolvable principal is reported as Failed, not Unauthorized, so it stays distinct
        // from a policy refusal.
        var actor = _principals.Resolve(establishedActor.Principal);
        if (actor is null)
            return InstitutionalConfigurationResponse.Failed("The authenticated principal could not be resolved.");
        var decision = _authorization.Authorize(actor, InstitutionalConfigurationActs.Change);
        if (!decision.Allowed)
            return InstitutionalConfigurationResponse.Unauthorized(decision.Reason);

        // Validate the target configuration via the aggregate before committing,
        // exactly as the authoritative seams validate their targets.
        var expected = new VersionToken(request.ExpectedVersion);
        // The aggregate validates all five values and the expected version together; nothing is
        // written if any one fails, and the error text is returned as Invalid.
        var configured = Pelveza.InstitutionalConfiguration.InstitutionalConfiguration.Set(
            request.InstitutionName, request.LoanPeriodDays, request.FinePerDay, request.FineGraceDays,
            request.FineMaximumPerLoan, expected);
        if (configured.IsFailure)
            return InstitutionalConfigurationResponse.Invalid(configured.Error.Message);

        var value = configured.Value;
        // The occurrence text records the values as validated by the aggregate, not the raw
        // request, so history matches what was committed.
        var occurrence = Occurrence.Create(OccurrenceType, actor.Id, _clock.UtcNow, InstitutionalConfigurationRowSubject,
            $"Institutional configuration set: name '{value.InstitutionName}', " +
            $"normal loan period {value.LoanPeriodDays} days, overdue fine {value.FinePerDay}/day " +
            $"(grace {value.FineGraceDays} days, max {value.FineMaximumPerLoan}).");
        // The Occurrence is SELF-EFFECT-DERIVED: its single effect SETS the configuration, and both
        // commit together in one transition.
        var set = new SetInstitutionalConfigurationEffect(
            value.InstitutionName, value.LoanPeriodDays, value.FinePerDay, value.FineGraceDays,
            value.FineMaximumPerLoan, expected.Value, value.Version.Value);

        // Effect and occurrence go in one DurableOutcome so they commit or fail together; the
        // store compares the expected version against the row to detect a concurrent edit.
        var commit = await _store.AcceptAsync(new DurableOutcome(new[] { set }, new[] { occurrence }), ct);
        if (commit.Status == AcceptanceStatus.Accepted)
            return InstitutionalConfigurationResponse.Accepted(View(value));

        // A concurrency conflict means another set got in first, so the caller is told to reload and
        // retry rather than shown a failure detail. At the initial version the set inserts the one
        // row, so a duplicate identity there is the same stale version.
        return commit.Failure.Kind is GuardFailureKind.ConcurrencyConflict or GuardFailureKind.DuplicateIdentity
            ? InstitutionalConfigurationResponse.ConcurrencyConflict()
            : InstitutionalConfigurationResponse.Failed(commit.Failure.Detail);
    }

    /// <summary>
    /// IsDeployment is true only when the source is Configured, letting clients tell a set
    /// configuration from any other source.
    /// </summary>
    private static InstitutionalConfigurationView View(Pelveza.InstitutionalConfiguration.InstitutionalConfiguration configuration) =>
        new(configuration.InstitutionName, configuration.LoanPeriodDays,
            configuration.Source == ConfigurationSource.Configured,
            configuration.Version.Value,
            configuration.FinePerDay, configuration.FineGraceDays, configuration.FineMaximumPerLoan);

    private void RequireAuthorized(EstablishedActor establishedActor, OperationName act)
    {
        var actor = _principals.Resolve(establishedActor.Principal);
        if (actor is null || !_authorization.Authorize(actor, act).Allowed)
        {
            throw new AuthorizationDeniedException(act);
        }
    }
}
