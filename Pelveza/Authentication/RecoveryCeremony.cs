namespace Pelveza.Authentication;

/// <summary>A challenge emitted by a recovery ceremony.</summary>
public sealed class RecoveryChallenge
{
    private RecoveryChallenge(byte[] value) => Value = value;

    /// <summary>The opaque challenge bytes.</summary>
    public ReadOnlyMemory<byte> Value { get; }

    /// <summary>
    /// The challenge is 32 fresh random bytes for each entered ceremony, and it is never derived
    /// from the condition.
    /// </summary>
    internal static RecoveryChallenge Issue() => new(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
}

/// <summary>
/// The entry of a recovery composition — discharges requirement 9.xiii's
/// ceremony–composition separation: satisfying recovery constituents emits
/// raw reset evidence, and consuming raw reset evidence is what yields
/// recovery-authorised evidence (block 8a.xi's "no cosmetic ceremonial
/// step"). A refused ceremony carries no challenge and yields nothing.
/// </summary>
public sealed class RecoveryCeremonyEntry
{
    /// <summary>
    /// This flag makes the establishment claim single-use for this entry object.
    /// </summary>
    private bool _establishmentClaimed;

    private RecoveryCeremonyEntry(bool entered, string? refusal)
    {
        Entered = entered;
        Refusal = refusal;
        // Only an entered ceremony gets a challenge, so a refused entry carries nothing usable.
        Challenge = entered ? RecoveryChallenge.Issue() : null;
    }

    /// <summary>Whether the ceremony was entered under a live condition.</summary>
    public bool Entered { get; }

    /// <summary>The refusal reason when not entered; <see langword="null"/> when entered.</summary>
    public string? Refusal { get; }

    /// <summary>The ceremony's challenge; present only when entered.</summary>
    public RecoveryChallenge? Challenge { get; }

    /// <summary>
    /// Claims the terminal step of the ceremony for one composition
    /// creation (block 8a.xi: one qualifying event converts one durable
    /// entry, not many). The first claim succeeds; every later call fails,
    /// so a second composition presented against the same still-open
    /// condition cannot yield a second establishment-capable outcome.
    /// </summary>
    public bool TryClaimEstablishment()
    {
        // A refused entry can never be claimed. An accepted one can be claimed exactly once.
        if (!Entered || _establishmentClaimed)
        {
            return false;
        }

        _establishmentClaimed = true;
        return true;
    }

    internal static RecoveryCeremonyEntry Refused(string reason) => new(false, reason);

    internal static RecoveryCeremonyEntry Accepted() => new(true, null);
}

/// <summary>
/// The recovery-ceremony procedure of block 8a.xi: given a bounded condition,
/// it enters the ceremony only when the condition is open. Entry consumes the
/// condition, so a single qualifying event converts exactly one durable entry
/// into an attempt and a second is impossible (requirement 9.xii).
/// </summary>
public sealed class RecoveryCeremony
{
    /// <summary>
    /// Attempts to enter the ceremony under <paramref name="condition"/> at
    /// <paramref name="now"/>.
    /// </summary>
    public RecoveryCeremonyEntry Enter(BoundedRecoveryCondition condition, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(condition);

        // The condition is consumed at entry, not at completion, so a second Enter on the same
        // condition refuses even if the first ceremony never finished.
        return condition.TryConsume(now)
            ? RecoveryCeremonyEntry.Accepted()
            : RecoveryCeremonyEntry.Refused(
                "The bounded recovery condition is not open: it has been consumed, terminated, or has expired.");
    }
}
