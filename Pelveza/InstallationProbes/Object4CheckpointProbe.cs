/*
 * Collects every checkpoint artifact under a root directory as raw reads, without deciding which
 * one counts. The active folder is read first, then the attempts folder, and within each the files
 * are taken in ordinal name order. Each file name is decoded from hex into a transaction id before
 * the file's JSON content is parsed. Every file produces exactly one read, so unreadable,
 * unparsable, incomplete or undecodable files appear as evidence instead of being dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Pelveza.InstallationModel;

namespace Pelveza.InstallationProbes;

/// <summary>Object Four's attempt-checkpoint observation:
/// attempts/&lt;hex(id)&gt;.checkpoint.json -> CKP-005 E-31b. MEMBER:
/// object-4-attempt-checkpoint. Whole-set evidence; observation never
/// normalizes a corrupt predecessor into "no lower predecessor".
/// TRACK: Authz-semantics.</summary>
public static class Object4CheckpointProbe
{
    public const string AttemptsFolder = "attempts";
    public const string ActiveFolder = "active";
    public const string Extension = ".checkpoint.json";

    /// <summary>Enumerate BOTH checkpoint namespaces the composed
    /// predecessor can live in: the legacy attempt namespace and the
    /// reserved active path (archive 19, GRID-015).</summary>
    public static IReadOnlyList<RawCheckpointRead> Read(string checkpointRoot)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(checkpointRoot);
        var reads = new List<RawCheckpointRead>();
        // Because the active folder is read before the attempts folder, callers see admitted
        // entries ahead of attempt residue.
        ReadNamespace(System.IO.Path.Combine(checkpointRoot, ActiveFolder),
            CheckpointSourceCategory.AdmittedActive, reads);
        ReadNamespace(System.IO.Path.Combine(checkpointRoot, AttemptsFolder),
            CheckpointSourceCategory.AttemptResidue, reads);
        return reads;
    }

    private static void ReadNamespace(
        string directory,
        CheckpointSourceCategory category,
        List<RawCheckpointRead> reads)
    {
        // A missing folder adds no read at all, whereas a folder that cannot be listed adds a
        // single Refused read carrying no ids.
        if (!System.IO.Directory.Exists(directory))
        {
            return;
        }
        string[] entries;
        try
        {
            entries = System.IO.Directory.GetFiles(directory);
        }
        catch (Exception caught) when (
            caught is UnauthorizedAccessException or IOException)
        {
            reads.Add(new RawCheckpointRead(
                category,
                ObservationOutcome.Refused,
                null,
                null,
                null,
                new[] { "namespace-enumeration-refused:" + caught.GetType().Name }));
            return;
        }
        // Ordinal sorting gives the same read order on every call, whatever order the file system
        // lists entries in.
        System.Array.Sort(entries, StringComparer.Ordinal);
        foreach (var path in entries)
        {
            reads.Add(ReadArtifact(path, category));
        }
    }

    private static RawCheckpointRead ReadArtifact(string path, CheckpointSourceCategory category)
    {
        // The name is decoded before the file is read, so even an unreadable file keeps its
        // category and decoded id.
        var decodable = TryDecode(System.IO.Path.GetFileName(path), out var id);
        string text;
        try
        {
            text = System.IO.File.ReadAllText(path);
        }
        catch (Exception caught) when (caught is UnauthorizedAccessException or IOException)
        {
            return new RawCheckpointRead(
                decodable ? category : CheckpointSourceCategory.UnmarkedResidue,
                ObservationOutcome.Refused,
                null,
                decodable ? id : null,
                null,
                new[] { "read-refused:" + caught.GetType().Name });
        }
        JsonObject? node = null;
        try
        {
            // A root that is an array, a scalar or the literal null leaves node null, just like
            // invalid JSON, and is treated as unparsable.
            node = JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
        }

        // A file whose name does not decode is UnmarkedResidue whichever folder it sits in; its
        // content is only checked for parsing and never turned into a checkpoint.
        if (!decodable)
        {
            return new RawCheckpointRead(
                CheckpointSourceCategory.UnmarkedResidue,
                node is null ? ObservationOutcome.Malformed : ObservationOutcome.Committed,
                null,
                null,
                null,
                new[] { node is null ? "unparsable-residue" : "parse-valid", "locus-identity-unencoded" });
        }
        if (node is null)
        {
            return new RawCheckpointRead(
                category, ObservationOutcome.Malformed, null, id, null, new[] { "unparsable" });
        }

        // A field that is present but not a string is treated the same as a missing field.
        var transactionId = AsString(node["transactionId"]);
        var predecessor = AsString(node["predecessor"]);
        var target = AsString(node["target"]);
        var status = AsString(node["status"]);
        // An incomplete record is Malformed but still reports the transaction id when that field
        // is present.
        if (transactionId is null || predecessor is null || target is null || status is null)
        {
            return new RawCheckpointRead(
                category,
                ObservationOutcome.Malformed,
                transactionId,
                id,
                null,
                new[] { "parse-valid", "structurally-incomplete" });
        }

        var affected = new List<InstallationObjectId>();
        // A missing or non-array affectedObjects gives an empty list; names are matched
        // case-sensitively.
        if (node["affectedObjects"] is JsonArray array)
        {
            foreach (var item in array)
            {
                // A null, unknown or non-string entry in affectedObjects is skipped.
                var name = AsString(item);
                if (name is not null && Enum.TryParse<InstallationObjectId>(name, out var parsed))
                {
                    affected.Add(parsed);
                }
            }
        }
        // The status travels only as an evidence tag from Object4Adapter.StatusEvidence, not on
        // the checkpoint. The id from the file name and the id from the content are both returned
        // and are not compared here.
        return new RawCheckpointRead(
            category,
            ObservationOutcome.Committed,
            transactionId,
            id,
            new TransitionCheckpoint(transactionId, predecessor, target, affected),
            new[] { "parse-valid", Object4Adapter.StatusEvidence(status) });
    }

    private static string? AsString(JsonNode? value)
    {
        // Only a JSON string value yields text; numbers, booleans, objects, arrays and JSON null
        // all give null.
        return value is JsonValue scalar && scalar.TryGetValue<string>(out var text) ? text : null;
    }

    /// <summary>Decode hex filename stems back to OCH-001 identities;
    /// non-conforming names are residue, never matches.
    /// MEMBER: checkpoint-locus-encoding.</summary>
    private static bool TryDecode(string fileName, out string transactionId)
    {
        transactionId = null!;
        // The extension must match exactly, so a file with an upper-case extension becomes
        // residue.
        if (!fileName.EndsWith(Extension, StringComparison.Ordinal))
        {
            return false;
        }
        // Example: "4142.checkpoint.json" has the stem "4142", which decodes to bytes 0x41 0x42
        // and the id "AB". An empty stem, an odd-length stem such as "abc", or any non-hex pair
        // fails.
        var stem = fileName[..^Extension.Length];
        if (stem.Length == 0 || stem.Length % 2 != 0)
        {
            return false;
        }
        var bytes = new byte[stem.Length / 2];
        for (var index = 0; index < bytes.Length; index++)
        {
            if (!byte.TryParse(stem.AsSpan(index * 2, 2),
                    System.Globalization.NumberStyles.HexNumber, null, out bytes[index]))
            {
                return false;
            }
        }
        // Byte sequences that are not valid UTF-8 still decode, with replacement characters,
        // rather than failing.
        transactionId = Encoding.UTF8.GetString(bytes);
        return true;
    }
}
