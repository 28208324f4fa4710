/*
 * Looks up a Windows service by name and sorts the outcome into three cases: present with its
 * status, absent, or unobservable with the error message. ObserveRegistration then reduces that
 * result to the registration alone.
 */
using System;
using System.ServiceProcess;

namespace Pelveza.WindowsObservation;

/// <summary>
/// Observes Windows service registration only.
/// </summary>
public static class WindowsServiceObservation
{
    public static ServiceRead Read(string serviceName)
    {
        // Null, empty or whitespace names throw here instead of returning Absent.
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);

        try
        {
            using var controller = new ServiceController(serviceName);
            // An exception from reading Status falls to the catches below, and the using
            // declaration disposes the controller on each return path.
            ServiceControllerStatus status = controller.Status;

            return new ServiceRead(
                ServiceRegistration.Present,
                status,
                null);
        }
        catch (InvalidOperationException)
        {
            // InvalidOperationException is taken to mean the service is not registered, so no
            // error text is kept.
            return new ServiceRead(
                ServiceRegistration.Absent,
                null,
                null);
        }
        catch (Exception ex)
        {
            return new ServiceRead(
                ServiceRegistration.Unobservable,
                null,
                ex.Message);
        }
    }

    public static ServiceRegistration ObserveRegistration(string serviceName)
    {
        return Read(serviceName).Registration;
    }
}
