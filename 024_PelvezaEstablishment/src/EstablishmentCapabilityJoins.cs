using System.ServiceProcess;
using Pelveza.InstallationContinuation;
using Pelveza.InstallationModel;
using Pelveza.MachineTrustGeneration;
using Pelveza.ProvenanceStore;
using Pelveza.RecoveryKeyGeneration;

namespace Pelveza.Establishment;

/// <summary>
/// The capabilities this boundary holds, each joined to the operation the installation already
/// has for its act. The store's preparation (041's provisioning, a program's own internal steps),
/// the binding's establishment (the binding actor's, at the host's request) and the completion of
/// a transition in flight have no operation the boundary can call, and stay unset.
/// </summary>
public static class EstablishmentCapabilityJoins
{
    /// <summary>The account the establishment service runs as; it writes and seals what it appends.</summary>
    public const string EstablishmentPrincipal = @"NT SERVICE\PelvezaEstablishment";

    /// <param name="selectorCarrierPath">The carrier whose <c>MachineTrust:Certificate</c> section names the material.</param>
    /// <param name="binding">Where the continuation reads the committed establishment it continues.</param>
    public static EstablishmentCapabilities For(string selectorCarrierPath, BindingEstablishmentDetailView binding) => new()
    {
        RecoveryEnrolment = new RecoveryKeyConvergence(),
        MachineTrustMaterial = new MachineTrustMaterialConvergence(selectorCarrierPath),
        MachineTrustAdmission = new MachineTrustSelfAdmission(selectorCarrierPath),
        ServingStart = new HostServiceStart(),
        Continuation = new AdoptionContinuation(binding),
    };
}

/// <summary>045: creates or converges the non-exportable recovery key and its custody.</summary>
public sealed class RecoveryKeyConvergence : IRecoveryEnrolmentCapability
{
    public Task<CapabilityResult> EnrolAsync(CancellationToken ct = default)
    {
        var result = new RecoveryKeyGenerationOperation(new WindowsRecoveryKeyStore()).Converge();
        return Task.FromResult(result.ExitCode == 0
            ? CapabilityResult.Ran(result.Detail)
            : CapabilityResult.Failed($"{result.Outcome}: {result.Detail}"));
    }
}

/// <summary>033: generates or converges the machine's own serving certificate and stages its selector.</summary>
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

/// <summary>029: admits the generated material the selector names, in the machine-trust admission locus.</summary>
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

/// <summary>029: the R8 continuation of the committed establishment the binding view reads.</summary>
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
