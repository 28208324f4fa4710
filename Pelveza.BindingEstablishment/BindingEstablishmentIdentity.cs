namespace Pelveza.BindingEstablishment;

/// <summary>
/// The PostgreSQL role names this layer reads and writes as.
/// </summary>
public static class BindingEstablishmentIdentity
{
    /// <summary>
    /// These names must match the roles defined in PostgreSQL exactly.
    /// </summary>
    public const string EstablishmentRole = "pelveza_binding_establishment";

    public const string AuthorityRole = "pelveza_binding_authority";
}
