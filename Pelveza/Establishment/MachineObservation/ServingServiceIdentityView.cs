namespace Pelveza.Establishment.MachineObservation;

/// <summary>
/// Supplies <see cref="IEstablishmentObservation.ServingIdentity"/> from whether
/// the one service identity the registration serves as is registered, observed
/// through the Windows service-observation surface.
///
/// <para>
/// It observes the <b>identity</b>, not the host's process: whether that
/// identity is <i>running</i> is the serving observation's concern.
/// </para>
/// </summary>
public sealed class ServingServiceIdentityView : IServingIdentityView
{
    /// <summary>
    /// The default identity the registration serves as; the constructor lets another name be
    /// observed.
    /// </summary>
    public const string ServingServiceName = "Pelveza";

    private readonly string _serviceName;

    /// <param name="serviceName">The registration's one service identity.</param>
    public ServingServiceIdentityView(
        string serviceName = ServingServiceName)
    {
        _serviceName = serviceName;
    }

    public ServingIdentityPresence Observe()
    {
        // Any registration result other than Absent or Present, such as a failed query, maps to
        // Unobservable rather than Absent, so an unreadable service database is not reported as
        // missing.
        return Pelveza.WindowsObservation.WindowsServiceObservation
            .ObserveRegistration(_serviceName) switch
        {
            Pelveza.WindowsObservation.ServiceRegistration.Absent =>
                ServingIdentityPresence.Absent,
            Pelveza.WindowsObservation.ServiceRegistration.Present =>
                ServingIdentityPresence.Present,
            _ => ServingIdentityPresence.Unobservable
        };
    }
}
