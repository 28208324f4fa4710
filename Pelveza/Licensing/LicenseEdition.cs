namespace Pelveza.Licensing;

/// <summary>
/// The edition a deployment runs as. Enterprise is the edition with seats (desks are admitted
/// within the grant's seats); every other configuration is the local desk edition.
/// </summary>
public enum LicenseEdition { Enterprise, LocalInstitutionalDesk }
