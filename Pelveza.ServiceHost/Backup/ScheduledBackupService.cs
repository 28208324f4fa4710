using Npgsql;
using Pelveza.DatabaseBackup;
using Pelveza.Deployment;
using Pelveza.Kernel;

namespace Pelveza.ServiceHost.Backup;

/// <summary>
/// Runs the automatic backup when the schedule says it is due: one custom-format dump of the
/// authoritative database into the schedule's destination (else the installation's protected
/// backup folder), taken through the backup authority, read back, then recorded as the last run.
/// A failed run is logged and tried again at the next check; the schedule is not changed by it.
/// </summary>
public sealed class ScheduledBackupService(
    BackupScheduleStore store, IConfiguration configuration, IClock clock, ILogger<ScheduledBackupService> logger)
    : BackgroundService
{
    static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            RunIfDue();
            try { await Task.Delay(CheckEvery, stoppingToken); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>Takes one backup if the schedule is due now; answers the artifact written, or null.</summary>
    public string? RunIfDue()
    {
        var schedule = store.Read();
        var now = clock.UtcNow;
        if (!schedule.IsDue(now.ToLocalTime())) return null;

        var server = Server();
        if (server is null)
        {
            logger.LogError("The scheduled backup is due, but this host names no database to back up.");
            return null;
        }

        var folder = schedule.Destination ?? ProtectedBackupLocus.DefaultRoot;
        var artifact = Path.Combine(folder, $"pelveza-{now:yyyyMMdd-HHmmss}.backup");
        try
        {
            Directory.CreateDirectory(folder);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            logger.LogError("The scheduled backup could not create {Folder}: {Reason}", folder, e.Message);
            return null;
        }

        var check = BackupOperation.Run(server.Host!, server.Port, server.Database!, artifact, store.ReadPassword());
        if (!check.Passed)
        {
            logger.LogError("The scheduled backup failed: {Reason}", check.Detail);
            return null;
        }

        store.Write(schedule with { LastRunUtc = now });
        logger.LogInformation("The scheduled backup wrote {Artifact}.", artifact);
        return artifact;
    }

    /// <summary>The database this host serves: its configured connection, else the recorded deployment.</summary>
    NpgsqlConnectionStringBuilder? Server()
    {
        if (configuration.GetConnectionString("Authoritative") is { Length: > 0 } configured)
            return new NpgsqlConnectionStringBuilder(configured);
        var (descriptor, _) = DeploymentResolver.ReadRecorded();
        return descriptor is null
            ? null
            : new NpgsqlConnectionStringBuilder { Host = descriptor.Host, Port = descriptor.Port, Database = descriptor.Database };
    }
}
