namespace Pelveza.Authentication;

/// <summary>One recovery constituent with its presented material, for
/// composition of several at once (requirement 9.xviii).</summary>
public sealed record RecoveryConstituentPresentation(RecoveryConstituent Constituent, string Material);

/// <summary>
/// The binder composition — discharges 9.xvi and 9.xvii: one <i>or
/// more satisfying constituents</i>, presented within the already-open
/// ceremony, emit raw reset evidence; the composite value is consumable
/// exactly once.
/// </summary>
public sealed class RecoveryComposition
{
    /// <summary>
    /// This flag makes the reset evidence single-use for this composition instance.
    /// </summary>
    private bool _consumed;

    private RecoveryComposition(RecoveryCeremonyEntry ceremony, IReadOnlySet<RecoveryConstituent> constituents)
    {
        Ceremony = ceremony;
        Constituents = constituents;
    }

    /// <summary>The ceremony within which this composition presented.</summary>
    public RecoveryCeremonyEntry Ceremony { get; }

    /// <summary>The satisfying constituents that were presented.</summary>
    public IReadOnlySet<RecoveryConstituent> Constituents { get; }

    /// <summary>
    /// Attempts to consume the reset evidence; single-use, so a second
    /// consumption is impossible (requirement 9.xix).
    /// </summary>
    public bool TryConsume()
    {
        // The first call returns true and every later call returns false. Callers must act only on
        // a true result.
        if (_consumed)
        {
            return false;
        }

        _consumed = true;
        return true;
    }

    /// <summary>
    /// Instances are created only inside this assembly, which keeps composition creation behind the
    /// internal paths.
    /// </summary>
    internal static RecoveryComposition Of(RecoveryCeremonyEntry ceremony, IReadOnlySet<RecoveryConstituent> constituents) => new(ceremony, constituents);
}

/// <summary>
/// The outcome of a recovery composition: composed reset evidence, or a
/// refusal (no live ceremony, or not every material constituent presented).
/// </summary>
public sealed record RecoveryCompositionOutcome(RecoveryComposition? Composition, string? Refusal)
{
    /// <summary>
    /// A refused outcome has no composition at all, so nothing is left that could be consumed.
    /// </summary>
    internal static RecoveryCompositionOutcome Refused(string reason) => new(null, reason);

    internal static RecoveryCompositionOutcome Composed(RecoveryComposition composition) => new(composition, null);
}
