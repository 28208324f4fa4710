namespace Pelveza.MachineTrustGeneration;

/// <summary>
/// The typed result of one convergence act.
/// </summary>
/// <param name="Outcome">The convergence outcome.</param>
/// <param name="Thumbprint">The certificate thumbprint, or <see langword="null"/> when none was established.</param>
/// <param name="Detail">A deterministic detail line.</param>
public sealed record GenerationResult(GenerationOutcome Outcome, string? Thumbprint, string Detail)
{
    /// <summary>
    /// The outcome's exit status: 0 for <see cref="GenerationOutcome.Generated"/>
    /// and <see cref="GenerationOutcome.Converged"/>, 2 for
    /// <see cref="GenerationOutcome.RefusedConflicting"/> (a precondition refusal),
    /// and 3 for <see cref="GenerationOutcome.Failed"/> (the generation effect
    /// could not be completed).
    /// </summary>
    public int ExitCode => Outcome switch
    {
        GenerationOutcome.Generated => 0,
        GenerationOutcome.Converged => 0,
        GenerationOutcome.RefusedConflicting => 2,
        _ => 3,
    };
}
