using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace Pelveza.DatabaseMigrator;

/// <summary>
/// The boot-time migration as a background step of the host: it runs the unattended migration
/// once, writes the result, sets the process exit code from it and then stops the host.
/// </summary>
public sealed class UnattendedMigrationService : BackgroundService
{
    private readonly UnattendedMigrationRunner _runner;
    private readonly IHostApplicationLifetime _lifetime;

    public UnattendedMigrationService(
        UnattendedMigrationRunner runner,
        IHostApplicationLifetime lifetime)
    {
        _runner = runner;
        _lifetime = lifetime;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Give the host its start; then migrate.
        await Task.Yield();
        // Run never throws for migration failures, so the exit code is always set from its result.
        var result = _runner.Run();
        // The result is written before the exit code is set and the host is stopped.
        Console.WriteLine(result.Message);
        // Set before stopping so the code is in place when the host shuts down and the process
        // exits.
        Environment.ExitCode = result.ExitCode;
        _lifetime.StopApplication();
    }
}
