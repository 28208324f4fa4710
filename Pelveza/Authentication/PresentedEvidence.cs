namespace Pelveza.Authentication;

/// <summary>
/// One piece of evidence presented by a participant at an authentication's
/// offering end.
/// </summary>
/// <remarks>
/// The hierarchy stops at the four evidence <i>classes</i>; no method's
/// evidence type appears here. Authentication methods refine the hierarchy by
/// derivation (block 8a.vi.1d), so the set of classes is an extension point
/// rather than a closed union — a fifth method is added without modifying
/// this file.
/// </remarks>
public abstract record PresentedEvidence(EvidenceClass Class);
