using Pelveza.Persistence;

namespace Pelveza.Circulation;

/// <summary>
/// A new loan joins the ledger. The loan outright names which copy has left the
/// shelf, so the projection files the copy on loan from this carried fact.
/// </summary>
public sealed record IssueLoanEffect(Loan Loan) : StateEffect;

/// <summary>
/// A further term is negotiated — the caller's hold upon the copy pushed out to a
/// later date, expected on the loan this versions.
/// </summary>
public sealed record RenewLoanEffect(Loan Loan, Kernel.VersionToken ExpectedVersion) : StateEffect;

/// <summary>
/// The copy is brought home — the loan retired, its expected version guarding against
/// a concurrent write. The carried loan's resource names the copy.
/// </summary>
public sealed record ReturnLoanEffect(Loan Loan, Kernel.VersionToken ExpectedVersion) : StateEffect;

/// <summary>A newly admitted member joins the register.</summary>
public sealed record EstablishMemberEffect(Member Member) : StateEffect;

/// <summary>
/// A member's contact attributes are revised, expected on the member version this
/// replaces.
/// </summary>
public sealed record UpdateMemberContactEffect(Member Member, Kernel.VersionToken ExpectedVersion) : StateEffect;
