using Pelveza.Kernel;

namespace Pelveza.InstitutionalConfiguration;

/// <summary>The operations this module names: reading the institution's rules and changing them.</summary>
public static class InstitutionalConfigurationActs
{
    /// <summary>Reading the institution's rules.</summary>
    public static readonly OperationName Read = new("InstitutionalConfiguration.Read");

    /// <summary>Changing the institution's rules.</summary>
    public static readonly OperationName Change = new("InstitutionalConfiguration.Change");
}
