using Pelveza.Kernel;

namespace Pelveza.Persistence;

/// <summary>
/// Durable credential-slot supersession state for a principal: the slot <c>Class</c>, its new <c>SlotState</c>
/// and an optional <c>ContinuationCutoff</c>. The slotted compare-and-swap CARRIES <c>ExpectedVersion</c>.
/// </summary>
public sealed record SupersedeCredentialSlotStateEffect(
    Guid PrincipalId,
    CredentialSlotClass Class,
    string SlotState,
    DateTimeOffset? ContinuationCutoff,
    VersionToken ExpectedVersion)
    : StateEffect;
