namespace Pelveza.PrincipalCore.Persistence.Postgres;

/// <summary>
/// A principal's row: its identity, category and display name, its recognition, whether it is
/// the constitutive recovery principal, and the row's version. Category and Recognition hold the
/// enum names the principals table's check constraints accept.
/// </summary>
public sealed class PrincipalRow
{
    public Guid Id { get; set; }
    public string Category { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Recognition { get; set; } = string.Empty;
    public bool IsConstitutiveRecovery { get; set; }
    public long Version { get; set; }
}
