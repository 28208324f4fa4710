using Pelveza.Kernel;

namespace Pelveza.Orchestration;

/// <summary>
/// The typed operation names migration policy is expressed over, so an authorisation denial names
/// the act it refused.
/// </summary>
public static class MigrationActs
{
    /// <summary>The act name for importing a migration.</summary>
    public static readonly OperationName Import = new("Migration.Import");

    /// <summary>The act name for exporting a migration.</summary>
    public static readonly OperationName Export = new("Migration.Export");
}
