using System.Text.Json;
using System.Text.Json.Nodes;

namespace Pelveza.MachineTrustGeneration;

/// <summary>
/// A selector carrier backed by a standalone JSON file, read and written in place.
/// It keeps every other key the file holds and rewrites only the governed
/// <c>MachineTrust.Certificate</c> section. The carrier path is an input.
/// </summary>
public sealed class FileSelectorCarrier : ISelectorCarrier
{
    private static readonly JsonSerializerOptions Format = new() { WriteIndented = true };

    private readonly string _carrierPath;

    public FileSelectorCarrier(string carrierPath)
    {
        _carrierPath = carrierPath;
    }

    /// <inheritdoc />
    public SelectorState Read()
    {
        // A missing file reads as an absent selector, so the next Write creates it rather than
        // failing.
        if (!File.Exists(_carrierPath))
        {
            return new SelectorState(false, null, null, null);
        }

        JsonNode? root;
        try
        {
            // Malformed JSON is treated like an absent section instead of throwing, so the
            // operation restages a fresh selector.
            root = JsonNode.Parse(File.ReadAllText(_carrierPath));
        }
        catch (JsonException)
        {
            return new SelectorState(false, null, null, null);
        }

        var section = root?["MachineTrust"]?["Certificate"];
        if (section is null)
        {
            return new SelectorState(false, null, null, null);
        }

        var subject = section["Subject"]?.GetValue<string>();
        var store = section["Store"]?.GetValue<string>();
        var location = section["Location"]?.GetValue<string>();
        // Location is not part of Present: a section with subject and store but no location still
        // counts as present, though the operation's agreement check then fails on the null
        // location.
        var present = !string.IsNullOrWhiteSpace(subject) && !string.IsNullOrWhiteSpace(store);
        return new SelectorState(present, subject, store, location);
    }

    /// <inheritdoc />
    public void Write(string subjectDistinguishedName, string storeName, string storeLocation)
    {
        // Preserve every existing key: read the carrier as a whole JsonNode tree
        // rather than deserializing to a closed class, and rewrite only the
        // governed MachineTrust.Certificate section beneath it.
        JsonObject root;
        if (File.Exists(_carrierPath))
        {
            try
            {
                // A file whose root is valid JSON but not an object is replaced by an empty
                // object, dropping its content.
                root = JsonNode.Parse(File.ReadAllText(_carrierPath)) as JsonObject ?? new JsonObject();
            }
            catch (JsonException)
            {
                // Unparseable content is discarded and rewritten from scratch; its other keys
                // cannot be kept.
                root = new JsonObject();
            }
        }
        else
        {
            root = new JsonObject();
            var directory = Path.GetDirectoryName(_carrierPath);
            // A bare file name has no directory part, so nothing is created and the current
            // directory is used.
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        // An existing MachineTrust object is reused so its sibling keys survive; only Certificate
        // is replaced whole.
        var machineTrust = root["MachineTrust"] as JsonObject ?? new JsonObject();
        root["MachineTrust"] = machineTrust;
        machineTrust["Certificate"] = new JsonObject
        {
            ["Subject"] = subjectDistinguishedName,
            ["Store"] = storeName,
            ["Location"] = storeLocation,
        };

        // Writing beside the target and then moving over it means a reader never sees a
        // half-written file; a leftover ".writing" file from a failed run is simply overwritten
        // next time.
        var temporary = _carrierPath + ".writing";
        File.WriteAllText(temporary, root.ToJsonString(Format));
        File.Move(temporary, _carrierPath, overwrite: true);
    }
}
