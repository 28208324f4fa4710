using System.Diagnostics;
using System.ServiceProcess;

namespace Pelveza.ServiceHost;

// The constitution's rule: an operating environment that cannot hold the gate refuses to run.
// A service that came up degraded would be worse than one that refused to come up, because the
// act that failed in production would already have been permitted.
//
// What survives the death of the process is the record this writes to the Application event log.
public static partial class StartupDiagnostic
{
    const string Source = "Pelveza";

    /// <summary>
    /// The check's exception is recorded and then rethrown with its original stack, so the caller's
    /// startup still fails.
    /// </summary>
    public static async Task GateAsync(string gate, Func<Task> check)
    {
        try
        {
            await check();
        }
        catch (Exception ex)
        {
            Record(gate, ex);
            throw;
        }
    }

    public static void Gate(string gate, Action check)
    {
        try
        {
            check();
        }
        catch (Exception ex)
        {
            Record(gate, ex);
            throw;
        }
    }

    /// <summary>
    /// Writes nothing unless the event source is already registered. Only InvalidOperationException
    /// text is copied into the entry; any other exception's text is withheld.
    /// </summary>
    static void Record(string gate, Exception ex)
    {
        var message =
            $"Pelveza did not start. The {gate} check refused." + Environment.NewLine +
            Environment.NewLine +
            Reason(ex) + Environment.NewLine +
            Environment.NewLine +
            "The service is stopped and stays stopped until the cause is fixed. Nothing about " +
            "the institution's data has changed.";
        try
        {
            // SourceExists may itself need standing over the log; a log this service could not
            // write to is one the refusal already explained.
            if (!EventLog.SourceExists(Source)) return;
            EventLog.WriteEntry(Source, message, EventLogEntryType.Error);
        }
        catch { /* the refusal stands on its own; the log is a record, not a precondition */ }
    }

    // What the operator reads is the refusal itself, not the system error that wraps it.
    static string Reason(Exception ex) =>
        ex is InvalidOperationException
            ? ex.Message
            : "The cause was reported by the system rather than by Pelveza, and its text is not " +
              "repeated here because it can name the database, host and role this deployment " +
              "uses. Start Pelveza from a console to read it in full: see the deployment " +
              "runbook, section 7.";
}
