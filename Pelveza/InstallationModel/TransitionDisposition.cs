namespace Pelveza.InstallationModel;

/// <summary>
/// Disposition decisions with provenance, per frozen Section 6.14 (M5-R11). The kernel
/// restates covered frozen rules without changing them; zero shipped consumers and no
/// listed quirk advance. No I/O, database, or transaction dependency.
/// </summary>
public sealed record TransitionDisposition
{
    private TransitionDisposition(
        TransitionDispositionKind kind,
        string explanation,
        RuleId[] rules)
    {
        // The params array can be empty when a factory is called with no rule ids; that is refused
        // so every disposition keeps at least one governing rule.
        if (rules.Length == 0)
        {
            throw new ArgumentException(
                "A disposition without a governing rule is unattributable; the kernel"
                + " never emits one.");
        }

        Kind = kind;
        // The caller's array is stored directly without a copy, so the factories must not reuse or
        // change an array after passing it in.
        GoverningRules = rules;
        Explanation = explanation;
    }

    /// <summary>The disposition outcome.</summary>
    public TransitionDispositionKind Kind { get; }

    /// <summary>The frozen rules supporting this disposition.</summary>
    public IReadOnlyList<RuleId> GoverningRules { get; }

    /// <summary>A human-readable statement of the judgment.</summary>
    public string Explanation { get; }

    /// <summary>The candidate satisfies its governing evidence and may proceed.</summary>
    public static TransitionDisposition Permitted(string explanation, params RuleId[] rules) =>
        new(TransitionDispositionKind.Permitted, explanation, rules);

    /// <summary>The evidence licenses nothing here.</summary>
    public static TransitionDisposition Refused(string explanation, params RuleId[] rules) =>
        new(TransitionDispositionKind.Refused, explanation, rules);

    /// <summary>The evidence supports completing the recorded transition forward only.</summary>
    public static TransitionDisposition Resumable(string explanation, params RuleId[] rules) =>
        new(TransitionDispositionKind.Resumable, explanation, rules);

    /// <summary>The evidence supports returning to the recorded predecessor only.</summary>
    public static TransitionDisposition RollbackEligible(string explanation, params RuleId[] rules) =>
        new(TransitionDispositionKind.RollbackEligible, explanation, rules);

    /// <summary>Refused here and routed to an authorized recovery path.</summary>
    public static TransitionDisposition RequiresRecovery(string explanation, params RuleId[] rules) =>
        new(TransitionDispositionKind.RequiresRecovery, explanation, rules);
}
