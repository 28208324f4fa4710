namespace Pelveza.Anchoring;

/// <summary>
/// An architectural consumer's stable name (outcome R5) — the per-consumer
/// key the accumulating order partitions over. No registry, no coordination
/// beyond name distinctness (outcome R6 — names do not bind to components);
/// the name is the consumer's to choose, never the core's vocabulary.
/// </summary>
/// <param name="Value">The stable name (formation §3).</param>
public readonly record struct AnchorConsumer(string Value)
{
    /// <summary>Declare the stable name, rejecting an empty one — a name the locus could not tell apart.</summary>
    public static AnchorConsumer Of(string value)
    {
        // Whitespace-only names are refused too. The positional constructor bypasses this check,
        // so names built that way are not validated.
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("An architectural consumer has a non-empty name.", nameof(value));
        }

        return new AnchorConsumer(value);
    }
}
