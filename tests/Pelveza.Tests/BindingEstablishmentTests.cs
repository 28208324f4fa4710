// Pelveza.BindingEstablishment's start is a Program of its own beside the host's; its types are reached through the alias.
extern alias BindingActor;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Pelveza.Authorization;
using Pelveza.Composition;
using Pelveza.Deployment;
using Pelveza.Establishment;
using Pelveza.InstitutionalConfiguration;
using Pelveza.InstitutionalConfiguration.Persistence.Postgres;
using Pelveza.OperationalHistory;
using Pelveza.Orchestration;
using Pelveza.Persistence;
using Pelveza.Persistence.Postgres;
using Pelveza.PrincipalAdministration;
using Pelveza.PrincipalCore;
using Pelveza.ServiceHost.FirstRun;
using Xunit;
using BindingActor::Pelveza.BindingEstablishment;

namespace Pelveza.Tests;

[Collection(ProvisionedDatabase.Collection)]
public class BindingEstablishmentTests
{
    [Fact]
    public async Task The_actor_refuses_until_the_preconditions_hold_then_binds_once_and_converges()
    {
        // This database has its schema applied and its migration switch already relinquished
        // again.
        using var database = ProvisionedDatabase.Migrated("binding");
        // The store writes the setup rows with the server's own credentials, so the role grants do
        // not limit those writes.
        var superuser = new NpgsqlConnectionStringBuilder(TestDatabase.Server) { Database = database.Name }.ConnectionString;
        // The descriptor ties the operation to this host, port and database, plus the cluster's
        // system identifier, which is read as the binding actor and stored as text.
        var deployment = new DeploymentDescriptor(database.Host, database.Port, database.Name,
            database.Scalar<long>("pelveza_binding_establishment", "select system_identifier from pg_control_system()").ToString());
        var descriptor = Path.Combine(Path.GetTempPath(), database.Name + ".json");
        // The descriptor file is named after the database and deleted in the finally block.
        DeploymentDescriptor.WriteAtomic(deployment, descriptor);

        var services = new ServiceCollection();
        services.AddDbContext<PelvezaDbContext>(o => PostgresAuthoritativeStore.ConfigureOptions(o, superuser));
        services.AddDbContextFactory<PelvezaDbContext>(o => PostgresAuthoritativeStore.ConfigureOptions(o, superuser), ServiceLifetime.Scoped);
        foreach (var module in PersistenceComposition.Modules()) services.AddSingleton(module);
        services.AddScoped<IAuthoritativeStore, PostgresAuthoritativeStore>();
        await using var provider = services.BuildServiceProvider();
        using var scope = provider.CreateScope();
        var sp = scope.ServiceProvider;
        var store = sp.GetRequiredService<IAuthoritativeStore>();
        var db = sp.GetRequiredService<PelvezaDbContext>();
        try
        {
            // The first administrator and their credential, as the first-run acts record them.
            var bootstrap = new PrincipalId(Guid.Parse("33333333-3333-3333-3333-333333333333"));
            var administrator = new Principal(PrincipalId.New(), PrincipalCategory.Human, "Ada Founder", PrincipalRecognition.Active);
            // This records the administrator, their standing authority to assign policy acts and
            // an occurrence attributed to the bootstrap principal, in one accepted outcome.
            await store.AcceptAsync(new DurableOutcome(
                [new EstablishPrincipalEffect(administrator), new AssignStandingAuthorityEffect(administrator.Id.Value, AuthorizationPolicyActs.Assign.Value, null)],
                [Occurrence.Create(FirstRunReadModel.AdministratorEstablishedType, bootstrap, DateTimeOffset.UtcNow, administrator.Id.ToString(), "First administrator")]));
            Assert.Equal(InitialCredentialOutcomeKind.Established, (await new InitialCredentialBootstrap(new PostgresPrincipalDirectory(db),
                new PostgresPassphraseVerifierStore(db), store).EstablishAsync(bootstrap, administrator.Id, "a long enough passphrase", DateTimeOffset.UtcNow)).Kind);

            // The same transaction id is reused through both refusals and the binding that
            // succeeds; the committed proof read at the end must carry it.
            var transaction = Guid.NewGuid();
            // Before any institutional configuration exists, even the administrator is refused.
            Assert.Equal((BindingActorStatus.Refused, "The institution is not configured yet."),
                await BindingEstablishmentOperation.EstablishAsync(deployment, administrator.Id.Value, transaction));
            await store.AcceptAsync(new DurableOutcome([new SetInstitutionalConfigurationEffect("Town Library", 21, 0.10m, 2, 5m, 0, 1)], []));
            // Once configured, the bootstrap principal is still refused, because only the
            // administrator recorded above may bind.
            Assert.Equal((BindingActorStatus.Refused, "Only the first administrator may establish the installation binding."),
                await BindingEstablishmentOperation.EstablishAsync(deployment, bootstrap.Value, transaction));

            Assert.Equal(BindingActorStatus.Established,
                (await BindingEstablishmentOperation.EstablishAsync(deployment, administrator.Id.Value, transaction)).Status);
            // A second call with a fresh transaction reports Converged instead of binding again,
            // and the count of 1 below confirms that a single row was written.
            Assert.Equal(BindingActorStatus.Converged,
                (await BindingEstablishmentOperation.EstablishAsync(deployment, administrator.Id.Value, Guid.NewGuid())).Status);
            Assert.Equal(1L, database.Scalar<long>("pelveza_establishment_observer", "select count(*) from binding_establishment_detail"));
            // After the actor has run, its role is no longer a member of the binding authority, so
            // the switch was relinquished.
            Assert.False(database.Scalar<bool>("pelveza_binding_establishment", "select pg_has_role('pelveza_binding_authority', 'MEMBER')"));

            var options = new DbContextOptionsBuilder<PelvezaDbContext>();
            // Reading as pelveza_app shows that the runtime role's grants are enough to see the
            // binding.
            PostgresAuthoritativeStore.ConfigureOptions(options, database.ConnectionString("pelveza_app"));
            await using var host = new PelvezaDbContext(options.Options, PersistenceComposition.Modules());
            Assert.True((await new FirstRunReadModel(host, new PostgresInstitutionalConfigurationStore(host)).ReadAsync()).Bound);
            // The view is given only the descriptor file; it must report Committed with the first
            // transaction's id.
            var committed = new BindingEstablishmentDetailView(descriptor).Observe();
            Assert.Equal((BindingEstablishmentFinding.Committed, transaction.ToString()), (committed.Finding, committed.Proof!.TransactionId));
        }
        finally
        {
            File.Delete(descriptor);
        }
    }
}
