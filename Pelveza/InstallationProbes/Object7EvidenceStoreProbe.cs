using System.Text.Json;
using System.Text.Json.Nodes;
using Pelveza.InstallationModel;

namespace Pelveza.InstallationProbes;

/// <summary>
/// Carrier-field interpreter for the evidence-store slice: the declared
/// storage locus of the evidence store, its presence, and its lease
/// observation.
///
/// The carrier is a JSON configuration file whose field (named by the
/// caller) declares the storage locus. The probe only asks whether the
/// field declares a coordinate, then classifies that locus: whether the
/// directory exists and, if it does, whether its lease file is held.
///
/// The lease is observed by opening the locus's lease file: a clean open
/// means no conflicting holder, a refused open (IOException) is holder
/// evidence, and an access refusal is reported as an unobservable hold.
/// The probe never creates, writes or retains the lease file.
/// </summary>
public static class Object7EvidenceStoreProbe
{
    /// <summary>The evidence store's lease-store file inside the storage
    /// locus.</summary>
    public const string LeaseFileName = "evidence-writer.lease";

    public static RawEvidenceStoreRead Read(string carrierPath, string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(carrierPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        string text;
        try
        {
            if (!File.Exists(carrierPath))
                return new RawEvidenceStoreRead(ObservationOutcome.Absent, null, null, null, ["carrier-absent"]);

            text = File.ReadAllText(carrierPath);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return new RawEvidenceStoreRead(
                ObservationOutcome.Refused, null, null, null, [$"read-refused:{ex.GetType().Name}"]);
        }

        JsonObject? root;
        try
        {
            root = JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
            return new RawEvidenceStoreRead(ObservationOutcome.Malformed, null, null, null, ["unparsable-carrier"]);
        }

        // The null-conditional lets a non-object root fall through to this branch, where the
        // ternary separates it from a missing or non-string key.
        if (root?[key] is not JsonValue value || !value.TryGetValue<string>(out var coordinate)
            || string.IsNullOrWhiteSpace(coordinate))
        {
            // A non-object root is unobservable while a missing, non-string or blank field is
            // absent, so both failures share this test but keep distinct outcomes.
            return root is null
                ? new RawEvidenceStoreRead(
                    ObservationOutcome.Malformed, null, null, null, ["carrier-not-an-object"])
                : new RawEvidenceStoreRead(ObservationOutcome.Absent, null, null, null, ["coordinate-absent"]);
        }

        return ReadLocus(coordinate);
    }

    /// <summary>Classify a declared storage locus: presence + lease. Used
    /// by the carrier interpreter (Read) and by callers that already hold
    /// the locus coordinate.</summary>
    public static RawEvidenceStoreRead ReadLocus(string coordinate)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(coordinate);

        try
        {
            // A declared locus that does not exist is still Present, since the carrier did declare
            // it; the false flag records the missing directory and no lease is observed.
            if (!Directory.Exists(coordinate))
            {
                return new RawEvidenceStoreRead(
                    ObservationOutcome.Committed, coordinate, false, null, ["locus-absent"]);
            }

            // The lease is observed only for an existing directory, so the lease field is null
            // whenever the directory flag is false or null.
            return new RawEvidenceStoreRead(
                ObservationOutcome.Committed,
                coordinate,
                true,
                ObserveLease(Path.Combine(coordinate, LeaseFileName)),
                ["locus-present"]);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // Refusal while probing the locus leaves the directory flag null, meaning unknown,
            // rather than false.
            return new RawEvidenceStoreRead(
                ObservationOutcome.Committed, coordinate, null, null, [$"locus-refused:{ex.GetType().Name}"]);
        }
    }

    /// <summary>Lease observation at a concrete lease file (no file →
    /// free by absence; clean open → free; refused open → held).</summary>
    public static LeaseObservation ObserveLease(string leasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(leasePath);

        // Checked before opening so an absent lease file reads as free and FileMode.Open never
        // throws FileNotFoundException here.
        if (!File.Exists(leasePath))
        {
            return new LeaseObservation(false, false, "lease-file-absent");
        }

        try
        {
            // FileShare.ReadWrite tolerates other readers and writers, so the open fails only when
            // a holder denies sharing; read-only access keeps the file unmodified.
            using (new FileStream(leasePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Opened without conflict: no holder observed.
                return new LeaseObservation(true, false, "opened-without-conflict");
            }
        }
        catch (IOException)
        {
            // The open was refused by a holder of the lease file.
            return new LeaseObservation(true, true, "sharing-violation-holder-present");
        }
        catch (UnauthorizedAccessException ex)
        {
            // Access refused: the hold cannot be observed, never a free lease.
            return new LeaseObservation(true, null, $"refused:{ex.GetType().Name}");
        }
    }
}
