using System.Diagnostics.CodeAnalysis;

namespace Pelveza.Anchoring;

/// <summary>
/// AMI-TC §3: the outcome of the manual declaration registration consumer
/// reading — <c>accountable.anchor.declare_locus</c>. The declaration is
/// the basis itself (no floor over it, outcome R15/§3.3): the locus named is
/// wherever the host's custody statement says, and any substrate kind may
/// serve as basis. No machine attestation follows (§3.2).
/// </summary>
public sealed record TrustLocusDeclaration
{
    /// <summary>
    /// The custodian's free-text account of where the trust custody they
    /// keep actually lives (outcome R15/§3.3) — the declaration's basis,
    /// reviewed on the record as stated, never judged as a category.
    /// </summary>
    public required string Locus { get; init; }

    /// <summary>
    /// The custodian's account of the access controls on their own side of
    /// that custody relationship (outcome R11/§2.1): a posture statement,
    /// never an enforceable promise (§6.3).
    /// </summary>
    public required string CustodyStatement { get; init; }
}
