using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Pelveza.Deployment;

namespace Pelveza.DatabaseMigrator;

/// <summary>
/// The migrator's start. It migrates only the verified deployment: the descriptor's coordinates, confirmed by
/// the cluster that answers there as the migrator role. Then, as <see cref="MigratorModeSelection"/> decides,
/// a person types the migrator password, or the unattended service migrates with no credential at all.
/// Exit 0 migrated (or already current), 1 refused or failed.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        var resolution = DeploymentResolver.ResolveVerified(MigratorConnectionFactory.MigratorRole);
        if (resolution.Deployment is not { } deployment)
        {
            Console.Error.WriteLine(resolution.Refusal);
            return 1;
        }

        MigrationOperation.DeploymentFacts = (deploymentReached: true, clusterIdentityVerified: true);
        var descriptor = deployment.Descriptor;
        var connections = new MigratorConnectionFactory(descriptor.Host, descriptor.Port, descriptor.Database);

        if (MigratorModeSelection.Select(args) == MigratorMode.Interactive)
        {
            var result = new MigrationRunner(new ConsolePasswordReader(), connections).Run();
            Console.WriteLine(result.Message);
            return result.ExitCode;
        }

        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddSingleton(new UnattendedMigrationRunner(connections));
        builder.Services.AddHostedService<UnattendedMigrationService>();
        builder.Build().Run();
        return Environment.ExitCode;
    }
}
