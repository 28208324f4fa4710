using System.Text.Json;
using Pelveza.InstallationModel;

namespace Pelveza.ProvenanceStore;

/// <summary>
/// The byte form of one Object 8 record: a UTF-8 JSON object whose members are written in one
/// fixed order, with absent fields left out, so equal appends serialize to equal bytes. Parse
/// accepts any formatting of that object, refuses unknown members, wrong types and unknown
/// enumeration names, and refuses a record that names another identity than the one expected.
/// The commitment is not written: a record is committed by lying in the committed namespace.
/// </summary>
public static class RecordGrammar
{
    /// <summary>
    /// Members are written in one fixed order. Moving a line here changes the bytes of every later
    /// record, while records already written keep the old order.
    /// </summary>
    public static byte[] Serialize(ProvenanceAppend append)
    {
        using var buffer = new MemoryStream();
        // The writer is disposed, and so flushed, before ToArray reads the buffer. Reading inside
        // this block could miss bytes still held by the writer.
        using (var w = new Utf8JsonWriter(buffer))
        {
            w.WriteStartObject();
            w.WriteString("appendId", append.AppendId);
            w.WriteString("kind", append.Kind.ToString());
            Optional(w, "entryIdentity", append.EntryIdentity);
            Optional(w, "artifactRef", append.ArtifactRef);
            Optional(w, "category", append.Category?.ToString());
            Optional(w, "disposition", append.Disposition?.ToString());
            Optional(w, "admittedTransitionId", append.AdmittedTransitionId);
            // Inside lineage only kind is required; its other two members are left out when null,
            // as at the top level.
            if (append.Lineage is { } lineage)
            {
                w.WriteStartObject("lineage");
                w.WriteString("kind", lineage.Kind.ToString());
                Optional(w, "bindingReference", lineage.BindingReference);
                Optional(w, "establishmentTransactionId", lineage.EstablishmentTransactionId);
                w.WriteEndObject();
            }
            Optional(w, "supersededEntryIdentity", append.SupersededEntryIdentity);
            Optional(w, "bindingReference", append.BindingReference);
            Optional(w, "establishmentTransactionId", append.EstablishmentTransactionId);
            // A null list leaves the member out, while an empty list writes "[]". Parse keeps that
            // difference: absent gives null, "[]" gives an empty list.
            if (append.AdoptedEntryIdentities is { } adopted)
            {
                w.WriteStartArray("adoptedEntryIdentities");
                foreach (var identity in adopted) w.WriteStringValue(identity);
                w.WriteEndArray();
            }
            w.WriteEndObject();
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// Exactly one of the pair is non-null. Malformed JSON, a null or mistyped value, an unknown
    /// member or name, and a mismatched identity all come back as a Failure rather than an
    /// exception.
    /// </summary>
    public static (ProvenanceAppend? Append, string? Failure) Parse(byte[] bytes, string expectedAppendId)
    {
        try
        {
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return (null, "the record is not a JSON object");
            // appendId and kind are read up front so the record can be built. A missing one throws
            // KeyNotFoundException, which is caught below. A parsed record is always Committed.
            var append = new ProvenanceAppend(Required(root, "appendId"), Name<AppendKind>(Required(root, "kind")), EntryCommitment.Committed);
            // Members may come in any order. If an optional member repeats, the later one replaces
            // the earlier.
            foreach (var member in root.EnumerateObject())
            {
                append = member.Name switch
                {
                    "appendId" or "kind" => append,
                    "entryIdentity" => append with { EntryIdentity = Text(member) },
                    "artifactRef" => append with { ArtifactRef = Text(member) },
                    "category" => append with { Category = Name<ProvenanceCategory>(Text(member)) },
                    "disposition" => append with { Disposition = Name<RecordedDisposition>(Text(member)) },
                    "admittedTransitionId" => append with { AdmittedTransitionId = Text(member) },
                    "lineage" => append with { Lineage = Lineage(member.Value) },
                    "supersededEntryIdentity" => append with { SupersededEntryIdentity = Text(member) },
                    "bindingReference" => append with { BindingReference = Text(member) },
                    "establishmentTransactionId" => append with { EstablishmentTransactionId = Text(member) },
                    "adoptedEntryIdentities" => append with { AdoptedEntryIdentities = Texts(member.Value) },
                    _ => throw new FormatException($"unknown member '{member.Name}'"),
                };
            }
            // The comparison is ordinal, so an identity that differs only in case is refused.
            return string.Equals(append.AppendId, expectedAppendId, StringComparison.Ordinal)
                ? (append, null)
                : (null, $"the record names identity '{append.AppendId}', not '{expectedAppendId}'");
        }
        catch (Exception e) when (e is JsonException or FormatException or ArgumentException or InvalidOperationException or KeyNotFoundException)
        {
            return (null, "the record does not parse: " + e.Message);
        }
    }

    private static void Optional(Utf8JsonWriter w, string name, string? value)
    {
        if (value is not null) w.WriteString(name, value);
    }

    private static string Required(JsonElement e, string name) =>
        e.GetProperty(name).GetString() ?? throw new FormatException($"'{name}' is null");

    private static string Text(JsonProperty member) =>
        member.Value.GetString() ?? throw new FormatException($"'{member.Name}' is null");

    /// <summary>
    /// A value that is not an array throws InvalidOperationException, and a null element is
    /// refused.
    /// </summary>
    private static IReadOnlyList<string> Texts(JsonElement e) =>
        e.EnumerateArray().Select(i => i.GetString() ?? throw new FormatException("a null identity")).ToList();

    // Only a declared name is accepted: Enum.TryParse alone would also take numbers and lists.
    private static T Name<T>(string text) where T : struct, Enum =>
        Enum.GetNames<T>().Contains(text, StringComparer.Ordinal)
            ? Enum.Parse<T>(text)
            : throw new FormatException($"'{text}' is not a {typeof(T).Name}");

    /// <summary>
    /// Lineage follows the same rules as the record: kind is required, and an unknown member is
    /// refused.
    /// </summary>
    private static LineageAssociation Lineage(JsonElement e)
    {
        var lineage = new LineageAssociation(Name<LineageAssociationKind>(Required(e, "kind")));
        foreach (var member in e.EnumerateObject())
            lineage = member.Name switch
            {
                "kind" => lineage,
                "bindingReference" => lineage with { BindingReference = Text(member) },
                "establishmentTransactionId" => lineage with { EstablishmentTransactionId = Text(member) },
                _ => throw new FormatException($"unknown lineage member '{member.Name}'"),
            };
        return lineage;
    }
}
