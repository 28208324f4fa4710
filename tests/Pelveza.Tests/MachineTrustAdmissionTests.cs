/*
 * Checks that the machine-trust admission check requires a recorded self-admission of exactly the
 * certificate the configuration selects, and rejects it again once that admission is superseded.
 * It puts a self-signed certificate under the server posture's subject into the current user's My
 * store, writes the selector carrier as a JSON configuration file, and hands-builds the locus
 * namespaces. The finally block removes the certificate, the locus directory and the carrier even
 * when an assertion fails.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Pelveza.InstallationContinuation;
using Pelveza.InstallationModel;
using Pelveza.MachineTrustGate;
using Pelveza.MachineTrustGeneration;
using Pelveza.ProvenanceStore;
using Xunit;

namespace Pelveza.Tests;

public sealed class MachineTrustAdmissionTests
{
    [Fact]
    public void Admission_is_required_of_the_selected_material_as_the_ceremony_records_it()
    {
        // InstallationContinuation admits Pelveza-created material: self-signed under a governed subject. The Server
        // posture's (CN=<host name>), so a ceremony's CN=localhost in this store is not met.
        var subject = MachineTrustGenerationPolicy.IdentityFor(ServingPosture.Server).SubjectDistinguishedName;
        var root = Path.Combine(Path.GetTempPath(), "mt-locus-" + Guid.NewGuid().ToString("N"));
        var carrier = root + "-appsettings.Local.json";
        Directory.CreateDirectory(Path.Combine(root, "attempts"));
        Directory.CreateDirectory(Path.Combine(root, "committed"));
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        using var certificate = MachineTrustTests.Issue(subject);
        store.Add(certificate);
        try
        {
            // The selector as MachineTrustGeneration's carrier writes it, read as the host reads appsettings.Local.json.
            new FileSelectorCarrier(carrier).Write(subject, "My", nameof(StoreLocation.CurrentUser));
            var configuration = new ConfigurationBuilder().AddJsonFile(carrier).Build();
            // Required in Development too.
            var environment = new MachineTrustTests.TestEnvironment { EnvironmentName = Environments.Development };
            // Each call checks against the configuration, environment and locus as they stand at
            // that moment.
            void Require() => MachineTrustAdmission.RequireAdmitted(configuration, environment, root);

            // Before any admission is appended, the check throws with a message starting with
            // NotAdmitted.
            Assert.StartsWith(MachineTrustAdmission.NotAdmitted, Assert.Throws<InvalidOperationException>(Require).Message);

            var locus = MachineTrustAdmissionLocus.OpenForAppend(root, Array.Empty<string>());
            // The store and carrier are observed first, and that observation is admitted into the
            // locus.
            var admission = MachineTrustSelfAdmissionOperation.Admit(
                MachineTrustSelfAdmissionOperation.Observe(StoreLocation.CurrentUser, "My", carrier),
                locus, "unused", LineageAssociation.None());
            Assert.Equal(SelfAdmissionOutcome.Admitted, admission.Outcome);
            Require();

            // A supersession of the admitted entry under a transition makes the same check throw
            // again.
            locus.AppendSupersession(admission.EntryIdentity!, "transition-1", "mts-1");
            Assert.Throws<InvalidOperationException>(Require);
        }
        finally
        {
            store.Remove(certificate);
            Directory.Delete(root, recursive: true);
            File.Delete(carrier);
        }
    }
}
