namespace Pelveza.Persistence.Postgres;

/// <summary>
/// A system key's public half: one row per principal holding one, absent while its slot
/// is empty; the private half carries no field here. <see cref="SlotState"/> and
/// <see cref="ContinuationCutoff"/> carry the slot's lifecycle and cutoff;
/// <see cref="Version"/> is the row's own version.
/// </summary>
public sealed class SystemVerificationKeyRow
{
    public Guid PrincipalId { get; set; }
    /// <summary>
    /// An empty array marks the row as damaged when it is read, so a real key must never be stored
    /// empty.
    /// </summary>
    public byte[] SubjectPublicKeyInfo { get; set; } = Array.Empty<byte>();
    public DateTimeOffset EstablishedAt { get; set; }
    /// <summary>
    /// A new row starts "Active", so it is usable at once unless the state is changed.
    /// </summary>
    public string SlotState { get; set; } = "Active";
    public DateTimeOffset? ContinuationCutoff { get; set; }
    public long Version { get; set; }
}
