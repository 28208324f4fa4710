namespace Pelveza.Anchoring;

/// <summary>
/// What the one consumer-reading resolves: the point it established (for the
/// consumer to carry onward) or the named refusal — never an exception past
/// the seam.
/// </summary>
public sealed record AnchoringOperationOutcome
{
    /// <summary>
    /// Private so the only ways in are Of and Failed, which keep exactly one of Established and
    /// Failure non-null.
    /// </summary>
    private AnchoringOperationOutcome(ReferencePoint? established, AnchoringFailure? failure)
    {
        Established = established;
        Failure = failure;
    }

    /// <summary>The point the operation established — null when refusing.</summary>
    public ReferencePoint? Established { get; }

    /// <summary>The named refusal — null when it established.</summary>
    public AnchoringFailure? Failure { get; }

    /// <summary>Outcome: a point was established for the consumer.</summary>
    internal static AnchoringOperationOutcome Of(ReferencePoint point) => new(point, null);

    /// <summary>Outcome: the operation refused, carrying the one named cause.</summary>
    internal static AnchoringOperationOutcome Failed(AnchoringFailure failure) => new(null, failure);
}
