namespace Pelveza.Persistence;

/// <summary>
/// The two Principal credential slot classes
/// (principal-register.md §3.4.4, principal-core.md §6). CT-5.
/// </summary>
public enum CredentialSlotClass
{
    /// <summary>
    /// Explicit values start at 1, so a default zero matches no slot class.
    /// </summary>
    Human = 1,
    System = 2
}
