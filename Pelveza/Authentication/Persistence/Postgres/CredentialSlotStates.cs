namespace Pelveza.Authentication.Persistence.Postgres;

/// <summary>
/// Constant strings for CredentialSlot.State values. Stored directly in PostgreSQL
/// (no C# enum conversion).
/// </summary>
public static class CredentialSlotStates
{
    /// <summary>
    /// These strings are stored verbatim in PostgreSQL, so renaming one breaks existing rows.
    /// </summary>
    public const string Active       = "Active";
    public const string Revoked      = "Revoked";
    public const string Invalidated  = "Invalidated";
}
