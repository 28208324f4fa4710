/*
 * Drives the establishment endpoint against a temporary directory that stands in for the
 * deployment descriptor, the local settings selector and the provenance and checkpoint folders, so
 * each test starts from an empty local state. Endpoint assembles the observer and the coordinator
 * fresh for each call, and the tests move from no recorded deployment, to a migrated store whose
 * recovery key cannot be read on this platform, to recording a recovery key directly. Each proceed
 * request carries the world fingerprint taken by a prior observation, and the coordinator compares
 * it with the current one.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Pelveza.Composition;
using Pelveza.Deployment;
using Pelveza.Establishment;
using Pelveza.Establishment.Contract;
using Pelveza.Establishment.MachineObservation;
using Pelveza.MachineTrustGate;
using Pelveza.Persistence.Postgres;
using Pelveza.ServiceHost;
using Xunit;

namespace Pelveza.Tests;

/// <summary>
/// The establishment endpoint driven through the real coordinator and the observer over all nine
/// views, on this machine; the deployment descriptor and the machine-local loci are test paths.
/// </summary>
[Collection(ProvisionedDatabase.Collection)]
public sealed class EstablishmentTests : IDisposable
{
    /// <summary>
    /// A fresh directory per test instance; Dispose deletes it with everything written under it.
    /// </summary>
    private readonly DirectoryInfo _directory = Directory.CreateTempSubdirectory("establishment-");

    public void Dispose() => _directory.Delete(recursive: true);

    /// <summary>
    /// connectAs names the database role the descriptor-based views connect as; the default is the
    /// observer role.
    /// </summary>
    private EstablishmentEndpoint Endpoint(string connectAs = "pelveza_establishment_observer")
    {
        var descriptor = Path.Combine(_directory.FullName, "deployment.json");
        var selector = Path.Combine(_directory.FullName, "appsettings.Local.json");
        var binding = new BindingEstablishmentDetailView(descriptor, connectAs);
        var observer = new DurableStateObserver(
            new DeploymentStoreView(descriptor, connectAs),
            binding,
            new ProvenanceView(Path.Combine(_directory.FullName, "provenance")),
            new CheckpointTransitionView(Path.Combine(_directory.FullName, "checkpoints")),
            new MachineTrustView(selector),
            new ServingServiceIdentityView(),
            new MachineTrustAdmissionView(selector),
            new ServingObservationView(new ServingStatePipeClient("establishment-" + Guid.NewGuid().ToString("N")),
                TimeSpan.FromMilliseconds(200)),
            new RecoveryKeyEnrolmentView(descriptor, connectAs));
        // The capability joins read the same selector, descriptor and binding view the observer
        // uses.
        return new EstablishmentEndpoint(new EstablishmentCoordinator(
            observer, EstablishmentCapabilityJoins.For(selector, descriptor, binding)));
    }

    [Fact]
    public async Task With_no_deployment_recorded_the_store_is_authorized_and_its_preparation_is_unavailable_or_stale()
    {
        var endpoint = Endpoint();
        var observed = await endpoint.ObserveAsync(new ObserveRequest());
        Assert.Equal(nameof(EstablishmentAct.PrepareInstitutionalStore), observed.ActLabel);
        // The fingerprint is a 64-character string, the same length as the all-zero one used
        // below.
        Assert.Equal(64, observed.WorldFingerprint.Length);

        // A fingerprint of the right length that does not match the current observation is
        // answered Stale before anything is attempted.
        var stale = await endpoint.ProceedAsync(new ProceedRequest(new string('0', 64), EstablishmentIntent.ProceedWithNoAdditionalMaterial));
        Assert.Equal(EstablishmentRequestOutcome.Stale, stale.Outcome);

        // With the matching fingerprint the act is recognized but cannot be carried out here; the
        // reply returns the observation unchanged as its disposition.
        var reply = await endpoint.ProceedAsync(new ProceedRequest(observed.WorldFingerprint, EstablishmentIntent.ProceedWithNoAdditionalMaterial));
        Assert.Equal(EstablishmentRequestOutcome.Unavailable, reply.Outcome);
        Assert.Equal(observed, reply.Disposition);
    }

    [Fact]
    public async Task With_the_store_present_an_unreadable_recovery_key_is_reported_and_proceeding_is_refused()
    {
        var builder = new NpgsqlConnectionStringBuilder(TestDatabase.Server);
        await using var database = await TestDatabase.CreateAsync("establishment");
        var options = new DbContextOptionsBuilder<PelvezaDbContext>();
        PostgresAuthoritativeStore.ConfigureOptions(options, database.ConnectionString);
        await using (var db = new PelvezaDbContext(options.Options, PersistenceComposition.Modules()))
            await db.Database.MigrateAsync();
        // The cluster's system identifier is recorded in the descriptor along with host, port and
        // database name.
        var cluster = await database.ScalarAsync("select system_identifier::text from pg_control_system()");
        DeploymentDescriptor.WriteAtomic(new DeploymentDescriptor(builder.Host!, builder.Port, database.Name, (string)cluster!),
            Path.Combine(_directory.FullName, "deployment.json"));

        // Connecting as the server connection's own user lets the views reach the freshly migrated
        // store.
        var endpoint = Endpoint(connectAs: builder.Username!);
        var observed = await endpoint.ObserveAsync(new ObserveRequest());
        // The store answered and its binding establishment was read; the recovery key is a CNG
        // key, which this platform cannot read, and that is not read as absent.
        Assert.Equal(nameof(EstablishmentAct.ReportRecoveryDisposition), observed.ActLabel);
        Assert.StartsWith("The recovery-enrolment state could not be observed", observed.Detail);

        var reply = await endpoint.ProceedAsync(new ProceedRequest(observed.WorldFingerprint, EstablishmentIntent.ProceedWithNoAdditionalMaterial));
        // Because the recovery state could not be observed, proceeding is refused rather than
        // treated as unavailable.
        Assert.Equal(EstablishmentRequestOutcome.Refused, reply.Outcome);
    }

    [Fact]
    public async Task The_recorded_recovery_key_reads_enrolled_once_and_the_authority_is_relinquished()
    {
        using var database = ProvisionedDatabase.Migrated("establishment");
        var descriptor = Path.Combine(_directory.FullName, "deployment.json");
        DeploymentDescriptor.WriteAtomic(new DeploymentDescriptor(database.Host, database.Port, database.Name,
            database.Scalar<string>("pelveza_app", "select system_identifier::text from pg_control_system()")), descriptor);
        // The CNG key is Windows-only; the recording takes any P-256 public half, here this key's.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The convergence reads the descriptor written above to find the store.
        var recovery = new RecoveryKeyConvergence(descriptor);

        var recorded = await recovery.RecordAsync(key.ExportSubjectPublicKeyInfo());
        Assert.True(recorded.Succeeded, recorded.Detail);
        // Observing with the same public key bytes that were recorded reads Enrolled.
        Assert.Equal(RecoveryEnrolmentState.Enrolled, new RecoveryKeyEnrolmentView(descriptor).Observe(key.ExportSubjectPublicKeyInfo()).State);
        // A second recording is refused, and the authority is relinquished after either.
        Assert.StartsWith("AlreadyEnrolled", (await recovery.RecordAsync(key.ExportSubjectPublicKeyInfo())).Detail);
        // After the refused second recording, the enrolment role no longer holds membership in the
        // key authority role.
        Assert.False(database.Scalar<bool>(RecoveryKeyConvergence.EnrolmentRole, "select pg_has_role('pelveza_system_key_authority', 'MEMBER')"));
        // The custodian signs in with a key recorded this way: SignInTests (ProductionHost records it so).
    }

    [Fact]
    public void The_start_reports_that_the_pipe_access_list_needs_Windows_and_exits_3()
    {
        var start = Assembly.Load("Pelveza.Establishment").EntryPoint!;
        // The entry point receives the arguments as the single element of Invoke's parameter
        // array; a descriptor path that does not exist is passed, and the start returns exit code
        // 3.
        Assert.Equal(3, (int)start.Invoke(null, [new[] { "--descriptor", Path.Combine(_directory.FullName, "none.json") }])!);
    }
}
