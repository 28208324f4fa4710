using System;
using System.Security.Cryptography;

namespace Pelveza.Anchoring;

/// <summary>
/// An independent, publishable reference for one retained piece of evidence: the SHA-256 digest of the
/// exact bytes that were submitted.
/// </summary>
public sealed class Sha256Reference : IEquatable<Sha256Reference>
{
    /// <summary>A SHA-256 digest is exactly this many bytes.</summary>
    public const int Length = 32;

    /// <summary>
    /// Always exactly Length bytes; Over takes the HashData result and FromDigest checks the length
    /// first, so GetHashCode can read four bytes at offset 0.
    /// </summary>
    private readonly byte[] _digest;

    /// <summary>
    /// Stores the array as given, so callers must pass an array nothing else writes to.
    /// </summary>
    private Sha256Reference(byte[] digest) => _digest = digest;

    /// <summary>The raw digest bytes.</summary>
    public ReadOnlyMemory<byte> Digest => _digest;

    /// <summary>
    /// References a retained piece of evidence by computing its SHA-256 fingerprint here.
    /// Distinct from <see cref="CorrespondsTo"/>, which compares only.
    /// </summary>
    /// <param name="submittedMaterial">The exact bytes that were handed over.</param>
    public static Sha256Reference Over(ReadOnlySpan<byte> submittedMaterial) =>
        new(SHA256.HashData(submittedMaterial));

    /// <summary>
    /// Takes an already-computed digest, for when the fingerprint was computed somewhere other than this
    /// process and this process is only being handed the result.
    /// </summary>
    /// <param name="digest">A body of exactly <see cref="Length"/> bytes.</param>
    /// <exception cref="ArgumentException">If <paramref name="digest"/> is not <see cref="Length"/> bytes.</exception>
    public static Sha256Reference FromDigest(ReadOnlySpan<byte> digest)
    {
        // A wrong-length digest would break the fixed-time comparison in CorrespondsTo and the
        // four-byte read in GetHashCode, so it is refused up front.
        if (digest.Length != Length)
            throw new ArgumentException(
                $"Reference material is exactly {Length} bytes; {digest.Length} bytes is not a SHA-256 digest.",
                nameof(digest));
        // Copies the span, so later changes to the caller's buffer cannot alter this reference.
        return new Sha256Reference(digest.ToArray());
    }

    /// <summary>
    /// Whether this reference was computed over exactly this candidate material. Compares without
    /// short-circuiting, so the comparison takes the same time whether the first byte or the 32nd is the
    /// one that differs.
    /// </summary>
    public bool CorrespondsTo(ReadOnlySpan<byte> candidateMaterial) =>
        CryptographicOperations.FixedTimeEquals(SHA256.HashData(candidateMaterial), _digest);

    /// <inheritdoc />
    public bool Equals(Sha256Reference? other) => other is not null && _digest.AsSpan().SequenceEqual(other._digest);

    /// <inheritdoc />
    public override bool Equals(object? obj) => Equals(obj as Sha256Reference);

    /// <inheritdoc />
    public override int GetHashCode() => BitConverter.ToInt32(_digest, 0);
}
