/*
 * Immutable record pairing one member id with one loan id.
 */
namespace Pelveza.Contracts;

public sealed record DischargeChargeRequest(Guid MemberId, Guid LoanId);
