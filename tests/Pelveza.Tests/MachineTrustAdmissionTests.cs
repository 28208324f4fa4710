using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Hosting;
using Pelveza.InstallationModel;
using Pelveza.MachineTrustGate;
using Pelveza.ProvenanceStore;
using Xunit;

namespace Pelveza.Tests;

public sealed class MachineTrustAdmissionTests
{
    [Fact]
    public void Admission_is_required_of_the_selected_material_as_the_ceremony_records_it()
    {
        var subject = "CN=pelveza-admission-" + Guid.NewGuid().ToString("N")[..8];
        var root = Path.Combine(Path.GetTempPath(), "mt-locus-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "attempts"));
        Directory.CreateDirectory(Path.Combine(root, "committed"));
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        using var certificate = MachineTrustTests.Issue(subject);
        store.Add(certificate);
        try
        {
            var configuration = MachineTrustTests.Selector(subject);
            // Required in Development too.
            var environment = new MachineTrustTests.TestEnvironment { EnvironmentName = Environments.Development };
            void Require() => MachineTrustAdmission.RequireAdmitted(configuration, environment, root);

            Assert.StartsWith(MachineTrustAdmission.NotAdmitted, Assert.Throws<InvalidOperationException>(Require).Message);

            var locus = MachineTrustAdmissionLocus.OpenForAppend(root, Array.Empty<string>());
            locus.AppendAdmissionIntent(StoreLocation.CurrentUser, "My", certificate.Thumbprint,
                ProvenanceCategory.PelvezaCreated, RecordedDisposition.InstallationOwned,
                LineageAssociation.None(), "admission-1", "mtsa-i-1");
            locus.AppendAdmissionCompletion("admission-1", "mtsa-c-1");
            Require();

            locus.AppendSupersession("admission-1", "transition-1", "mts-1");
            Assert.Throws<InvalidOperationException>(Require);
        }
        finally
        {
            store.Remove(certificate);
            Directory.Delete(root, recursive: true);
        }
    }
}
