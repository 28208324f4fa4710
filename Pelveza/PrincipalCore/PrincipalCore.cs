namespace Pelveza.PrincipalCore;

public readonly record struct PrincipalId(Guid Value)
{
    public static PrincipalId New() => new(Guid.NewGuid());
    public override string ToString() => Value.ToString();
}

/// <summary>The names are those the principals table's check constraint accepts.</summary>
public enum PrincipalCategory { Human, System }

/// <summary>The names are those the principals table's check constraint accepts.</summary>
public enum PrincipalRecognition { Active, Suspended, Retired }

public sealed record Principal(PrincipalId Id, PrincipalCategory Category, string DisplayName, PrincipalRecognition Recognition);

public interface IPrincipalDirectory
{
    Principal? Resolve(PrincipalId id);
}
