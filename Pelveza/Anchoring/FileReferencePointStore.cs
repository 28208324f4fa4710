using System.Text;
using System.Text.Json;

namespace Pelveza.Anchoring;

/// <summary>
/// A seam implementation (formation §2): embedded, single-writer, zero-config,
/// self-hosting. One JSON object per append, written at one open handle and
/// forced to disk before the call returns; the accumulating order is the
/// journal's line order, and the opening scan re-establishes it (order
/// preserving).
/// </summary>
public sealed class FileReferencePointStore : IReferencePointStore, IDisposable
{
    private readonly List<ReferencePoint> _points;
    private readonly FileStream _journal;

    private FileReferencePointStore(FileStream journal, List<ReferencePoint> points)
    {
        _journal = journal;
        _points = points;
    }

    /// <summary>
    /// Open (or create) the store at a journal path, re-establishing the one
    /// accumulating order from the file's lines (order preserving).
    /// </summary>
    public static FileReferencePointStore Open(string journalPath)
    {
        var points = new List<ReferencePoint>();
        if (File.Exists(journalPath))
        {
            var lineNumber = 0;
            foreach (var raw in File.ReadLines(journalPath))
            {
                lineNumber++;
                // Blank lines are skipped without counting toward the sequence, though lineNumber
                // still counts them so error messages point to the physical line.
                if (string.IsNullOrWhiteSpace(raw)) continue;
                Line? line;
                try
                {
                    line = JsonSerializer.Deserialize<Line>(raw);
                }
                catch (JsonException ex)
                {
                    // A journal the opening scan cannot read is refused, never
                    // silently dropped — dropping a line would reorder the
                    // accumulating order.
                    throw new InvalidDataException(
                        $"Reference-point journal line {lineNumber} is not readable; refusing to open.", ex);
                }
                // The JSON literal null deserializes to null without throwing, so it is refused
                // with the same message.
                if (line is null)
                {
                    throw new InvalidDataException(
                        $"Reference-point journal line {lineNumber} is not readable; refusing to open.");
                }
                // Sequences must run 1, 2, 3 with no gap; a journal holding 1, 2, 4 is refused at
                // the third non-blank line.
                var expected = points.Count == 0 ? 1L : points[^1].Sequence + 1;
                if (line.Sequence != expected)
                {
                    throw new InvalidDataException(
                        $"Reference-point journal line {lineNumber} carries sequence {line.Sequence} where {expected} " +
                        "was established; the accumulating order cannot be re-established.");
                }
                points.Add(new ReferencePoint
                {
                    Id = line.Id,
                    Consumer = AnchorConsumer.Of(line.Consumer),
                    Reference = Sha256Reference.FromDigest(line.Digest),
                    Sequence = line.Sequence,
                    EstablishedAt = line.EstablishedAt,
                });
            }
        }

        // The file is opened only after the scan succeeds, so a refused journal is never created
        // or locked. FileShare.Read lets others read but not write, keeping this the only writer.
        var journal = new FileStream(
            journalPath, FileMode.Append, FileAccess.Write, FileShare.Read);
        return new FileReferencePointStore(journal, points);
    }

    /// <inheritdoc/>
    public ReferencePoint Append(AnchorConsumer consumer, Sha256Reference reference, DateTimeOffset establishedAt)
    {
        // AnchorConsumer is a struct and is not checked here, so a default value with a null name
        // is written as it stands.
        ArgumentNullException.ThrowIfNull(reference);
        var point = new ReferencePoint
        {
            Id = Guid.NewGuid(),
            Consumer = consumer,
            Reference = reference,
            Sequence = _points.Count == 0 ? 1 : _points[^1].Sequence + 1,
            EstablishedAt = establishedAt,
        };

        // The append point (formation §8): the line is written and forced to
        // disk before the confirmation is affixed. A failed write leaves the
        // accumulating order untouched — the pair is refused.
        var json = JsonSerializer.Serialize(new Line(
            point.Id, point.Consumer.Value, reference.Digest.ToArray(), point.Sequence, point.EstablishedAt));
        // If Write or Flush throws, _points stays as it was; the line may still be partly on disk,
        // and the next Open would then refuse it.
        _journal.Write(Encoding.UTF8.GetBytes(json + Environment.NewLine));
        // Passing true flushes through to the disk, not only to the OS cache, before the point is
        // reported established.
        _journal.Flush(true);

        // The point is only added after the flush succeeds, so reads never show a point that was
        // not confirmed on disk.
        _points.Add(point);
        return point;
    }

    /// <inheritdoc/>
    public IReadOnlyList<ReferencePoint> All() => _points.AsReadOnly();

    /// <inheritdoc/>
    public IReadOnlyList<ReferencePoint> For(AnchorConsumer consumer) =>
        _points.Where(p => p.Consumer == consumer).ToList();

    /// <summary>Release the journal handle.</summary>
    public void Dispose() => _journal.Dispose();

    private sealed record Line(
        Guid Id,
        string Consumer,
        byte[] Digest,
        long Sequence,
        DateTimeOffset EstablishedAt);
}
