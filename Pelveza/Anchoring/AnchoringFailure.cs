namespace Pelveza.Anchoring;

/// <summary>
/// Why an anchoring request was refused.
/// </summary>
public enum AnchoringFailure
{
    /// <summary>
    /// The locus to anchor against is unavailable.
    /// </summary>
    LocusUnavailable = 1,

    /// <summary>
    /// No confirmed reference point exists to check against.
    /// </summary>
    ReferencePointNotConfirmed = 2,
}
