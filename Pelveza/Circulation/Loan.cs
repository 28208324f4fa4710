/*
 * Models a loan of an item to a member as an immutable object, where each change returns a new
 * instance with an advanced version token. Issue starts an Active loan at the initial version.
 * Renew and Return act only on Active loans. Rehydrate rebuilds a stored loan without any checks.
 */
using Pelveza.DomainCore;
using Pelveza.Kernel;

namespace Pelveza.Circulation;

public sealed class Loan
{
    private Loan(LoanId id, MemberId memberId, ItemId itemId, DateTimeOffset dueOn, LoanStatus status, VersionToken version)
    {
        Id = id;
        MemberId = memberId;
        ItemId = itemId;
        DueOn = dueOn;
        Status = status;
        Version = version;
    }

    public LoanId Id { get; }
    public MemberId MemberId { get; }
    public ItemId ItemId { get; }
    public DateTimeOffset DueOn { get; }
    public LoanStatus Status { get; }
    public VersionToken Version { get; }

    public static Result<Loan> Issue(LoanId id, MemberId memberId, ItemId itemId, DateTimeOffset dueOn)
    {
        if (dueOn == default) return Result.Failure<Loan>(LoanErrors.DueDateRequired);
        return Result.Success(new Loan(id, memberId, itemId, dueOn, LoanStatus.Active, VersionToken.Initial));
    }

    /// <summary>
    /// A renewal must move the due date strictly later, so passing the same due date fails. The new
    /// version comes from the caller's expected token via Next, not from the loan's own Version.
    /// </summary>
    public Result<Loan> Renew(DateTimeOffset newDueOn, VersionToken expected) =>
        Status != LoanStatus.Active
            ? Result.Failure<Loan>(LoanErrors.NotActive)
        : newDueOn <= DueOn
            ? Result.Failure<Loan>(LoanErrors.RenewalNotLater)
            : Result.Success(new Loan(Id, MemberId, ItemId, newDueOn, Status, expected.Next()));

    /// <summary>
    /// A returned loan keeps its due date and can't be returned or renewed again.
    /// </summary>
    public Result<Loan> Return(VersionToken expected) =>
        Status != LoanStatus.Active
            ? Result.Failure<Loan>(LoanErrors.NotActive)
            : Result.Success(new Loan(Id, MemberId, ItemId, DueOn, LoanStatus.Returned, expected.Next()));

    public static Loan Rehydrate(LoanId id, MemberId memberId, ItemId itemId, DateTimeOffset dueOn, LoanStatus status, VersionToken version) =>
        new(id, memberId, itemId, dueOn, status, version);
}
