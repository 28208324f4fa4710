namespace Pelveza.ServiceHost.Desks;

/// <summary>
/// Whether a request must come from an admitted desk: only when desk admission is required (the
/// Enterprise edition), and for a loopback request only when <paramref name="gateLoopback"/> is set
/// (a test-harness valve, default off).
/// </summary>
public sealed class DeskAdmissionPolicy(bool requireDeskAdmission, bool gateLoopback)
{
    public bool RequireDeskAdmission { get; } = requireDeskAdmission;

    public bool GateLoopback { get; } = gateLoopback;

    public bool Applies(HttpContext http) =>
        RequireDeskAdmission
        && (GateLoopback || !EdgeAuthentication.FromLoopback(http));
}
