namespace Pelveza.Anchoring;

/// <summary>
/// The AMI-TC's own truth about its standing (Formation §3.3): a
/// declaration asserted by the host concerns, or nothing, and no
/// confirmation is owed either way (Formation D11).
/// </summary>
public sealed record AnchorTierPosture
{
    /// <summary>
    /// Private so qualified can only be true through QualificationAcceptedAtReview, which needs a
    /// declaration; Local is the only way to build one without a declaration.
    /// </summary>
    private AnchorTierPosture(TrustLocusDeclaration? declaration, bool qualified)
    {
        Declaration = declaration;
        Qualified = qualified;
    }

    /// <summary>
    /// The declaration the host concerns placed on the record — null when
    /// the slot is empty (Formation §3.3: <c>Local</c>).
    /// </summary>
    public TrustLocusDeclaration? Declaration { get; }

    /// <summary>
    /// Accepted qualification of the declared locus, reviewable on the
    /// record when accepted (Formation §3.3).
    /// </summary>
    public bool Qualified { get; }

    /// <summary>
    /// True exactly when a declaration is asserted AND that declaration's
    /// qualification has been accepted (Formation §3.3, invariant 32) — an
    /// asserted-but-unqualified declaration is not this.
    /// </summary>
    public bool IsDeclaredAndQualified => Declaration is not null && Qualified;

    /// <summary>Mode A: host did not place a declaration (Formation §3.3).</summary>
    public static AnchorTierPosture Local() => new(declaration: null, qualified: false);

    /// <summary>
    /// Mode B, pre-machine-attestation (Formation OQ-12): the host concerns
    /// placed a declaration; qualification was not accepted (Formation §3.2,
    /// §3.6).
    /// </summary>
    public static AnchorTierPosture DeclaredNotQualified(TrustLocusDeclaration declaration)
    {
        // A null declaration would make this Mode B posture read as Local, so it is rejected up
        // front.
        ArgumentNullException.ThrowIfNull(declaration);
        return new AnchorTierPosture(declaration, qualified: false);
    }

    /// <summary>
    /// Mode B, qualification accepted — reviewed on the record (Formation
    /// §3.3).
    /// </summary>
    public static AnchorTierPosture QualificationAcceptedAtReview(TrustLocusDeclaration declaration)
    {
        // Without this check a null declaration could carry Qualified true, and
        // IsDeclaredAndQualified would still be false.
        ArgumentNullException.ThrowIfNull(declaration);
        return new AnchorTierPosture(declaration, qualified: true);
    }
}
