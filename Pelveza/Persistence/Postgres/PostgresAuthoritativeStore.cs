using System.Linq.Expressions;
using System.Reflection;
using Pelveza.DomainCore;
using Pelveza.Kernel;
using Pelveza.OperationalHistory;
using Pelveza.OperationalHistory.Persistence.Postgres;
using Pelveza.Persistence;
using Pelveza.PrincipalCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Pelveza.Persistence.Postgres;

/// <summary>
/// The PostgreSQL implementation of the <see cref="IAuthoritativeStore"/> SEAM -- the system's single
/// authoritative store (LA2-ARC-2, I-4). The transactional M1 backend per the M0 sign-off and LA3-F-49;
/// it fulfils the baseline's backend-independence (I-7) without re-litigating the SQLite/PostgreSQL
/// choice. Provider-specific EF code lives only here (LA3-DSN-7).
///
/// Acceptance is ONE database transaction:
/// <list type="number">
///   <item>commit boundary -- either the whole contribution set is durable or none of it is, and a
///         failed optimistic-version check surfaces as a guard failure (US1);</item>
///   <item>uniqueness -- a concurrent duplicate is detected and refused as a stable guard failure rather
///         than surfacing the raw database exception (US1, US3);</item>
///   <item>capability slice -- the <c>passphrase_verifier</c> and <c>system_verification_key</c> slot
///         upserts land in the same contribution as the event, so a partial credential slice is
///         impossible (LA3-CRL-9a, I-11).</item>
/// </list>
/// </summary>
public sealed class PostgresAuthoritativeStore : IAuthoritativeStore
{
    private readonly PelvezaDbContext _db;
    private readonly Microsoft.EntityFrameworkCore.IDbContextFactory<PelvezaDbContext> _contexts;

    public PostgresAuthoritativeStore(PelvezaDbContext db, Microsoft.EntityFrameworkCore.IDbContextFactory<PelvezaDbContext> contexts)
    {
        _db = db;
        _contexts = contexts;
    }

    /// <summary>
    /// The strategy may call AttemptAsync more than once. Each call builds its own context,
    /// transaction and contribution list, so a retry re-stages the outcome from nothing and carries
    /// nothing over from the failed try.
    /// </summary>
    public Task<AcceptanceResult> AcceptAsync(DurableOutcome outcome, CancellationToken ct = default)
        // AC-LA3-36 / I-2: the execution strategy wraps the WHOLE attempt -- open, stage, flush, commit --
        // because a transient fault aborts the entire transaction, so resuming mid-transaction is
        // impossible and re-submitting the same outcome is the only correct recovery. A resubmission is
        // decided by the optimistic version WITHIN the new transaction, so a competing winner surfaces
        // as a genuine conflict (AC-LA2-36, I-2/I-X-3), never as silent last-write-wins.
        => _db.Database.CreateExecutionStrategy().ExecuteAsync(() => AttemptAsync(outcome, ct));

    /// <summary>
    /// The options both of the host's context registrations use: Npgsql over the given connection
    /// string, with the retrying strategy under which <see cref="AcceptAsync"/> runs each attempt.
    /// </summary>
    public static void ConfigureOptions(DbContextOptionsBuilder options, string connectionString) =>
        options.UseNpgsql(connectionString, npgsql => npgsql.EnableRetryOnFailure());

    private async Task<AcceptanceResult> AttemptAsync(DurableOutcome outcome, CancellationToken ct)
    {
        // Each attempt creates a FRESH context: each acceptance is its own unit of work, so the tracker
        // never carries state across stores' writes.
        await using var db = await _contexts.CreateDbContextAsync(ct);
        await using var transaction = await db.Database.BeginTransactionAsync(ct);
        // Built per attempt against this attempt's context, because module claims come from
        // db.Modules. A NotSupportedException thrown here is outside the try, so it propagates
        // instead of becoming a guard failure.
        var contributions = Contributions(outcome, db);
        try
        {
            foreach (var contribution in contributions)
            {
                // Post-flush commands are skipped here and run only after the first flush, in the
                // second loop below.
                if (contribution.Phase != PersistencePhase.Tracked)
                    continue;

                // An identity deliberately reused under an incompatible establishment payload is refused
                // rather than committed alongside the genuinely new establishments (LA3-INV-1h).
                if (await StageAsync(db, contribution, ct) is { } refusal)
                    return refusal;
            }

            // Establishment candidates must get durable ids DURING acceptance so their reservation and
            // structural rows commit together as one persistence contribution (LA2-F-34b) -- and so the
            // assigned aggregate value reflects the assigned identity before it reaches the act result.
            await db.SaveChangesAsync(ct);

            // LA3-F-44a / AC-LA3-49a: a STATE GUARD is a conditional operation whose guard and the
            // write it gates are ONE judgement (LA3-F-43), so it reduces over the COMMITTED state in
            // the same transaction as the write. Affected-row count is the reduction.
            foreach (var contribution in contributions)
            {
                if (contribution is not PostFlushCommand command)
                    continue;

                // Runs inside the same transaction, after the first flush, so the statement sees
                // this attempt's own inserted rows as well as committed state.
                var affected = await db.Database.ExecuteSqlAsync(command.Command, ct);
                // A null ExpectedRowsAffected accepts any count. Only a declared count that
                // differs is judged a lost race. Returning here disposes the uncommitted
                // transaction, which also drops what the first flush wrote.
                if (command.ExpectedRowsAffected is { } expected && affected != expected)
                {
                    // A guarded EXPIRY that removed nothing means another write already consumed or
                    // revoked the relationship the act was authorized against -- the lost race the
                    // confinement and single-completion guarantees require (LA3-INV-1j/1n, AC-LA2-36).
                    // A guarded pairing that wrote nothing means the same identity pair is already
                    // established -- a reestablishment, never an overwrite (LA3-INV-1h).
                    return command.Guard == GuardedOperation.Establishment
                        ? AcceptanceResult.GuardFailed(
                            GuardFailureKind.RelationshipAlreadyEstablished,
                            "The authoritative relationship this operation would establish already exists, so nothing was established. Resolve it against committed state.")
                        : AcceptanceResult.GuardFailed(
                            GuardFailureKind.RelationshipConsumptionConflict,
                            "The authoritative relationship this operation was authorized against was no longer present in the expected eligible state, so it was not consumed. A competing act consumed it first.");
                }
            }

            // A second flush so winning establishments' post-flush rows commit -- a consumption
            // certificate may name the new id (LA2-F-34b / LA2-INV-17).
            await db.SaveChangesAsync(ct);

            // Commit is the only point at which anything from this attempt becomes durable. Every
            // earlier return leaves the transaction to roll back on disposal.
            await transaction.CommitAsync(ct);
            return AcceptanceResult.Accepted();
        }
        catch (DbUpdateConcurrencyException)
        {
            // Raised when a CompareAndSupersedeRow's expected version no longer matches, so its
            // UPDATE touched no row.
            return AcceptanceResult.GuardFailed(GuardFailureKind.ConcurrencyConflict, "The operation conflicted with a concurrent authoritative change.");
        }
        catch (DbUpdateException ex) when (IsUniqueViolation(ex))
        {
            // The concurrent duplicate is not an error: when its identity already exists with the SAME
            // establishment payload, this caller is confirming the established truth (LA3-INV-1i) and
            // succeeds, so guard decisions reduce over the established state (LA2-INV-7b, I-X-4).
            var conflicts = contributions.OfType<AddTrackedRow>()
                .Where(a => a.Establishment is not null).ToList();
            // With no establishment among the contributions, the duplicate can only be refused.
            return conflicts.Count > 0
                ? await ResolveConcurrentEstablishmentAsync(conflicts, ct)
                : AcceptanceResult.GuardFailed(GuardFailureKind.DuplicateIdentity, "A record with the same unique identity already exists.");
        }
    }

    private async Task<AcceptanceResult> ResolveConcurrentEstablishmentAsync(
        IReadOnlyList<AddTrackedRow> establishments, CancellationToken ct)
    {
        // The duplicate-key violation already ABORTED the losing transaction, so resolve the committed
        // winner in a FRESH context -- reading the aborted transaction's tracker would replay stale state.
        await using var db = await _contexts.CreateDbContextAsync(ct);
        // Every establishment in the outcome must find a matching committed row; the first missing
        // or differing one decides the result. Accepted here means the committed winner stands.
        // Nothing from this attempt was committed.
        foreach (var establishment in establishments)
        {
            // Compare the whole establishment payload against the committed winner, over the same
            // reflection path the staging pre-check uses, so the two can never disagree about what
            // counts as the same establishment. No row under this identity is refused as a duplicate.
            if (await FindByIdentityAsync(db, establishment.Row, ct) is not { } established)
                return AcceptanceResult.GuardFailed(GuardFailureKind.DuplicateIdentity, "A record with the same unique identity already exists.");

            // The winner's row type equals the presented row's type, because FindAsync looked it
            // up by that type. So the same PropertyInfo reads both rows.
            if (!PayloadMatches(established, establishment.Row, establishment.Establishment!))
                return RefuseIncompatibleReuse(establishment.Row);
        }
        return AcceptanceResult.Accepted();
    }

    /// <summary>
    /// Stage ONE contribution into the open unit of work. Returns a non-accepted result ONLY when the
    /// contribution forbids the write outright -- today, an idempotent establishment whose identity is
    /// already established with an INCOMPATIBLE payload, which is refused rather than overwritten
    /// (LA3-INV-1h). Once staged, the save is the whole unit of work: a unique-index race, a failed
    /// optimistic version, or a vanished natural key still surfaces as an exception and is resolved in
    /// exactly one place (I-8).
    /// </summary>
    private static async Task<AcceptanceResult?> StageAsync(PelvezaDbContext db, PersistenceContribution contribution, CancellationToken ct)
    {
        switch (contribution)
        {
            case AddTrackedRow add:
                // This runs in the acceptance context. FindAsync checks the change tracker before
                // the database, so a second add in the same outcome with the same key finds the
                // first, still-Added row. It is then judged by payload instead of being added
                // twice.
                if (add.Establishment is not null
                    && await FindByIdentityAsync(db, add.Row, ct) is { } established)
                {
                    return PayloadMatches(established, add.Row, add.Establishment)
                        ? AcceptanceResult.Accepted()
                        : RefuseIncompatibleReuse(add.Row);
                }
                // Tracked as Added, so the first flush inserts it. A key that collides on the
                // database side surfaces there as the 23505 handled in AttemptAsync.
                db.Add(add.Row);
                return null;

            case CompareAndSupersedeRow cas:
                // AC-LA3-34 / LA3-F-41a: a guarded slot substitution is a true conditional UPDATE.
                // Attach the row, mark ONLY the declared columns modified, and restore the expected
                // row-version as the OriginalValue inside the same save -- so concurrency-token
                // concurrency rides the SaveChanges and a version race resolves to
                // DbUpdateConcurrencyException (a guard failure). The version check is plain
                // WHERE-clause evaluation in the transaction.
                db.Attach(cas.Row);
                // Attach tracks the row as Unchanged. Only the columns flagged below go into the
                // UPDATE, so other columns keep their committed values.
                var entry = db.Entry(cas.Row);
                foreach (var property in cas.ModifiedProperties)
                    entry.Property(property).IsModified = true;
                // OriginalValue feeds the WHERE clause of the concurrency check, and the
                // property's current value is what the UPDATE writes.
                var version = entry.Property(cas.VersionProperty);
                version.IsModified = true;
                version.OriginalValue = cas.ExpectedVersion;
                return null;

            default:
                // An unrecognised tracked shape throws past the catch clauses. The attempt fails
                // as an error, not a guard failure.
                throw new NotSupportedException($"Unsupported tracked contribution '{contribution.GetType().Name}'.");
        }
    }

    /// <summary>
    /// The consumption-semantics refusal: an idempotent establishment whose identity already holds a
    /// DIFFERENT establishment payload is refused, never overwritten or merged (LA3-INV-1h). One
    /// accessor so the single-context and concurrent-resolution paths cannot drift on this message.
    /// </summary>
    private static AcceptanceResult RefuseIncompatibleReuse(object row) =>
        AcceptanceResult.GuardFailed(GuardFailureKind.DuplicateIdentity,
            $"The identity of this {row.GetType().Name} is already established with different establishment values. An established identity is never overwritten or merged.");

    /// <summary>
    /// Resolve the committed row that already holds <paramref name="row"/>'s identity, in whichever
    /// context is passed -- the acceptance context for the pre-check, a fresh one for post-conflict
    /// resolution. Walks the model's own primary key, so a new read model registers here without a
    /// per-entity branch.
    /// </summary>
    private static async Task<object?> FindByIdentityAsync(PelvezaDbContext db, object row, CancellationToken ct)
    {
        // Unmapped or keyless row types throw instead of returning null, so they cannot pass as
        // "no existing row".
        var primaryKey = (db.Model.FindEntityType(row.GetType())
                ?? throw new NotSupportedException($"'{row.GetType().Name}' is not part of the model.")).FindPrimaryKey()
            ?? throw new NotSupportedException($"'{row.GetType().Name}' has no primary key to establish.");
        // Values are read in the key's declared property order, which is the order FindAsync
        // expects. For a composite key (A, B) the array is [A, B].
        var values = primaryKey.Properties.Select(p => ((IReadOnlyPropertyBase)p).PropertyInfo!.GetValue(row)).ToArray();
        return await db.FindAsync(row.GetType(), values, ct);
    }

    /// <summary>
    /// Compare a candidate establishment's declared payload against an existing row with the same
    /// identity. Reflection over the payload's named properties keeps the comparison independent of
    /// the concrete row type, so it serves both the single-context pre-check and the fresh-context
    /// post-violation resolution without the two drifting apart.
    /// </summary>
    private static bool PayloadMatches(object existing, object presented, EstablishmentPayload payload)
    {
        foreach (var name in payload.Properties)
        {
            // Each name must be a public property of the presented type. A misspelt payload name
            // throws on every establishment of that type, not only on a conflict.
            var property = presented.GetType().GetProperty(name)
                ?? throw new NotSupportedException($"Establishment payload names '{name}', which '{presented.GetType().Name}' does not declare.");

            // object.Equals is used, so what counts as equal depends on each property type's own
            // Equals.
            if (!Equals(property.GetValue(existing), property.GetValue(presented)))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Fold every credential slot effect of the outcome into one conditional update per principal and
    /// slot row: one grouped operation (M2 sign-off F8) may substitute more than one of a principal's
    /// columns in a single transaction, so the effects must not clobber one another. A substitution
    /// sets only what it measured; a deactivation sets only the slot state. The version guarded is the
    /// one the first effect for that principal expected.
    /// </summary>
    private static IEnumerable<PersistenceContribution> CredentialSlotContributions(DurableOutcome outcome)
    {
        // Keyed by principal id, so each principal gets at most one human-slot row and one
        // system-slot row per outcome, however many effects name it.
        var passphrases = new Dictionary<Guid, (PassphraseVerifierRow Row, List<string> Modified, long ExpectedVersion)>();
        var systemKeys = new Dictionary<Guid, (SystemVerificationKeyRow Row, List<string> Modified, long ExpectedVersion)>();
        foreach (var outcomeEffect in outcome.StateEffects)
        {
            switch (outcomeEffect)
            {
                case SupersedeCredentialSlotStateEffect slotEffect when slotEffect.Class == CredentialSlotClass.Human:
                {
                    // The expected version is fixed by the first effect for this principal and is
                    // kept on later merges. For effects expecting 4 and then 5, the guard checks
                    // 4.
                    var (existingSlot, modifiedSlot, expectedSlotVersion) = passphrases.TryGetValue(slotEffect.PrincipalId, out var pendingSlot)
                        ? pendingSlot
                        : (new PassphraseVerifierRow { PrincipalId = slotEffect.PrincipalId }, [], slotEffect.ExpectedVersion.Value);
                    existingSlot.SlotState = slotEffect.SlotState;
                    existingSlot.ContinuationCutoff = slotEffect.ContinuationCutoff;
                    // A principal hit by two effects can list a column twice. Setting IsModified
                    // twice has the same result as setting it once.
                    modifiedSlot.Add(nameof(PassphraseVerifierRow.SlotState));
                    modifiedSlot.Add(nameof(PassphraseVerifierRow.ContinuationCutoff));
                    passphrases[slotEffect.PrincipalId] = (existingSlot, modifiedSlot, expectedSlotVersion);
                    break;
                }

                // Every slot effect that is not HumanSlot lands here on the system-slot row.
                case SupersedeCredentialSlotStateEffect slotEffect:
                {
                    // A system principal (e.g. an adopter collection, LA2-CONTENT-INV-6) credentials
                    // through the system slot.
                    var (existingSlot, modifiedSlot, expectedSlotVersion) = systemKeys.TryGetValue(slotEffect.PrincipalId, out var pendingSlot)
                        ? pendingSlot
                        : (new SystemVerificationKeyRow { PrincipalId = slotEffect.PrincipalId }, [], slotEffect.ExpectedVersion.Value);
                    existingSlot.SlotState = slotEffect.SlotState;
                    existingSlot.ContinuationCutoff = slotEffect.ContinuationCutoff;
                    modifiedSlot.Add(nameof(SystemVerificationKeyRow.SlotState));
                    modifiedSlot.Add(nameof(SystemVerificationKeyRow.ContinuationCutoff));
                    systemKeys[slotEffect.PrincipalId] = (existingSlot, modifiedSlot, expectedSlotVersion);
                    break;
                }

                case SubstituteHumanCredentialEffect subEffect:
                {
                    var (existing, modified, expectedVersion) = passphrases.TryGetValue(subEffect.PrincipalId, out var pending)
                        ? pending
                        : (new PassphraseVerifierRow { PrincipalId = subEffect.PrincipalId }, [], subEffect.ExpectedVersion.Value);

                    // Only the measured credential columns are flagged. A slot-state effect merged
                    // into the same row keeps its own SlotState and ContinuationCutoff flags.
                    existing.Algorithm = subEffect.Algorithm;
                    existing.MemoryKib = subEffect.MemoryKib;
                    existing.Iterations = subEffect.Iterations;
                    existing.Parallelism = subEffect.Parallelism;
                    existing.Salt = subEffect.Salt;
                    existing.Verifier = subEffect.Verifier;
                    existing.EstablishedAt = subEffect.EstablishedAt;
                    modified.AddRange([
                        nameof(PassphraseVerifierRow.Algorithm),
                        nameof(PassphraseVerifierRow.MemoryKib),
                        nameof(PassphraseVerifierRow.Iterations),
                        nameof(PassphraseVerifierRow.Parallelism),
                        nameof(PassphraseVerifierRow.Salt),
                        nameof(PassphraseVerifierRow.Verifier),
                        nameof(PassphraseVerifierRow.EstablishedAt)]);
                    passphrases[subEffect.PrincipalId] = (existing, modified, expectedVersion);
                    break;
                }

                case SubstituteSystemCredentialEffect subEffect:
                {
                    var (existing, modified, expectedVersion) = systemKeys.TryGetValue(subEffect.PrincipalId, out var pending)
                        ? pending
                        : (new SystemVerificationKeyRow { PrincipalId = subEffect.PrincipalId }, [], subEffect.ExpectedVersion.Value);

                    existing.SubjectPublicKeyInfo = subEffect.SubjectPublicKeyInfo;
                    existing.EstablishedAt = subEffect.EstablishedAt;
                    modified.AddRange([
                        nameof(SystemVerificationKeyRow.SubjectPublicKeyInfo),
                        nameof(SystemVerificationKeyRow.EstablishedAt)]);
                    systemKeys[subEffect.PrincipalId] = (existing, modified, expectedVersion);
                    break;
                }

                default:
                    continue;
            }
        }
        // Contributions is emitted only after all effects are folded, so the ordering of effects
        // in the outcome cannot split one principal's slot into two updates.
        // The guard compares the expected version, and the row writes the next one, so a second
        // writer that read the same version is refused.
        foreach (var (_, (row, properties, expectedVersion)) in passphrases)
        {
            row.Version = expectedVersion + 1;
            yield return new CompareAndSupersedeRow(row, properties, nameof(PassphraseVerifierRow.Version), expectedVersion);
        }
        foreach (var (_, (row, properties, expectedVersion)) in systemKeys)
        {
            row.Version = expectedVersion + 1;
            yield return new CompareAndSupersedeRow(row, properties, nameof(SystemVerificationKeyRow.Version), expectedVersion);
        }
    }

    /// <summary>
    /// Translate every applicable <see cref="StateEffect"/> of the outcome into persistence
    /// contributions (LA3-F-34, LA2-F-33): the credential slot substitutions -- which need the outcome
    /// as a whole -- folded per slot first, then one switch arm per remaining effect, and finally one
    /// row per recorded occurrence. An effect nothing recognises is the backend failing to honour its
    /// declared output contract -- a defect, not a domain NO.
    /// </summary>
    private static List<PersistenceContribution> Contributions(DurableOutcome outcome, PelvezaDbContext db)
    {
        var contributions = new List<PersistenceContribution>();
        // Credential contributions come first in the list, so they are staged before the
        // per-effect rows.
        contributions.AddRange(CredentialSlotContributions(outcome));

        foreach (var effect in outcome.StateEffects)
        {
            switch (effect)
            {
                case SupersedeCredentialSlotStateEffect:
                // These three are already folded above, so handling them here as well would stage
                // the same slot twice.
                case SubstituteHumanCredentialEffect:
                case SubstituteSystemCredentialEffect:
                    // Folded per principal and slot across the whole outcome, above.
                    continue;

                case CreateLocationEffect createLocation:
                    contributions.Add(new AddTrackedRow(ToRow(createLocation.Location)));
                    break;

                case UpdateLocationEffect updateLocation:
                    // Code is not in the modified list, so an update never changes a location's
                    // code.
                    contributions.Add(new CompareAndSupersedeRow(
                        ToRow(updateLocation.Location), [nameof(LocationRow.Name), nameof(LocationRow.Status)],
                        nameof(LocationRow.Version), updateLocation.ExpectedVersion.Value));
                    break;

                case CreateResourceEffect createResource:
                    contributions.Add(new AddTrackedRow(ToRow(createResource.Resource)));
                    break;

                case UpdateResourceEffect updateResource:
                    contributions.Add(new CompareAndSupersedeRow(
                        ToRow(updateResource.Resource),
                        [nameof(ResourceRow.Title), nameof(ResourceRow.Author), nameof(ResourceRow.Status)],
                        nameof(ResourceRow.Version), updateResource.ExpectedVersion.Value));
                    break;

                case CreateItemEffect createItem:
                    contributions.Add(new AddTrackedRow(ToRow(createItem.Item)));
                    break;

                case UpdateItemEffect updateItem:
                    contributions.Add(new CompareAndSupersedeRow(
                        ToRow(updateItem.Item), [nameof(ItemRow.ResourceId), nameof(ItemRow.LocationId), nameof(ItemRow.Status)],
                        nameof(ItemRow.Version), updateItem.ExpectedVersion.Value));
                    break;

                case EstablishSystemKeyEffect systemKeyEstablishment:
                    contributions.Add(new AddTrackedRow(new SystemVerificationKeyRow
                    {
                        PrincipalId = systemKeyEstablishment.PrincipalId,
                        SubjectPublicKeyInfo = systemKeyEstablishment.SubjectPublicKeyInfo,
                        EstablishedAt = systemKeyEstablishment.EstablishedAt,
                    }));
                    break;

                // Carries no EstablishmentPayload argument here, so how a repeat is judged depends
                // on AddTrackedRow's own default.
                case EstablishInitialCredentialEffect establishment:
                    // idempotent, first-write only (LA2-F-35; mirrors the system key)
                    contributions.Add(new AddTrackedRow(new PassphraseVerifierRow
                    {
                        PrincipalId = establishment.PrincipalId,
                        Algorithm = establishment.Algorithm,
                        MemoryKib = establishment.MemoryKib,
                        Iterations = establishment.Iterations,
                        Parallelism = establishment.Parallelism,
                        Salt = establishment.Salt,
                        Verifier = establishment.Verifier,
                        EstablishedAt = establishment.EstablishedAt,
                    }));
                    break;

                default:
                    // Not structural (LA3-DR-3): the authority, occurrence, and authentication effects are
                    // owned by their capabilities and reach here as registered modules' contributions
                    // (LA3-F-35, LA3-INV-6). A shape nothing claims is a composition defect -- a missing
                    // module registration -- not a domain outcome (LA3-F-49).
                    // A module returns an empty list for an effect it does not own, so the claim is the
                    // first non-empty one.
                    var moduleClaim = db.Modules.Select(module => module.TryContribute(effect)).FirstOrDefault(claim => claim is { Count: > 0 });
                    if (moduleClaim is null)
                        throw new NotSupportedException(
                            $"No persistence module accepted the state effect '{effect.GetType().Name}'. Register the owning capability's IPersistenceModule at the composition root.");

                    contributions.AddRange(moduleClaim);
                    break;
            }
        }

        // Occurrence rows are appended last, after every state contribution of the outcome.
        foreach (var occurrence in outcome.Occurrences)
            contributions.Add(new AddTrackedRow(ToRow(occurrence)));

        return contributions;
    }

    public async Task<Location?> GetLocationAsync(LocationId id, CancellationToken ct = default)
    {
        // Reads use the injected _db context without tracking, so they do not see anything staged
        // by an acceptance in its separate context.
        var row = await _db.Locations.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id.Value, ct);
        return row is null ? null : ToDomain(row);
    }

    public async Task<Location?> GetLocationByCodeAsync(string code, CancellationToken ct = default)
    {
        var row = await _db.Locations.AsNoTracking().FirstOrDefaultAsync(x => x.Code == code, ct);
        return row is null ? null : ToDomain(row);
    }

    public async Task<IReadOnlyList<Location>> ListLocationsAsync(CancellationToken ct = default) =>
        (await _db.Locations.AsNoTracking().OrderBy(x => x.Code).ToListAsync(ct)).Select(ToDomain).ToList();

    public async Task<IReadOnlyList<Occurrence>> GetHistoryAsync(LocationId id, CancellationToken ct = default)
    {
        var subject = id.ToString();
        // History matches SubjectRef against the id's string form and is oldest first.
        // ListOccurrencesAsync below is newest first.
        return (await _db.Occurrences.AsNoTracking().Where(x => x.SubjectRef == subject).OrderBy(x => x.OccurredAt).ToListAsync(ct)).Select(ToDomain).ToList();
    }

    public async Task<Resource?> GetResourceAsync(ResourceId id, CancellationToken ct = default)
    {
        var row = await _db.Resources.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id.Value, ct);
        return row is null ? null : ToDomain(row);
    }

    public async Task<IReadOnlyList<Resource>> ListResourcesAsync(
        string? search = null,
        CancellationToken ct = default)
    {
        var query = _db.Resources.AsNoTracking();
        // A blank or whitespace-only search returns the full list unfiltered.
        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = $"%{search.Trim()}%";
            // ILIKE is case-insensitive. A null Author is skipped explicitly, so those resources
            // match on title alone.
            query = query.Where(x => EF.Functions.ILike(x.Title, term)
                || (x.Author != null && EF.Functions.ILike(x.Author, term)));
        }
        return (await query.OrderBy(x => x.Title).ToListAsync(ct)).Select(ToDomain).ToList();
    }

    public async Task<IReadOnlyList<Occurrence>> GetHistoryAsync(ResourceId id, CancellationToken ct = default)
    {
        var subject = id.ToString();
        return (await _db.Occurrences.AsNoTracking().Where(x => x.SubjectRef == subject).OrderBy(x => x.OccurredAt).ToListAsync(ct)).Select(ToDomain).ToList();
    }

    public async Task<Item?> GetItemAsync(ItemId id, CancellationToken ct = default)
    {
        var row = await _db.Items.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id.Value, ct);
        return row is null ? null : ToDomain(row);
    }

    public async Task<IReadOnlyList<Item>> ListItemsAsync(
        string? search = null,
        CancellationToken ct = default)
    {
        var query = _db.Items.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = $"%{search.Trim()}%";
            query = query.Where(x => EF.Functions.ILike(x.Barcode, term));
        }
        return (await query.OrderBy(x => x.Barcode).ToListAsync(ct)).Select(ToDomain).ToList();
    }

    public async Task<IReadOnlyList<Occurrence>> GetHistoryAsync(ItemId id, CancellationToken ct = default)
    {
        var subject = id.ToString();
        return (await _db.Occurrences.AsNoTracking().Where(x => x.SubjectRef == subject).OrderBy(x => x.OccurredAt).ToListAsync(ct)).Select(ToDomain).ToList();
    }

    public async Task<IReadOnlyList<Occurrence>> GetHistoryAsync(PrincipalId id, CancellationToken ct = default)
    {
        var subject = id.ToString();
        return (await _db.Occurrences.AsNoTracking().Where(x => x.SubjectRef == subject).OrderBy(x => x.OccurredAt).ToListAsync(ct)).Select(ToDomain).ToList();
    }

    public async Task<IReadOnlyList<Occurrence>> ListOccurrencesAsync(OccurrenceFilter filter, CancellationToken ct = default)
    {
        var q = _db.Occurrences.AsNoTracking();
        if (filter.From is { } from) q = q.Where(x => x.OccurredAt >= from);
        if (filter.To is { } to) q = q.Where(x => x.OccurredAt <= to);
        if (!string.IsNullOrWhiteSpace(filter.Type)) q = q.Where(x => x.Type == filter.Type);
        if (filter.Actor is { } actor) q = q.Where(x => x.Actor == actor.Value);
        // Ordered newest first before Take, so the limit keeps the most recent rows. Both bounds
        // are inclusive.
        return (await q.OrderByDescending(x => x.OccurredAt).Take(filter.Limit).ToListAsync(ct)).Select(ToDomain).ToList();
    }

    /// <summary>
    /// Only statuses held by at least one item appear. A status with no items is absent, not zero.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, int>> CountItemsByStatusAsync(CancellationToken ct = default) =>
        (await _db.Items.AsNoTracking()
            .GroupBy(x => x.Status)
            .Select(g => new { Status = g.Key, Count = g.Count() })
            .ToListAsync(ct))
        .ToDictionary(r => r.Status, r => r.Count);

    /// <summary>
    /// Items with a null LocationId form their own group with a null key.
    /// </summary>
    public async Task<IReadOnlyList<LocationItemCount>> CountItemsByLocationAsync(CancellationToken ct = default) =>
        (await _db.Items.AsNoTracking()
            .GroupBy(x => x.LocationId)
            .Select(g => new
            {
                LocationId = g.Key,
                Active = g.Count(x => x.Status == "Active"),
                Missing = g.Count(x => x.Status == "Missing"),
                Withdrawn = g.Count(x => x.Status == "Withdrawn"),
            })
            .ToListAsync(ct))
        .Select(r => new LocationItemCount(r.LocationId, r.Active, r.Missing, r.Withdrawn))
        .ToList();

    public Task<int> CountResourcesAsync(CancellationToken ct = default) =>
        _db.Resources.AsNoTracking().CountAsync(ct);

    private static ItemRow ToRow(Item i) => new()
    {
        Id = i.Id.Value, Barcode = i.Barcode,
        ResourceId = i.ResourceId?.Value, LocationId = i.LocationId?.Value,
        Status = i.Status.ToString(), Version = i.Version.Value,
    };

    /// <summary>
    /// Enum.Parse throws if a stored status string is not an ItemStatus name.
    /// </summary>
    private static Item ToDomain(ItemRow r) => Item.Rehydrate(
        new ItemId(r.Id), r.Barcode,
        r.ResourceId is { } res ? new ResourceId(res) : null,
        r.LocationId is { } loc ? new LocationId(loc) : null,
        Enum.Parse<ItemStatus>(r.Status), new VersionToken(r.Version));

    private static ResourceRow ToRow(Resource r) => new()
    {
        Id = r.Id.Value, Title = r.Title, Author = r.Author,
        Status = r.Status.ToString(), Version = r.Version.Value,
    };

    private static Resource ToDomain(ResourceRow r) => Resource.Rehydrate(
        new ResourceId(r.Id), r.Title, r.Author, Enum.Parse<ResourceStatus>(r.Status), new VersionToken(r.Version));

    private static LocationRow ToRow(Location l) => new()
    {
        Id = l.Id.Value, Code = l.Code, Name = l.Name, Status = l.Status.ToString(), Version = l.Version.Value,
    };

    private static Location ToDomain(LocationRow r) => Location.Rehydrate(
        new LocationId(r.Id), r.Code, r.Name, Enum.Parse<LocationStatus>(r.Status), new VersionToken(r.Version));

    private static OccurrenceRow ToRow(Occurrence o) =>
        new() { Id = o.Id.Value, Type = o.Type, Actor = o.Actor.Value, OccurredAt = o.OccurredAt, SubjectRef = o.SubjectRef, Summary = o.Summary };

    private static Occurrence ToDomain(OccurrenceRow r) =>
        new(new OccurrenceId(r.Id), r.Type, new PrincipalId(r.Actor), r.OccurredAt, r.SubjectRef, r.Summary);

    private static bool IsUniqueViolation(DbUpdateException ex) =>
        ex.InnerException is Npgsql.PostgresException { SqlState: "23505" };
}
