/*
 * Holds one service lookup result: the registration outcome, a status only when present, and a
 * message only when unobservable.
 */
using System.ServiceProcess;

namespace Pelveza.WindowsObservation;

public sealed record ServiceRead(
    ServiceRegistration Registration,
    ServiceControllerStatus? Status,
    string? Error);

public enum ServiceRegistration
{
    Present,
    Absent,
    Unobservable
}
