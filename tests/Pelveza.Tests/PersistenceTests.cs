/*
 * Integration tests for the PostgreSQL-backed authoritative store and the module stores that read
 * what it wrote. PersistenceDatabase creates one database per test class through TestDatabase,
 * registers the context, the modules and every store interface, migrates once and drops the
 * database when the class finishes. Each PersistenceTests instance opens its own DI scope, so one
 * test's writes and reads share a scoped context. Writes go through
 * IAuthoritativeStore.AcceptAsync as a DurableOutcome of state effects plus occurrences. Refusals
 * surface as a GuardFailure whose kind each test checks.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Pelveza.Acquisitions;
using Pelveza.Acquisitions.Persistence.Postgres;
using Pelveza.Authorization;
using Pelveza.Authorization.Persistence.Postgres;
using Pelveza.Circulation;
using Pelveza.Circulation.Persistence.Postgres;
using Pelveza.Composition;
using Pelveza.DomainCore;
using Pelveza.InstitutionalConfiguration;
using Pelveza.InstitutionalConfiguration.Persistence.Postgres;
using Pelveza.Kernel;
using Pelveza.OperationalHistory;
using Pelveza.Persistence;
using Pelveza.Persistence.Postgres;
using Pelveza.PrincipalAdministration;
using Pelveza.PrincipalAdministration.Persistence.Postgres;
using Pelveza.PrincipalCore;
using Pelveza.ReconstitutionAccountability;
using Pelveza.ReconstitutionAccountability.Persistence.Postgres;
using Xunit;

namespace Pelveza.Tests;

/// <summary>
/// One empty database on the server named by PELVEZA_TEST_POSTGRES, migrated once, with the store, the
/// modules and the module stores registered as the host registers them; dropped afterwards.
/// </summary>
public sealed class PersistenceDatabase : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync, which xUnit runs before any test uses the fixture.
    /// </summary>
    private TestDatabase _database = null!;

    /// <summary>
    /// The root provider; each test instance takes a scope from it.
    /// </summary>
    public ServiceProvider Services { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        _database = await TestDatabase.CreateAsync("persistence");
        var connectionString = _database.ConnectionString;

        var services = new ServiceCollection();
        // The context and the factory get the same options and connection string, so both reach
        // this class's database.
        services.AddDbContext<PelvezaDbContext>(o => PostgresAuthoritativeStore.ConfigureOptions(o, connectionString));
        services.AddDbContextFactory<PelvezaDbContext>(o => PostgresAuthoritativeStore.ConfigureOptions(o, connectionString), ServiceLifetime.Scoped);
        // Each persistence module object is registered as a singleton under its own runtime type.
        foreach (var module in PersistenceComposition.Modules())
            services.AddSingleton(module);
        services.AddScoped<IAuthoritativeStore, PostgresAuthoritativeStore>();
        services.AddScoped<IAcquisitionOrderStore, PostgresAcquisitionOrderStore>();
        services.AddScoped<IMemberStore, PostgresMemberStore>();
        services.AddScoped<ILoanStore, PostgresLoanStore>();
        services.AddScoped<IReservationStore, PostgresReservationStore>();
        services.AddScoped<IHoldStore, PostgresHoldStore>();
        services.AddScoped<IChargeStore, PostgresChargeStore>();
        services.AddScoped<IReconstitutionBoundaryStore, PostgresReconstitutionBoundaryStore>();
        services.AddScoped<IInstitutionalConfigurationStore, PostgresInstitutionalConfigurationStore>();
        services.AddScoped<IPrincipalRegistry, PostgresPrincipalRegistry>();
        services.AddScoped<IPrincipalLifecycleSubjects, PostgresPrincipalLifecycleSubjects>();
        services.AddScoped<IStandingAuthoritySource, PostgresStandingAuthoritySource>();
        services.AddScoped<IStandingAssignmentRegistry, PostgresStandingAssignmentRegistry>();
        services.AddScoped<IConstitutiveAuthoritySource, PostgresConstitutiveAuthoritySource>();
        Services = services.BuildServiceProvider();

        // The migration runs in a throwaway scope, so its context is disposed before any test
        // starts.
        using var scope = Services.CreateScope();
        // Applies every migration to the empty database; the first test checks that the model has
        // no pending changes.
        await scope.ServiceProvider.GetRequiredService<PelvezaDbContext>().Database.MigrateAsync();
    }

    public async Task DisposeAsync()
    {
        // The provider is disposed before the database is dropped, so its connections are released
        // first.
        await Services.DisposeAsync();
        await _database.DisposeAsync();
    }
}

public sealed class PersistenceTests(PersistenceDatabase database) : IClassFixture<PersistenceDatabase>, IDisposable
{
    /// <summary>
    /// A fixed UTC instant, so records read back compare equal to what was written.
    /// </summary>
    private static readonly DateTimeOffset At = new(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);
    /// <summary>
    /// One scope per test instance: every Get in a test resolves the same scoped stores and
    /// context.
    /// </summary>
    private readonly IServiceScope _scope = database.Services.CreateScope();

    public void Dispose() => _scope.Dispose();

    private T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Commits the given effects as one outcome with no occurrences.
    /// </summary>
    private Task<AcceptanceResult> Accept(params StateEffect[] effects) =>
        Get<IAuthoritativeStore>().AcceptAsync(new DurableOutcome(effects, []));

    /// <summary>
    /// Assert.IsType needs the failure's exact type to be GuardFailure before its kind is compared.
    /// </summary>
    private static void AssertRefused(GuardFailureKind kind, AcceptanceResult result) =>
        Assert.Equal(kind, Assert.IsType<GuardFailure>(result.Failure).Kind);

    [Fact]
    public async Task The_migration_creates_every_mapped_table_and_an_unscoped_assignment_is_held_once()
    {
        var db = Get<PelvezaDbContext>();
        Assert.False(db.Database.HasPendingModelChanges());
        // Table names of every mapped entity, deduplicated and sorted, compared below with the
        // tables the migration actually created.
        var mapped = db.Model.GetEntityTypes().Select(e => e.GetTableName()!).Distinct().Order().ToList();
        var created = await db.Database.SqlQuery<string>(
            $"SELECT table_name AS \"Value\" FROM information_schema.tables WHERE table_schema = 'public' AND table_name <> '__EFMigrationsHistory' ORDER BY 1")
            .ToListAsync();
        Assert.Equal(mapped, created);
        // Pins the table count at twenty, so adding or removing a mapped table must update this
        // test.
        Assert.Equal(20, created.Count);

        // The development fixture's insert, run on every start: a NULL scope is one assignment.
        var principal = Guid.NewGuid();
        // The second insert conflicts only if the unique rule counts NULL scopes as equal;
        // Assert.Single below proves it does.
        for (var i = 0; i < 2; i++)
            await db.Database.ExecuteSqlAsync(
                $"""INSERT INTO standing_assignments ("PrincipalId", "Act", "Scope") VALUES ({principal}, {"Location.Read"}, NULL) ON CONFLICT DO NOTHING""");
        Assert.Single(await Get<IStandingAssignmentRegistry>().ListForAsync(new PrincipalId(principal)));
    }

    [Fact]
    public async Task A_duplicate_location_code_is_DuplicateIdentity_and_a_stale_write_is_ConcurrencyConflict()
    {
        // A random code keeps this location from clashing with any other location created in the
        // shared database.
        var code = "DUP-" + Guid.NewGuid().ToString("N")[..8];
        Assert.Equal(AcceptanceStatus.Accepted, (await Accept(new CreateLocationEffect(Location.Create(code, "First").Value))).Status);
        // The same code a second time is refused as a duplicate identity.
        AssertRefused(GuardFailureKind.DuplicateIdentity, await Accept(new CreateLocationEffect(Location.Create(code, "Second").Value)));

        // A module's row: two writers who read the same version, the second is refused.
        var order = AcquisitionOrder.Place("PO-1", "Supplier", ResourceId.New(), 3).Value;
        await Accept(new CreateAcquisitionOrderEffect(order));
        // Receiving with the version that was read is accepted and advances the stored version.
        Assert.Equal(AcceptanceStatus.Accepted, (await Accept(new UpdateAcquisitionOrderEffect(order.Receive(1, order.Version).Value, order.Version))).Status);
        // Cancelling with that same, now stale, version is refused as a concurrency conflict.
        AssertRefused(GuardFailureKind.ConcurrencyConflict, await Accept(new UpdateAcquisitionOrderEffect(order.Cancel(order.Version).Value, order.Version)));

        // A credential slot: the same, so its version advances on each write.
        var holder = Guid.NewGuid();
        // Creates the credential slot at its initial version for the supersede below.
        await Accept(new EstablishInitialCredentialEffect(holder, "argon2id", 64, 1, 1, [1], [2], At));
        var revoke = new SupersedeCredentialSlotStateEffect(holder, CredentialSlotClass.Human, "Revoked", At, VersionToken.Initial);
        Assert.Equal(AcceptanceStatus.Accepted, (await Accept(revoke)).Status);
        // Repeating the identical effect still carries VersionToken.Initial, which is stale after
        // the first write.
        AssertRefused(GuardFailureKind.ConcurrencyConflict, await Accept(revoke));
    }

    [Fact]
    public async Task Acquisition_and_principal_administration_records_are_written_and_read_back()
    {
        var order = AcquisitionOrder.Place("PO-READ", "Books Ltd", ResourceId.New(), 2).Value;
        var placed = new Occurrence(OccurrenceId.New(), "AcquisitionOrderPlaced", PrincipalId.New(), At, order.Id.ToString(), "Placed.");
        // The effect and its occurrence are committed together; GetHistoryAsync later returns
        // exactly that occurrence.
        await Get<IAuthoritativeStore>().AcceptAsync(new DurableOutcome([new CreateAcquisitionOrderEffect(order)], [placed]));
        var orders = Get<IAcquisitionOrderStore>();
        var read = await orders.GetAsync(order.Id);
        Assert.Equal((order.Reference, order.Supplier, order.ResourceId, order.QuantityOrdered, order.Status),
            (read!.Reference, read.Supplier, read.ResourceId, read.QuantityOrdered, read.Status));
        Assert.Equal(placed, Assert.Single(await orders.GetHistoryAsync(order.Id)));

        var principal = new Principal(PrincipalId.New(), PrincipalCategory.Human, "Ada Reader", PrincipalRecognition.Active);
        await Accept(new EstablishPrincipalEffect(principal));
        // Suspending with the initial version moves the principal to version 1, which the
        // read-back expects.
        await Accept(new SupersedePrincipalRecognitionEffect(principal with { Recognition = PrincipalRecognition.Suspended }, VersionToken.Initial));
        var subject = await Get<IPrincipalLifecycleSubjects>().FindAsync(principal.Id);
        Assert.Equal(new PrincipalLifecycleSubject(principal with { Recognition = PrincipalRecognition.Suspended }, new VersionToken(1), false), subject);
        // The search text differs from the stored name only in case, yet the principal is found.
        Assert.Contains(subject, await Get<IPrincipalRegistry>().ListAsync("ada reader"));
    }

    [Fact]
    public async Task Circulation_records_are_written_read_back_and_consumed_once()
    {
        var member = Member.Admit(MemberId.New(), "Grace", email: "grace@example.org").Value;
        var loan = Loan.Issue(LoanId.New(), member.Id, ItemId.New(), At).Value;
        var reservation = new Reservation(member.Id, ResourceId.New(), At);
        var hold = new Hold(member.Id, loan.ItemId, At);
        var charge = new Charge(member.Id, loan.Id, 1.25m);
        // Five effects across five stores are accepted as one outcome.
        Assert.Equal(AcceptanceStatus.Accepted, (await Accept(new EstablishMemberEffect(member), new IssueLoanEffect(loan),
            new PlaceReservationEffect(reservation), new EstablishHoldEffect(hold), new EstablishChargeEffect(charge))).Status);

        Assert.Equal("grace@example.org", (await Get<IMemberStore>().GetAsync(member.Id))!.Email);
        Assert.True(await Get<ILoanStore>().IsOnLoanAsync(loan.ItemId));
        Assert.Equal(reservation, await Get<IReservationStore>().GetAsync(member.Id, reservation.ResourceId));
        Assert.Equal(hold, await Get<IHoldStore>().GetAsync(member.Id, hold.ItemId));
        Assert.Equal(charge, await Get<IChargeStore>().GetAsync(member.Id, loan.Id));

        var returned = loan.Return(loan.Version).Value;
        // The return carries the loan's prior version; discharging the charge clears what is
        // outstanding.
        Assert.Equal(AcceptanceStatus.Accepted, (await Accept(new ReturnLoanEffect(returned, loan.Version), new DischargeChargeEffect(charge))).Status);
        Assert.False(await Get<ILoanStore>().IsOnLoanAsync(loan.ItemId));
        Assert.False(await Get<IChargeStore>().HasOutstandingAsync(member.Id));

        // A pairing already established is not established again, and one consumed is not consumed twice.
        AssertRefused(GuardFailureKind.RelationshipAlreadyEstablished, await Accept(new PlaceReservationEffect(reservation)));
        await Accept(new ConsumeHoldEffect(hold));
        // Consuming the same hold twice is refused on the second attempt.
        AssertRefused(GuardFailureKind.RelationshipConsumptionConflict, await Accept(new ConsumeHoldEffect(hold)));
    }

    [Fact]
    public async Task Authority_configuration_and_boundary_records_are_written_and_read_back()
    {
        var principal = PrincipalId.New();
        // One unscoped (null) and one scoped assignment are written in one outcome.
        await Accept(new AssignStandingAuthorityEffect(principal.Value, "Location.Read", null),
            new AssignStandingAuthorityEffect(principal.Value, "Item.Read", "Branch-A"));
        // The registry is expected to list Item.Read before Location.Read.
        Assert.Equal(
            [new StandingAssignment(principal, new OperationName("Item.Read"), "Branch-A"), new StandingAssignment(principal, new OperationName("Location.Read"), null)],
            await Get<IStandingAssignmentRegistry>().ListForAsync(principal));
        await Accept(new RevokeStandingAuthorityEffect(principal.Value, "Item.Read", "Branch-A"));
        // After revoking the scoped assignment, the authority source sees only the unscoped one.
        Assert.Single(Get<IStandingAuthoritySource>().For(principal));

        var configurations = Get<IInstitutionalConfigurationStore>();
        // Before any configuration is written, the store reports the initial default.
        Assert.Equal(ConfigurationSource.InitialDefault, (await configurations.GetAsync()).Source);
        await Accept(new SetInstitutionalConfigurationEffect("Town Library", 21, 0.10m, 2, 5m, 0, 1));
        var configured = await configurations.GetAsync();
        // One write brings the configuration's version to 1.
        Assert.Equal(("Town Library", 21, 0.10m, 2, 5m, 1L),
            (configured.InstitutionName, configured.LoanPeriodDays, configured.FinePerDay, configured.FineGraceDays, configured.FineMaximumPerLoan, configured.Version.Value));

        var declaration = new Occurrence(OccurrenceId.New(), ReconstitutionBoundaryDeclaration.OccurrenceType, principal, At,
            ReconstitutionBoundaryDeclaration.DeploymentSubject, ReconstitutionBoundaryDeclaration.Summarize("Restored from backup."));
        // The boundary effect refers to the occurrence by id, and both are committed in one
        // outcome.
        await Get<IAuthoritativeStore>().AcceptAsync(new DurableOutcome([new DeclareReconstitutionBoundaryEffect(declaration.Id)], [declaration]));
        var boundaries = Get<IReconstitutionBoundaryStore>();
        Assert.Equal(declaration, await boundaries.GetCurrentAsync());
        Assert.Equal(declaration, await boundaries.GetDeclarationAsync(declaration.Id));
    }
}
