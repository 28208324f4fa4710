/*
 * Reads two installation records without changing them: a JSON transition checkpoint from a file
 * path, and a staged ceremony value from the registry. Each reader turns expected failures into a
 * return value rather than an exception. The checkpoint reader collapses every failure to null.
 * The registry reader instead reports distinct outcomes with evidence tags for a missing key, a
 * missing value, a wrong value kind, a refused or failed read, and a committed value. The two
 * readers share no state and can be called in any order.
 */
using System.Linq;

namespace Pelveza.InstallationProbes;

/// <summary>Object Four seam law 1: bounded, read-only art on the
/// checkpoint file — read it or return nothing; never normalize, delete,
/// rewrite, or infer laterness from absence. A corrupt predecessor file
/// is never deleted down to "normal".</summary>
public static class CheckpointProbe
{
    /// <summary>
    /// Case-insensitive matching lets a JSON key such as "transactionId" bind to the TransactionId
    /// record parameter.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Returns null for an absent file, and also for a file that
    /// cannot be read, cannot be parsed, or lacks a transaction id,
    /// predecessor, target or status. Unknown affected object names are
    /// skipped.</summary>
    public static Pelveza.InstallationModel.TransitionCheckpoint? Read(string path)
    {
        string text;
        try
        {
            // A file removed between this check and the read raises an IOException-derived error,
            // which the catch below also turns into null.
            if (!System.IO.File.Exists(path))
            {
                return null;
            }
            text = System.IO.File.ReadAllText(path);
        }
        catch (System.Exception caught) when (
            caught is System.UnauthorizedAccessException or System.IO.IOException)
        {
            return null;
        }

        MarkedCheckpoint? marked;
        try
        {
            // A document that is only the JSON literal null deserializes to a null record, which
            // the null-conditional check below rejects; properties missing from the JSON leave the
            // matching constructor parameters null.
            marked = System.Text.Json.JsonSerializer.Deserialize<MarkedCheckpoint>(text, JsonOptions);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }

        if (marked?.TransactionId is null || marked.Predecessor is null ||
            marked.Target is null || marked.Status is null)
        {
            return null;
        }

        // Names are matched case-sensitively, since no ignoreCase flag is passed. An array holding
        // one valid member name and one unknown name yields a one-item list, and a missing array
        // yields an empty list.
        var affected = (marked.AffectedObjects ?? System.Array.Empty<string>())
            .Select(name => System.Enum.TryParse<Pelveza.InstallationModel.InstallationObjectId>(name, out var id)
                ? (Pelveza.InstallationModel.InstallationObjectId?)id
                : null)
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .ToList();

        return new Pelveza.InstallationModel.TransitionCheckpoint(
            marked.TransactionId,
            marked.Predecessor,
            marked.Target,
            affected);
    }

    private sealed record MarkedCheckpoint(
        string TransactionId,
        string Predecessor,
        string Target,
        string[] AffectedObjects,
        string Status);
}

/// <summary>The identity-2 proof's attribution observation. MEMBER:
/// object-2-ceremony-record — read-form, value-absence transcription.</summary>
public static class Object2CeremonyProbe
{
    /// <summary>A value and an absence are DISTINCT outcomes, never one
    /// coalesced answer; an unreachable surface is a distinct outcome too,
    /// with the exception type preserved in evidence.</summary>
    public static Pelveza.InstallationModel.RawCeremonyRecordRead Read(
        Microsoft.Win32.RegistryHive hive,
        string subKeyPath,
        string stageValueName,
        Pelveza.InstallationModel.ObserverIdentity reader,
        string? attributionValueName = null)
    {
        // These argument checks throw before any registry access, so bad arguments surface as
        // exceptions rather than as an observation outcome.
        System.ArgumentException.ThrowIfNullOrWhiteSpace(subKeyPath);
        System.ArgumentException.ThrowIfNullOrWhiteSpace(stageValueName);
        System.ArgumentNullException.ThrowIfNull(reader);

        try
        {
            // The 64-bit registry view is requested explicitly, so a 32-bit process reads the same
            // keys as a 64-bit one instead of a redirected view.
            using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(
                hive, Microsoft.Win32.RegistryView.Registry64);
            using var subKey = baseKey.OpenSubKey(subKeyPath, writable: false);
            if (subKey is null)
            {
                return new Pelveza.InstallationModel.RawCeremonyRecordRead(
                    Pelveza.InstallationModel.ObservationOutcome.Absent,
                    null,
                    null,
                    reader,
                    new[] { "key-absent" });
            }

            // Key absence and value absence both yield Absent and are told apart only by their
            // evidence tag.
            var raw = subKey.GetValue(stageValueName);
            if (raw is null)
            {
                return new Pelveza.InstallationModel.RawCeremonyRecordRead(
                    Pelveza.InstallationModel.ObservationOutcome.Absent,
                    null,
                    null,
                    reader,
                    new[] { "value-absent" });
            }
            // A value of any kind other than String is Malformed, with the kind recorded; a DWORD
            // value gives the evidence "value-kind:DWord". An ExpandString value is also rejected
            // here, even though GetValue returns it as text.
            if (subKey.GetValueKind(stageValueName) != Microsoft.Win32.RegistryValueKind.String ||
                raw is not string stage)
            {
                return new Pelveza.InstallationModel.RawCeremonyRecordRead(
                    Pelveza.InstallationModel.ObservationOutcome.Malformed,
                    null,
                    null,
                    reader,
                    new[] { "value-kind:" + subKey.GetValueKind(stageValueName) });
            }

            string? attribution = null;
            if (attributionValueName is not null)
            {
                // The attribution is optional and never changes the outcome: a missing or
                // non-string value just leaves it null.
                attribution = subKey.GetValue(attributionValueName) as string;
            }

            return new Pelveza.InstallationModel.RawCeremonyRecordRead(
                Pelveza.InstallationModel.ObservationOutcome.Committed,
                stage,
                attribution,
                reader,
                new[] { "value-read" });
        }
        catch (System.Exception caught) when (
            caught is System.Security.SecurityException or System.UnauthorizedAccessException)
        {
            return new Pelveza.InstallationModel.RawCeremonyRecordRead(
                Pelveza.InstallationModel.ObservationOutcome.Refused,
                null,
                null,
                reader,
                new[] { "read-refused:" + caught.GetType().Name });
        }
        catch (System.IO.IOException caught)
        {
            // I/O failures share the Refused outcome with permission failures and differ only by
            // the read-failed evidence prefix and the exception type name.
            return new Pelveza.InstallationModel.RawCeremonyRecordRead(
                Pelveza.InstallationModel.ObservationOutcome.Refused,
                null,
                null,
                reader,
                new[] { "read-failed:" + caught.GetType().Name });
        }
    }
}
