using Pelveza.Kernel;

namespace Pelveza.ServiceHost.Desks;

/// <summary>The desk administration acts: reading the desk list, and approving or blocking a desk.</summary>
public static class DeskAdministrationActs
{
    public static readonly OperationName Read   = new("DeskAdministration.Read");
    public static readonly OperationName Decide = new("DeskAdministration.Decide");
}
