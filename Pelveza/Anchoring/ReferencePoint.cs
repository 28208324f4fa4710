namespace Pelveza.Anchoring;

/// <summary>
/// One identity+digest pair, appended (formation §3). No other member exists:
/// the too-far architecture's chain shape (previous link, link content,
/// append position, confirmation token) is beyond the present form; what the
/// locus adds — <see cref="Sequence"/>, the accumulating place — is the
/// locus's own word, derived at append, not part of the pair.
/// </summary>
public sealed record ReferencePoint
{
    /// <summary>The pair's stable identity — the entry referred to (formation §3).</summary>
    public required Guid Id { get; init; }

    /// <summary>The naming consumer this pair was established for (§3).</summary>
    public required AnchorConsumer Consumer { get; init; }

    /// <summary>The digest — the thing referred to (formation §3).</summary>
    public required Sha256Reference Reference { get; init; }

    /// <summary>
    /// The point's place: its position in the one accumulating order, by
    /// append (formation §4). Read here only; its representation is the
    /// locus's own.
    /// </summary>
    public required long Sequence { get; init; }

    /// <summary>
    /// The confirmation affixed at the end of the append: the moment the
    /// store affirmed the pair appended.
    /// </summary>
    public required DateTimeOffset EstablishedAt { get; init; }
}
