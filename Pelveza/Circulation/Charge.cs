/*
 * Models an amount a member owes against a loan; Establish rejects zero or negative amounts, such
 * as 0 or -5.
 */
using Pelveza.Kernel;

namespace Pelveza.Circulation;

public sealed record Charge(MemberId MemberId, LoanId LoanId, decimal Amount)
{
    public static Result<Charge> Establish(MemberId memberId, LoanId loanId, decimal amount) =>
        amount <= 0
            ? Result.Failure<Charge>(ChargeErrors.AmountMustBePositive)
            : Result.Success(new Charge(memberId, loanId, amount));
}
