using Pelveza.Anchoring;
using Pelveza.PrincipalCore;

namespace Pelveza.Monitoring;

/// <summary>
/// The sink at a registered storage locus; receives directly through its interface a record of
/// the grade the recognised producing activity brings into existence under that activity's Command.
/// </summary>
public interface IRecognisedObservationSink
{
    /// <summary>
    /// One overload per observation kind in the evidence scope; overload resolution picks the
    /// method from the argument's static type.
    /// </summary>
    PreservationResult Record(AuthenticationObservation observation);
    PreservationResult Record(AnchoringObservation observation);
    PreservationResult Record(ClockChangeObservation observation);
}
