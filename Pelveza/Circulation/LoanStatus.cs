namespace Pelveza.Circulation;

/// <summary>The state of a loan.</summary>
public enum LoanStatus
{
    /// <summary>The copy is on the caller's word until the term falls due.</summary>
    Active = 0,

    /// <summary>The copy is back on the shelf and the loan is retired.</summary>
    Returned = 1
}

/// <summary>A stable identity for a loan.</summary>
public readonly record struct LoanId(Guid Value)
{
    /// <summary>A fresh loan identity.</summary>
    public static LoanId New() => new(Guid.NewGuid());

    /// <inheritdoc />
    public override string ToString() => Value.ToString();
}
