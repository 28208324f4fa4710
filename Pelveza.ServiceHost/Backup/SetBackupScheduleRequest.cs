using System.ComponentModel.DataAnnotations;

namespace Pelveza.ServiceHost.Backup;

/// <summary>
/// A recurring-backup schedule for a managed dataset. It names a <see cref="Cadence"/> (Off / Daily / Weekly),
/// the local <see cref="HourLocal"/> at which the run fires, the <see cref="DayOfWeek"/> for a Weekly cadence,
/// the archive <see cref="Password"/> for the scheduled run, and an optional <see cref="Destination"/>.
/// </summary>
public sealed record SetBackupScheduleRequest(
    [Required] string Cadence, int? HourLocal, string? DayOfWeek, [Required] string Password, string? Destination = null);
