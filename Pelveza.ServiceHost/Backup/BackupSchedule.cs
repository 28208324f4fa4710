namespace Pelveza.ServiceHost.Backup;

/// <summary>
/// When the automatic backup runs and where it writes: a machine setting, never an institutional
/// record. A null <see cref="Destination"/> is the installation's own protected backup folder.
/// </summary>
public sealed record BackupSchedule(
    BackupCadence Cadence, int HourLocal, DayOfWeek DayOfWeek, DateTimeOffset? LastRunUtc, string? Destination)
{
    /// <summary>What an installation that never set a schedule has: no automatic backup.</summary>
    public static BackupSchedule Default => new(BackupCadence.Off, 2, DayOfWeek.Sunday, null, null);

    public string Describe() => Cadence switch
    {
        BackupCadence.Daily => $"Backs up every day at {HourLocal:00}:00.",
        BackupCadence.Weekly => $"Backs up every {DayOfWeek} at {HourLocal:00}:00.",
        _ => "Automatic backup is off.",
    };

    /// <summary>
    /// The latest scheduled time at or before <paramref name="now"/> (local time), or null when the
    /// cadence is off.
    /// </summary>
    public DateTimeOffset? LatestSlot(DateTimeOffset now)
    {
        if (Cadence == BackupCadence.Off) return null;
        var slot = new DateTimeOffset(now.Date.AddHours(HourLocal), now.Offset);
        if (slot > now) slot = slot.AddDays(-1);
        if (Cadence == BackupCadence.Weekly)
            slot = slot.AddDays(-(((int)slot.DayOfWeek - (int)DayOfWeek + 7) % 7));
        return slot;
    }

    /// <summary>Due when a scheduled time has passed since the last run (or there was none).</summary>
    public bool IsDue(DateTimeOffset now) =>
        LatestSlot(now) is { } slot && (LastRunUtc is null || LastRunUtc < slot);

    /// <summary>
    /// Whether a backup written to <paramref name="destination"/> outlives this computer: only a
    /// network share or drive does. The installation's own folder (null) and local disks do not.
    /// </summary>
    public static bool SurvivesLossOfThisComputer(string? destination)
    {
        if (string.IsNullOrWhiteSpace(destination)) return false;
        if (destination.StartsWith(@"\\", StringComparison.Ordinal)) return true;
        try
        {
            return OperatingSystem.IsWindows()
                && Path.GetPathRoot(destination) is { Length: > 0 } root
                && new DriveInfo(root).DriveType == DriveType.Network;
        }
        catch (Exception e) when (e is ArgumentException or IOException)
        {
            return false;
        }
    }
}
