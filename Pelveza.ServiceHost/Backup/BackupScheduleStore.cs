using System.Security.Cryptography;
using System.Text.Json;
using Pelveza.Deployment;

namespace Pelveza.ServiceHost.Backup;

/// <summary>
/// The backup schedule, kept as the installation's JSON file (read at every start), and the
/// unattended backup password, kept DPAPI-protected for this machine beside it and never returned.
/// The folder is the deployment root unless the setting Backup:Directory names another.
/// </summary>
public sealed class BackupScheduleStore
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    readonly string _schedulePath;
    readonly string _passwordPath;

    public BackupScheduleStore(IConfiguration configuration)
        : this(configuration["Backup:Directory"] is { Length: > 0 } directory ? directory : DeploymentLocus.Root)
    {
    }

    public BackupScheduleStore(string directory)
    {
        _schedulePath = Path.Combine(directory, "backup-schedule.json");
        _passwordPath = Path.Combine(directory, "backup-password.bin");
    }

    /// <summary>The stored schedule; a missing or unreadable file reads as the default (off).</summary>
    public BackupSchedule Read()
    {
        try
        {
            return JsonSerializer.Deserialize<BackupSchedule>(File.ReadAllText(_schedulePath), Json) ?? BackupSchedule.Default;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return BackupSchedule.Default;
        }
    }

    /// <summary>Writes the schedule whole (through a temporary file); false when it could not be written.</summary>
    public bool Write(BackupSchedule schedule)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_schedulePath)!);
            var writing = _schedulePath + ".writing";
            File.WriteAllText(writing, JsonSerializer.Serialize(schedule, Json));
            File.Move(writing, _schedulePath, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Keeps the password protected with DPAPI for this machine. DPAPI is Windows's: elsewhere no
    /// password is kept (false), so the scheduled run signs in without one.
    /// </summary>
    public bool WritePassword(string password)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_passwordPath)!);
            File.WriteAllBytes(_passwordPath, ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes(password), null, DataProtectionScope.LocalMachine));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return false;
        }
    }

    public bool HasPassword() => File.Exists(_passwordPath);

    /// <summary>The unattended password for the scheduled run, or null when none is kept.</summary>
    public string? ReadPassword()
    {
        if (!OperatingSystem.IsWindows() || !HasPassword()) return null;
        try
        {
            return System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(
                File.ReadAllBytes(_passwordPath), null, DataProtectionScope.LocalMachine));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return null;
        }
    }
}
