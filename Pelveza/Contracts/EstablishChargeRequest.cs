/*
 * Immutable record holding a member id, a loan id and a decimal amount.
 */
namespace Pelveza.Contracts;

public sealed record EstablishChargeRequest(Guid MemberId, Guid LoanId, decimal Amount);
