namespace Pelveza.Authentication;

// Named boundedness for a condition that may open a Transition (the design's SS5.2, SS8; ATS-14). A condition whose
// continuation is not lifecycle state lies outside the subject and is manageable only by naming a boundary - a lapse, a
// consumption - at which it withdraws; without one it reopens the invisible timer #11 rejected a step earlier
// (AL-23). Lifecycle evaluates the continuation only through this seam and never models the condition's internals
// (the design's SS6.3, boundary B-4b; ATS-32): the recovery procedure remains host behavior (AC-17).
public sealed class BoundedRecoveryCondition
{
    private BoundedRecoveryCondition(DateTimeOffset expiresAt)
    {
        ExpiresAt = expiresAt;
        // The private constructor is reached only through Begin, so every instance starts Open
        // with an expiry strictly after its start.
        _state = State.Open;
    }

    public DateTimeOffset ExpiresAt { get; }

    // The condition is Open from here until it lapses, is consumed, or is terminated.
    public static BoundedRecoveryCondition Begin(DateTimeOffset now, DateTimeOffset expiresAt)
    {
        if (expiresAt <= now)
            throw new ArgumentException(
                "A bounded recovery condition must end after it begins.",
                nameof(expiresAt));

        return new BoundedRecoveryCondition(expiresAt);
    }

    // Whether a Transition under this condition may continue now. Lifecycle reads this; it never reads the condition's
    // internals (ATS-14, ATS-32).
    public bool IsOpen(DateTimeOffset now) => _state == State.Open && now < ExpiresAt;

    // Consume the recovery a completion rode in on: true exactly once, and only while the condition is still open. The
    // condition closes here, once, and a second consumer gets false (ADR-017 AC).
    public bool TryConsume(DateTimeOffset now)
    {
        // A lapsed condition stays in the Open state internally; IsOpen's time check alone refuses
        // it here.
        if (!IsOpen(now))
            return false;

        _state = State.Consumed;
        return true;
    }

    // A Revocation or Invalidation shall set an open condition aside (the design's SS8.9): nothing may continue a
    // Transition that the response has withdrawn.
    public void Terminate()
    {
        // Only an Open condition becomes Terminated; a consumed one stays Consumed, and repeated
        // calls change nothing.
        _state = _state == State.Open ? State.Terminated : _state;
    }

    private State _state;

    private enum State
    {
        Open,
        Consumed,
        Terminated,
    }
}
