using System.Text.Json;
using System.Text.Json.Nodes;
using Pelveza.InstallationModel;

namespace Pelveza.InstallationProbes;

/// <summary>
/// Carrier-field interpreter for the bind-coordinate slice. Reads the
/// authored JSON configuration carrier and asks whether it declares the
/// top-level `Urls` entry.
///
/// Outcomes: a non-empty string `Urls` → present (carrier-read); a missing
/// carrier file or missing `Urls` → absent; a Kestrel `Endpoints` section
/// is an unsupported carrier form → unobservable; a `Urls` entry that is
/// not a string → unobservable; an unparsable carrier or one that is not a
/// JSON object → unobservable. A present-but-unreadable carrier is reported
/// as a refused read, never as an absence finding.
/// </summary>
public static class Object6BindProbe
{
    public const string UrlsKey = "Urls";
    public const string KestrelKey = "Kestrel";

    public static RawBindCoordinateRead Read(string carrierPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(carrierPath);

        string text;
        try
        {
            // A missing carrier is an absence finding; a carrier that exists but cannot be read
            // falls to the refused branch below.
            if (!File.Exists(carrierPath))
                return new RawBindCoordinateRead(ObservationOutcome.Absent, null, ["carrier-absent"]);

            text = File.ReadAllText(carrierPath);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return new RawBindCoordinateRead(ObservationOutcome.Refused, null, [$"read-refused:{ex.GetType().Name}"]);
        }

        JsonObject? root;
        try
        {
            // A valid JSON array, string or null parses without throwing but yields null after the
            // cast, and is handled as not an object.
            root = JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
            return new RawBindCoordinateRead(ObservationOutcome.Malformed, null, ["unparsable-carrier"]);
        }

        if (root is null)
            return new RawBindCoordinateRead(ObservationOutcome.Malformed, null, ["carrier-not-an-object"]);

        // A string Urls wins even when a Kestrel Endpoints section is also declared; only without
        // it does Endpoints make the read unobservable.
        if (root[UrlsKey] is JsonValue urls && urls.TryGetValue<string>(out var urlList)
            && !string.IsNullOrWhiteSpace(urlList))
        {
            return new RawBindCoordinateRead(ObservationOutcome.Committed, urlList, ["carrier-read"]);
        }

        // Checked before the non-string Urls test, so a file with both an unusable Urls and
        // Endpoints reports the unsupported form.
        if (root[KestrelKey]?["Endpoints"] is not null)
        {
            return new RawBindCoordinateRead(
                ObservationOutcome.Malformed,
                null,
                ["unsupported-carrier-form:Kestrel:Endpoints"]);
        }

        // Urls exists here but is a number, object, array, blank or whitespace string, none of
        // which can be read as a coordinate.
        if (root[UrlsKey] is not null)
            return new RawBindCoordinateRead(ObservationOutcome.Malformed, null, ["urls-not-a-string"]);

        return new RawBindCoordinateRead(ObservationOutcome.Absent, null, ["urls-absent"]);
    }
}
