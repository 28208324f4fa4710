using System.IO;

namespace Pelveza.Anchoring;

/// <summary>
/// The consumer-facing command of the AMI: the one reading through which a
/// consumer's establish-a-reference-point request first reaches the store
/// (formation §2). It derives what it is given, asks the store to append,
/// and resolves the outcome as a value — established, or named and refused —
/// without escaping the seam either way.
/// </summary>
public sealed class AnchoringOperation
{
    private readonly IReferencePointStore _store;

    public AnchoringOperation(IReferencePointStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
    }

    /// <summary>
    /// Carry the request through: digest it (the core never receives the
    /// consumer's material — formation §3), append the identity+digest
    /// pair, and report what fell out as data.
    /// </summary>
    public AnchoringOperationOutcome Perform(
        AnchorConsumer consumer, ReadOnlySpan<byte> submittedMaterial, DateTimeOffset at)
    {
        // The digest is taken before the try block, so only the store's append failures are turned
        // into outcomes; anything the store throws besides I/O, access or disposal still escapes
        // to the caller.
        var reference = Sha256Reference.Over(submittedMaterial);
        try
        {
            return AnchoringOperationOutcome.Of(_store.Append(consumer, reference, at));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The substrate could not confirm the append — refused as a named
            // reading, never thrown past the consumer (formation §8/§9).
            return AnchoringOperationOutcome.Failed(
                AnchoringFailure.ReferencePointNotConfirmed);
        }
        catch (ObjectDisposedException)
        {
            // A store disposed before this call is reported as its own named refusal, kept apart
            // from a write the substrate did not confirm.
            return AnchoringOperationOutcome.Failed(AnchoringFailure.LocusUnavailable);
        }
    }
}
