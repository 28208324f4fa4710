using Pelveza.Authentication;
using Pelveza.Authorization;
using Pelveza.OperationalHistory;
using Pelveza.Persistence;
using Pelveza.PrincipalCore;

namespace Pelveza.Orchestration;

/// <summary>
/// What a successful establishment yields: the identity that now holds constitutive
/// recovery, and the committed record that attributes it.
/// </summary>
/// <remarks>
/// There is no type and no operation here that grants bootstrap constitutive
/// authority. A verification-record ceremony consults whether an identity carries
/// <see cref="ConstitutiveActs"/>'s recovery binding; none of this code writes such
/// a binding.
/// </remarks>
public sealed class RecoveryContextEstablished
{
    private RecoveryContextEstablished(PrincipalId principal, OccurrenceId establishment)
    {
        Principal = principal;
        Establishment = establishment;
    }

    /// <summary>The identity recovery standing now belongs to.</summary>
    public PrincipalId Principal { get; }

    /// <summary>The committed occurrence that attributes the standing to that identity.</summary>
    public OccurrenceId Establishment { get; }

    internal static RecoveryContextEstablished Of(PrincipalId principal, OccurrenceId establishment)
        => new(principal, establishment);
}

/// <summary>The sole outcome of an establishment: completed, or absolutely refused.</summary>
/// <remarks>
/// Refusal names no candidate, no enrolment and no credential — a probe learns only
/// that establishment was not completed in this composition.
/// </remarks>
public sealed record RecoveryEstablishmentResult(RecoveryContextEstablished? Established, string? Refusal)
{
    /// <summary>A refusal: nothing was established and nothing was committed.</summary>
    internal static RecoveryEstablishmentResult Refused(string reason) => new(null, reason);

    internal static RecoveryEstablishmentResult Completed(RecoveryContextEstablished established) => new(established, null);
}

/// <summary>
/// Establishes the recovery authentication context.
/// </summary>
/// <remarks>
/// It spends the recovery composition's single authorisation and the ceremony's
/// single establishment attempt, then succeeds only when the claimed principal
/// already holds recovery constitutively. The committed occurrence is the
/// accountable establishment record; no state effect is written with it.
/// </remarks>
public sealed class RecoveryAuthenticationEstablishment : IRecoveryAuthenticationEstablishment
{
    /// <summary>
    /// The committed act that names a recovery authentication establishment.
    /// </summary>
    public const string EstablishmentOccurrenceType = "RecoveryAuthenticationContextEstablished";

    private readonly IConstitutiveAuthoritySource _constitutive;
    private readonly IAuthoritativeStore _store;

    public RecoveryAuthenticationEstablishment(IConstitutiveAuthoritySource constitutive, IAuthoritativeStore store)
    {
        _constitutive = constitutive;
        _store = store;
    }

    public async Task<RecoveryEstablishmentResult> EstablishAsync(
        RecoveryComposition composition, PrincipalId claimedPrincipal, DateTimeOffset now, CancellationToken ct = default)
    {
        // A null composition is a programming fault and throws; every other failure below is
        // returned as a refusal.
        ArgumentNullException.ThrowIfNull(composition);

        // The composition spends its one authorisation first. It is exhausted now
        // whether or not this attempt succeeds — a refused establishment does not
        // reopen the channel any more than a refused recovery attempt does.
        if (!composition.TryConsume())
        {
            return RecoveryEstablishmentResult.Refused(
                "Establishment requires a recovery composition whose single authorisation has not already been used.");
        }

        // The ceremony's single establishment attempt is claimed ahead of the
        // constitutive check and of every committed write; even refused, the
        // attempt spends the one entry.
        if (!composition.Ceremony.TryClaimEstablishment())
        {
            return RecoveryEstablishmentResult.Refused(
                "Establishment requires a recovery ceremony that was entered by spending an open bounded condition, and whose single establishment attempt has not already been claimed.");
        }

        PrincipalId principal = claimedPrincipal;
        // Checked only after both single-use slots are spent, so a failed probe against an
        // unqualified principal burns them as well.
        if (!_constitutive.HoldsConstitutively(principal, ConstitutiveActs.RecoverInstitutionalAdministration))
        {
            return RecoveryEstablishmentResult.Refused(
                "The principal does not hold recovery constitutively; no recovery identity may be established for it.");
        }

        // The subject is the principal's own id, so the record attributes the establishment to the
        // identity it establishes.
        var occurrence = Occurrence.Create(
            EstablishmentOccurrenceType, principal, now, principal.Value.ToString(),
            "A production recovery authentication identity was established.");

        // The outcome has no effects, so acceptance records only the occurrence and changes no
        // stored state.
        var accepted = await _store.AcceptAsync(new DurableOutcome([], [occurrence]), ct);
        if (accepted.Status != AcceptanceStatus.Accepted)
        {
            // A store rejection is returned as a refusal; the composition and ceremony slots stay
            // spent.
            return RecoveryEstablishmentResult.Refused(
                "The accountable establishment record was not accepted: " + accepted.Failure?.Detail);
        }

        return RecoveryEstablishmentResult.Completed(RecoveryContextEstablished.Of(principal, occurrence.Id));
    }
}
