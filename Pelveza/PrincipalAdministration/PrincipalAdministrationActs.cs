/*
 * Six shared OperationName values, one per command, each built once from a dotted string under the
 * PrincipalAdministration prefix.
 */
using Pelveza.Kernel;

namespace Pelveza.PrincipalAdministration;

/// <summary>The operation names of the Principal Administration Domain's commands, per ADR-014 D2.</summary>
public static class PrincipalAdministrationActs
{
    /// <summary>
    /// Establish, Suspend, Restore and Retire share names with the decision methods of
    /// PrincipalEstablishment and PrincipalLifecycle.
    /// </summary>
    public static readonly OperationName Establish = new("PrincipalAdministration.Establish");
    public static readonly OperationName Suspend   = new("PrincipalAdministration.Suspend");
    public static readonly OperationName Restore   = new("PrincipalAdministration.Restore");
    public static readonly OperationName Retire    = new("PrincipalAdministration.Retire");
    /// <summary>
    /// Read and History have no decision method of the same name.
    /// </summary>
    public static readonly OperationName Read      = new("PrincipalAdministration.Read");
    public static readonly OperationName History   = new("PrincipalAdministration.History");
}
