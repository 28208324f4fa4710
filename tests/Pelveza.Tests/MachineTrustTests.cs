/*
 * Tests two pieces of the machine-trust serving path. The first is a servicing named pipe that
 * reports the host's serving state, read from a ServingStateHolder the test changes directly. The
 * second resolves the serving certificate from a configured subject selector against the current
 * user's personal store. The pipe test moves the holder through starting, serving and refused
 * while a client reads after each step, then cancels the surface and expects no report. The
 * certificate test issues real self-signed certificates into that store and afterwards removes
 * every certificate with the test subject.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Pelveza.MachineTrustGate;
using Pelveza.ServiceHost;
using Xunit;

namespace Pelveza.Tests;

public class MachineTrustTests
{
    [Fact]
    public async Task The_servicing_pipe_answers_starting_then_ready_then_refused_with_its_reason()
    {
        // A random suffix keeps repeated or parallel runs from meeting on one pipe name.
        var pipe = "pelveza-servicing-test-" + Guid.NewGuid().ToString("N")[..8];
        await using var app = WebApplication.CreateBuilder().Build();
        var holder = new ServingStateHolder();
        using var stop = new CancellationTokenSource();
        // The surface serves the holder's state on the named pipe until the token is cancelled; it
        // runs on a pool task so the test can read from it meanwhile.
        var serving = Task.Run(() => new ServicingControlSurface(new ServicingControlApi(app, holder), pipe).RunAsync(stop.Token));
        var client = new ServingStatePipeClient(pipe);
        // Five seconds bounds each read, so a host that never answers fails the test instead of
        // hanging it.
        var wait = TimeSpan.FromSeconds(5);

        Assert.Equal(new ServingStateReport(HostServingState.Starting), await client.ReadAsync(wait));
        holder.MarkServing();
        Assert.Equal(new ServingStateReport(HostServingState.Ready), await client.ReadAsync(wait));
        holder.MarkRefused("MACHINE_TRUST_NOT_ADMITTED");
        Assert.Equal(new ServingStateReport(HostServingState.Refused, "MACHINE_TRUST_NOT_ADMITTED"), await client.ReadAsync(wait));
        // A refusal stands: the host's start callback does not turn it into serving.
        holder.MarkServing();
        // Only State is compared here, because the point is that a later MarkServing leaves the
        // refusal in place.
        Assert.Equal(HostServingState.Refused, (await client.ReadAsync(wait))!.State);

        stop.Cancel();
        // Awaiting the surface's task makes sure the pipe is closed before the null read below.
        await serving;
        // No host answering is no report (Establishment.MachineObservation reads it as not observed), within the timeout.
        Assert.Null(await client.ReadAsync(TimeSpan.FromMilliseconds(300)));
    }

    [Fact]
    public void The_serving_certificate_is_the_one_the_selector_names_and_an_ambiguous_selector_names_none()
    {
        // A unique subject makes the selector, and the cleanup search, match only certificates
        // this test issued.
        var subject = "CN=pelveza-test-" + Guid.NewGuid().ToString("N")[..8];
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        using var first = Issue(subject);
        store.Add(first);
        try
        {
            var configuration = Selector(subject);
            using var resolved = MachineTrustServingGate.ResolveServingCertificate(configuration, new TestEnvironment());
            Assert.Equal(first.Thumbprint, resolved?.Thumbprint);

            using var second = Issue(subject);
            store.Add(second);
            // Two certificates with the same subject make the selector ambiguous, so resolution
            // yields null instead of picking one; the next line shows a null subject also yields
            // none.
            Assert.Null(MachineTrustServingGate.ResolveServingCertificate(configuration, new TestEnvironment()));
            Assert.Null(MachineTrustServingGate.ResolveServingCertificate(Selector(null), new TestEnvironment()));
        }
        finally
        {
            // Runs even when an assertion fails and removes every certificate with the subject,
            // the second one included.
            foreach (var c in store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, subject, false))
                store.Remove(c);
        }
    }

    /// <summary>
    /// Issues a self-signed P-256 certificate valid from one minute ago to one day ahead, so it is
    /// already in force when the gate reads it.
    /// </summary>
    internal static X509Certificate2 Issue(string subject)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var issued = new CertificateRequest(subject, key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Exported and re-imported so the key persists with the certificate in the store.
        return X509CertificateLoader.LoadPkcs12(issued.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
    }

    /// <summary>
    /// Builds the in-memory selector under MachineTrust:Certificate with subject, store name and
    /// location. A null subject is stored as a null value, not omitted.
    /// </summary>
    internal static IConfiguration Selector(string? subject) => new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["MachineTrust:Certificate:Subject"] = subject,
            ["MachineTrust:Certificate:Store"] = "My",
            ["MachineTrust:Certificate:Location"] = "CurrentUser",
        })
        .Build();

    /// <summary>
    /// A production-named host environment with no content files, passed wherever the gate takes an
    /// IHostEnvironment.
    /// </summary>
    internal sealed class TestEnvironment : IHostEnvironment
    {
        public string EnvironmentName { get; set; } = Environments.Production;
        public string ApplicationName { get; set; } = "Pelveza.Tests";
        public string ContentRootPath { get; set; } = AppContext.BaseDirectory;
        public Microsoft.Extensions.FileProviders.IFileProvider ContentRootFileProvider { get; set; } =
            new Microsoft.Extensions.FileProviders.NullFileProvider();
    }
}
