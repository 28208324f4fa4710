using System.ServiceProcess;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Pelveza.Composition;
using Pelveza.Deployment;
using Pelveza.InstallationContinuation;
using Pelveza.InstallationModel;
using Pelveza.MachineTrustGeneration;
using Pelveza.Orchestration;
using Pelveza.Persistence.Postgres;
using Pelveza.ProvenanceStore;
using Pelveza.RecoveryKeyGeneration;

namespace Pelveza.Establishment;

/// <summary>
/// The capabilities this boundary holds, each joined to the operation the installation already
/// has for its act. The store's preparation (Pelveza.PostgresBootstrap's provisioning, a program's own internal steps),
/// the binding's establishment (the binding actor's, at the host's request) and the completion of
/// a transition in flight have no operation the boundary can call, and stay unset.
/// </summary>
public static class EstablishmentCapabilityJoins
{
    /// <summary>The account the establishment service runs as; it writes and seals what it appends.</summary>
    public const string EstablishmentPrincipal = @"NT SERVICE\PelvezaEstablishment";

    /// <param name="selectorCarrierPath">The carrier whose <c>MachineTrust:Certificate</c> section names the material.</param>
    /// <param name="descriptorPath">The deployment descriptor the recovery key is recorded in; null reads Deployment's fixed locus.</param>
    /// <param name="binding">Where the continuation reads the committed establishment it continues.</param>
    public static EstablishmentCapabilities For(string selectorCarrierPath, string? descriptorPath, BindingEstablishmentDetailView binding) => new()
    {
        RecoveryEnrolment = new RecoveryKeyConvergence(descriptorPath),
        MachineTrustMaterial = new MachineTrustMaterialConvergence(selectorCarrierPath),
        MachineTrustAdmission = new MachineTrustSelfAdmission(selectorCarrierPath),
        ServingStart = new HostServiceStart(),
        Continuation = new AdoptionContinuation(binding),
    };
}

/// <summary>
/// RecoveryKeyGeneration: creates or converges the non-exportable recovery key and its custody; then Orchestration records the
/// key's public half for the Recovery System Principal under the bootstrap System Principal, over
/// the deployment connected as <c>pelveza_system_key_enrolment</c> while Pelveza.PostgresBootstrap's switch gives it the
/// system-key authority, relinquished again whatever happened.
/// </summary>
public sealed class RecoveryKeyConvergence : IRecoveryEnrolmentCapability
{
    public const string EnrolmentRole = "pelveza_system_key_enrolment";
    public const string ActivationRole = "pelveza_system_key_activation";

    private readonly string? _descriptorPath;

    /// <param name="descriptorPath">The deployment descriptor; null reads Deployment's fixed locus.</param>
    public RecoveryKeyConvergence(string? descriptorPath = null) => _descriptorPath = descriptorPath;

    public async Task<CapabilityResult> EnrolAsync(CancellationToken ct = default)
    {
        var result = new RecoveryKeyGenerationOperation(new WindowsRecoveryKeyStore()).Converge();
        return result.ExitCode == 0
            ? await RecordAsync(WindowsRecoveryKey.ExportPublicSubjectPublicKeyInfo(), ct)
            : CapabilityResult.Failed($"{result.Outcome}: {result.Detail}");
    }

    /// <summary>Records <paramref name="subjectPublicKeyInfo"/> as the Recovery System Principal's verification key.</summary>
    public async Task<CapabilityResult> RecordAsync(byte[] subjectPublicKeyInfo, CancellationToken ct = default)
    {
        var resolution = DeploymentResolver.ResolveVerified(EnrolmentRole, _descriptorPath);
        if (resolution.Deployment is null) return CapabilityResult.Failed(resolution.Refusal!);
        var connectionString = ClusterIdentity.ConnectionStringFor(resolution.Deployment.Descriptor, EnrolmentRole);

        return await AuthorityActivation.RunAsync(connectionString, ActivationRole, "system_key_enrolment",
            () => RecordActivatedAsync(connectionString, subjectPublicKeyInfo, ct),
            reason => CapabilityResult.Failed($"The system-key authority could not be activated, so nothing was recorded: {reason}"));
    }

    /// <summary>The recording proper, while <see cref="EnrolmentRole"/> holds the system-key authority.</summary>
    private static async Task<CapabilityResult> RecordActivatedAsync(string connectionString, byte[] subjectPublicKeyInfo, CancellationToken ct)
    {
        try
        {
            var options = new DbContextOptionsBuilder<PelvezaDbContext>();
            PostgresAuthoritativeStore.ConfigureOptions(options, connectionString);
            var contexts = new PelvezaContextFactory(options.Options, PersistenceComposition.Modules());
            await using var db = contexts.CreateDbContext();
            var actor = await SystemPrincipals.BootstrapActorAsync(db, ct);
            var recovery = await SystemPrincipals.RecoveryPrincipalAsync(db, ct);
            if (actor is null || recovery is null)
                return CapabilityResult.Failed("The store records no bootstrap System Principal or no Recovery System Principal.");

            var outcome = await new SystemKeyBootstrap(
                    new PostgresPrincipalDirectory(db), new PostgresSystemKeyStore(db), new PostgresAuthoritativeStore(db, contexts))
                .EstablishAsync(actor.Value, recovery.Value, subjectPublicKeyInfo, DateTimeOffset.UtcNow, ct);
            return outcome.Kind == SystemKeyOutcomeKind.Established
                ? CapabilityResult.Ran($"The recovery key's public half is recorded for the Recovery System Principal {recovery}.")
                : CapabilityResult.Failed($"{outcome.Kind}: {outcome.Detail}");
        }
        catch (Exception e) when (e is NpgsqlException or InvalidOperationException)
        {
            return CapabilityResult.Failed($"The recovery key could not be recorded ({e.GetType().Name}: {e.Message}).");
        }
    }
}

/// <summary>MachineTrustGeneration: generates or converges the machine's own serving certificate and stages its selector.</summary>
public sealed class MachineTrustMaterialConvergence : IMachineTrustMaterialCapability
{
    private readonly string _selectorCarrierPath;

    public MachineTrustMaterialConvergence(string selectorCarrierPath) => _selectorCarrierPath = selectorCarrierPath;

    public Task<CapabilityResult> GenerateAsync(CancellationToken ct = default)
    {
        var result = new MachineTrustGenerationOperation(
            new WindowsMachineCertStore(), new FileSelectorCarrier(_selectorCarrierPath), () => DateTimeOffset.UtcNow).Converge();
        return Task.FromResult(result.ExitCode == 0
            ? CapabilityResult.Ran(result.Detail)
            : CapabilityResult.Failed($"{result.Outcome}: {result.Detail}"));
    }
}

/// <summary>InstallationContinuation: admits the generated material the selector names, in the machine-trust admission locus.</summary>
public sealed class MachineTrustSelfAdmission : IMachineTrustAdmissionCapability
{
    private readonly string _selectorCarrierPath;

    public MachineTrustSelfAdmission(string selectorCarrierPath) => _selectorCarrierPath = selectorCarrierPath;

    public Task<CapabilityResult> AdmitAsync(CancellationToken ct = default)
    {
        var observed = MachineTrustSelfAdmissionOperation.Observe(
            System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine,
            MachineTrustGenerationPolicy.StoreName, _selectorCarrierPath);
        var result = MachineTrustSelfAdmissionOperation.Admit(
            observed,
            MachineTrustAdmissionLocus.OpenForAppend(
                MachineTrustAdmissionLocus.DefaultLocus, new[] { EstablishmentCapabilityJoins.EstablishmentPrincipal }),
            Guid.NewGuid().ToString("N"),
            LineageAssociation.None());
        return Task.FromResult(result.Outcome == SelfAdmissionOutcome.Admitted
            ? CapabilityResult.Ran(result.Detail)
            : CapabilityResult.Failed($"{result.Outcome}: {result.Detail}"));
    }
}

/// <summary>Starts the Pelveza host's service, which proves serving itself over its servicing pipe.</summary>
public sealed class HostServiceStart : IServingStartCapability
{
    public const string ServiceName = "Pelveza";

    public Task<CapabilityResult> RequestStartAsync(CancellationToken ct = default)
    {
        try
        {
            using var controller = new ServiceController(ServiceName);
            controller.Start();
            return Task.FromResult(CapabilityResult.Ran($"The {ServiceName} service was asked to start."));
        }
        catch (PlatformNotSupportedException e)
        {
            return Task.FromResult(CapabilityResult.NotInstalled($"Service control needs Windows ({e.Message})."));
        }
        catch (InvalidOperationException e)
        {
            return Task.FromResult(CapabilityResult.Failed($"The {ServiceName} service could not be started: {e.Message}"));
        }
    }
}

/// <summary>InstallationContinuation: the R8 continuation of the committed establishment the binding view reads.</summary>
public sealed class AdoptionContinuation : IContinuationCapability
{
    private readonly BindingEstablishmentDetailView _binding;

    public AdoptionContinuation(BindingEstablishmentDetailView binding) => _binding = binding;

    public async Task<CapabilityResult> ContinueAsync(CancellationToken ct = default)
    {
        var committed = _binding.Observe();
        if (committed.Proof is null) return CapabilityResult.Failed(committed.Detail);
        var outcome = await new R8ContinuationOperation(
                _binding,
                Object8Store.OpenForAppend(Object8Store.DefaultLocus, new[] { EstablishmentCapabilityJoins.EstablishmentPrincipal }))
            .ContinueAsync(committed.Proof.TransactionId, ct);
        return outcome.Kind is ContinuationOutcomeKind.Complete or ContinuationOutcomeKind.Resumable
            ? CapabilityResult.Ran(outcome.Detail)
            : CapabilityResult.Failed($"{outcome.Kind}: {outcome.Detail}");
    }
}
