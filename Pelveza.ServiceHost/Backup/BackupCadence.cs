/*
 * Lists the three recurring-backup cadences a schedule can name: Off, Daily, Weekly.
 */
namespace Pelveza.ServiceHost.Backup;

public enum BackupCadence { Off, Daily, Weekly }
