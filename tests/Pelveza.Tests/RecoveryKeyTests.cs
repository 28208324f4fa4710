/*
 * Tests RecoveryKeyGenerationOperation.Converge against a machine key store held in memory. It
 * checks each outcome with its exit code: generation followed by a run that changes nothing,
 * refusal of a conflicting key, and failure when the serving principal already holds key use or
 * the store throws. FakeStore counts creations and grants, so each test can show what the
 * operation changed.
 */
using Pelveza.RecoveryKeyGeneration;
using Xunit;

namespace Pelveza.Tests;

public class RecoveryKeyTests
{
    /// <summary>A machine key store held in memory: the key's shape and who holds key-use.</summary>
    private sealed class FakeStore(RecoveryKeyInspection key, params string[] keyUse) : IRecoveryKeyStore
    {
        /// <summary>
        /// Mutable, so creation can replace the inspected shape with a valid key.
        /// </summary>
        public RecoveryKeyInspection Key = key;
        public readonly HashSet<string> KeyUse = [.. keyUse];
        /// <summary>
        /// How many times the operation created a key and granted key use.
        /// </summary>
        public int Created, Grants;
        /// <summary>
        /// When set, Inspect or GrantKeyUse throws, imitating a store that cannot be read or
        /// granted.
        /// </summary>
        public bool FailInspect, FailGrant;

        public RecoveryKeyInspection Inspect() =>
            FailInspect ? throw new InvalidOperationException("store unreadable") : Key;

        public void CreateNonExportableMachineKey()
        {
            Created++;
            // After creation the key inspects as present, ECDSA and not exportable, the same shape
            // as Valid.
            Key = new RecoveryKeyInspection(true, true, false);
        }

        public bool PrincipalHasKeyUse(string principal) => KeyUse.Contains(principal);

        public void GrantKeyUse(string principal)
        {
            if (FailGrant)
            {
                throw new UnauthorizedAccessException();
            }

            Grants++;
            KeyUse.Add(principal);
        }
    }

    /// <summary>
    /// Absent means nothing exists under the name. Valid is present, ECDSA and non-exportable, as
    /// the theory's parameter names show.
    /// </summary>
    private static readonly RecoveryKeyInspection Absent = new(false, false, false);
    private static readonly RecoveryKeyInspection Valid = new(true, true, false);

    [Fact]
    public void An_absent_key_is_generated_and_granted_and_a_second_run_converges_without_change()
    {
        var store = new FakeStore(Absent);
        var first = new RecoveryKeyGenerationOperation(store).Converge();
        Assert.Equal((RecoveryKeyGenerationOutcome.Generated, 0), (first.Outcome, first.ExitCode));
        Assert.Equal([RecoveryKeyGenerationPolicy.RecoveryPrincipal], store.KeyUse);

        var second = new RecoveryKeyGenerationOperation(store).Converge();
        Assert.Equal((RecoveryKeyGenerationOutcome.Converged, 0), (second.Outcome, second.ExitCode));
        // One creation and one grant across both runs shows that the second run changed nothing.
        Assert.Equal((1, 1), (store.Created, store.Grants));
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, true)]
    public void A_key_under_the_name_that_is_not_a_non_exportable_ecdsa_key_is_refused_untouched(bool ecdsa, bool exportable)
    {
        var store = new FakeStore(new RecoveryKeyInspection(true, ecdsa, exportable));
        var result = new RecoveryKeyGenerationOperation(store).Converge();
        // Exit code 2, and no key was created or granted.
        Assert.Equal((RecoveryKeyGenerationOutcome.RefusedConflicting, 2), (result.Outcome, result.ExitCode));
        Assert.Equal((0, 0), (store.Created, store.Grants));
    }

    [Fact]
    public void The_serving_host_holding_key_use_or_a_failing_store_is_a_failure()
    {
        var serving = new FakeStore(Valid, RecoveryKeyGenerationPolicy.ServingPrincipal);
        var held = new RecoveryKeyGenerationOperation(serving).Converge();
        // Key use held by the serving principal fails with exit code 3.
        Assert.Equal((RecoveryKeyGenerationOutcome.Failed, 3), (held.Outcome, held.ExitCode));

        var unreadable = new FakeStore(Absent) { FailInspect = true };
        Assert.Equal(RecoveryKeyGenerationOutcome.Failed, new RecoveryKeyGenerationOperation(unreadable).Converge().Outcome);
        // An unreadable store fails before any key is created.
        Assert.Equal(0, unreadable.Created);

        var ungrantable = new FakeStore(Absent) { FailGrant = true };
        Assert.Equal(RecoveryKeyGenerationOutcome.Failed, new RecoveryKeyGenerationOperation(ungrantable).Converge().Outcome);
    }
}
