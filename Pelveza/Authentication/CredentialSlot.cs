namespace Pelveza.Authentication;

// One slot of a credential through its lifecycle: the rotation-sufficiency instance (#9) as a reusable type. Rotation
// stages the successor while the predecessor still verifies, and default selection reads the active slot (ADR-001
// SS9.1; the design's SS5, SS6; ATS-2). Version is the optimistic concurrency counter that makes the declared
// contextual effect - an exchange writing the decoded material into the named slot, per SS5.3 ATS-16 - evaluatable
// through the shipped CAS forms (ADR-015 ATS-9, another consumer of the ADR's SS1 #4 forcing function).
public readonly record struct CredentialSlot(
    CredentialSlotLifecycle Lifecycle,
    DateTimeOffset? ContinuationCutoff,
    long Version = 0)
{
    // ContinuationCutoff is the nullable DateTimeOffset? directly, not nullable wrapped inside another nullable, so
    // record equality compares it as expected.

    // A vacant slot is Lifecycle.Empty and nothing more; continuation is meaningful only while an exchange is
    // staged (SS6), so an empty slot carries no cutoff and version zero (the founding version of any key).
    public static readonly CredentialSlot Empty = new(CredentialSlotLifecycle.Empty, ContinuationCutoff: null);

    /// <summary>
    /// Occupied covers every lifecycle other than Empty, including staged and retired ones, not
    /// only Active.
    /// </summary>
    public bool IsOccupied => Lifecycle != CredentialSlotLifecycle.Empty;
}

// What selection binds: a slot whose lifecycle is Active. Extraction is a host fact (AC-1), so the type system demands
// the host commit to one - selection over no active slot cannot be written (ATS-3).
public readonly struct ActiveCredentialSlot
{
    /// <summary>
    /// Private so From is the only way to build one, which keeps every instance's Lifecycle Active;
    /// default(ActiveCredentialSlot) still escapes this and carries a default slot.
    /// </summary>
    private ActiveCredentialSlot(CredentialSlot slot) => Slot = slot;

    // The slot itself, so a read-select-write-back cycle can carry its version into a CAS slot write.
    public CredentialSlot Slot { get; }

    // The selected slot's version - the concurrency version a successor slot write supersedes (ADR-015 ATS-9).
    public long Version => Slot.Version;

    // The selected slot's continuation cutoff - the boundary a staged exchange is bounded by (SS6). Surfaced so a read
    // taken through the authentication seam carries the boundary the slot lifecycle acts enforce (ADR-017).
    public DateTimeOffset? ContinuationCutoff => Slot.ContinuationCutoff;

    // The given slot when its lifecycle is Active; null otherwise.
    public static ActiveCredentialSlot? From(CredentialSlot slot)
        => slot.Lifecycle == CredentialSlotLifecycle.Active ? new ActiveCredentialSlot(slot) : null;
}
