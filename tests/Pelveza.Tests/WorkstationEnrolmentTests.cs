/*
 * Runs the enrolment program in-process and checks its exit codes and written configuration inside
 * a temporary directory that is always deleted afterwards.
 */
using System.Reflection;
using System.Text.Json;
using Xunit;

namespace Pelveza.Tests;

public class WorkstationEnrolmentTests
{
    /// <summary>
    /// Passes the whole argument array as the entry point's single parameter and unboxes its return
    /// value as the exit code.
    /// </summary>
    private static int Enrol(params string[] args) =>
        (int)Assembly.Load("Pelveza.WorkstationEnrolment").EntryPoint!.Invoke(null, [args])!;

    [Fact]
    public void A_bare_server_name_is_written_as_https_on_5178_and_an_ip_address_is_refused()
    {
        var directory = Directory.CreateTempSubdirectory("workstation-");
        try
        {
            // The client folder does not exist yet, so success also means the program created it.
            var configuration = Path.Combine(directory.FullName, "client", "workstation.json");
            Assert.Equal(0, Enrol("--server", "PELVEZA-SERVER", "--configuration", configuration));
            using (var written = JsonDocument.Parse(File.ReadAllText(configuration)))
            {
                Assert.Equal("https://pelveza-server:5178/", written.RootElement.GetProperty("Server").GetString());
            }

            var refused = Path.Combine(directory.FullName, "refused.json");
            Assert.Equal(2, Enrol("--server", "10.1.2.3", "--configuration", refused));
            Assert.False(File.Exists(refused));
            // Leaving out --configuration is expected to fail with exit code 3.
            Assert.Equal(3, Enrol("--server", "PELVEZA-SERVER"));
        }
        finally
        {
            directory.Delete(recursive: true);
        }
    }
}
