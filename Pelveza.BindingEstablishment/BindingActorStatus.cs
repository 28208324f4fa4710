namespace Pelveza.BindingEstablishment;

/// <summary>The status reported back over the binding actor's channel.</summary>
internal enum BindingActorStatus
{
    /// <summary>
    /// These numeric values go on the wire, so renumbering them changes the protocol.
    /// </summary>
    Established = 0,
    Converged = 1,
    Refused = 2,
    Failed = 3,
}
