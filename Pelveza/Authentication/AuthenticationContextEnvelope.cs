using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Pelveza.PrincipalCore;

namespace Pelveza.Authentication;

// The envelope the accepted integration carries as the principal intermediate credential's named payload, and the
// single document whose accepted verification yields the Authentication Context (the design's SS9;
// ADR-009 SS6, ADR-013 ATS-24/25, ADR-016 ATS-23). The acceptance primitive signs and verifies opaque bytes; it
// neither parses nor understands any of this, and treats it as inert data carried under the principal credential's
// lifecycle (AC-6, ATS-24) - which is why nothing here may carry variable authentication policy. Host supply
// authenticates as opaque bytes against the principal's replaceable authenticator and supplies this document, never
// its own assertion of the subject (AC-2, AC-3, AC-4, AC-5, ATS-26).
//
// The form is a signed envelope: a base64url payload, a dot, and an HMAC-SHA256 tag. Keying posture. The HMAC key
// lives in process memory for the lifetime of a protector. A key that did not outlive the process would orphan every
// Level-1 authentication already issued - their envelopes are opaque blobs the hosts carry and hand back - and
// continuity is the whole reason the credential infrastructure exists: one authentication with one Principal across
// Rhythms (the charter's success conditions #1 and #3), each of which is a separate process. The cost is that
// envelopes do not survive a restart or a rolling deployment. That is design-stage material rather than a defect: a
// deployment that needs cross-node portability substitutes the protector behind this seam.
public sealed record AuthenticationContextEnvelope(
    PrincipalId Principal,
    EvidenceClassSet Evidence,
    EstablishmentConditions Conditions,
    DateTimeOffset NotBefore,
    ValidityBoundary Validity)
{
    // ATS-25, ADR-016: the envelope names its format. Within this module the format is load-bearing - it binds the
    // signed bytes to this exact representation, so a well-signed envelope in some other format cannot be read back
    // as an Authentication Context here.
    public const string Format = "lac1";

    // The canonical payload: ordinal, '|'-separated fields, evidence classes comma-separated and sorted ordinally,
    // epochs in UTC milliseconds. A presented copy is never canonical; only the copy that was signed is what is read
    // back. Internal because this is representation, and the protector is the only caller.
    internal string Canonical()
    {
        // The separator must never occur inside a field: a Guid in "N" form, enum names, comma
        // lists and decimal longs hold no '|', so the split in FromCanonical yields exactly seven
        // fields.
        const char separator = '|';

        // Field order is the wire contract: FromCanonical reads by index, so reordering or
        // inserting a field makes every previously signed envelope read back as null.
        string[] fields =
        [
            Format,
            Principal.Value.ToString("N", CultureInfo.InvariantCulture),
            string.Join(',',
                Evidence.Select(c => c.ToString()).OrderBy(c => c, StringComparer.Ordinal)),
            Conditions.EstablishedAt.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
            Conditions.RecognitionAtEstablishment.ToString(),
            NotBefore.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
            Validity.NotAfter.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
        ];

        return string.Join(separator, fields);
    }

    // ATS-26: a payload that does not read back as an established composition establishes nothing. A well-signed
    // document asserting zero evidence is exactly the anonymous authentication the rejected zero-minimum rule would
    // have admitted. The composition is re-established at this door, not trusted from the
    // wire.
    internal static AuthenticationContextEnvelope? FromCanonical(string canonical)
    {
        // StringSplitOptions.None keeps empty fields, so a payload with an empty evidence list
        // still counts seven fields and is refused later by the zero-count check rather than by
        // the length check.
        var fields = canonical.Split(
            separator: '|', options: StringSplitOptions.None);
        // Seven is the count Canonical writes; any other count, including one from a payload
        // carrying a stray '|', is refused.
        if (fields.Length != 7)
            return null;

        if (!string.Equals(fields[0], Format, StringComparison.Ordinal))
            return null;

        // Only the 32-hex-digit "N" form parses, matching what Canonical writes; a hyphenated or
        // braced Guid is refused.
        if (!Guid.TryParseExact(fields[1], format: "N", out var principal))
            return null;

        // Enum.TryParse also accepts numeric strings and values outside the declared members, so
        // only the signature binds this field to what Canonical wrote.
        if (!Enum.TryParse<PrincipalRecognition>(fields[4], out var recognition))
            return null;

        if (!long.TryParse(fields[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var establishedAt))
            return null;

        if (!long.TryParse(fields[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out var notBefore))
            return null;

        if (!long.TryParse(fields[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out var notAfter))
            return null;

        var classes = new List<EvidenceClass>();
        // RemoveEmptyEntries means "A,,B" reads as two classes; duplicates are passed through to
        // Establish unchanged.
        foreach (var raw in fields[2].Split(separator: ',', options: StringSplitOptions.RemoveEmptyEntries))
        {
            if (!Enum.TryParse<EvidenceClass>(raw, out var parsed))
                return null;
            classes.Add(parsed);
        }

        // Zero classes is refused here so an envelope can never assert anonymous authentication,
        // whatever Establish would do with an empty array.
        if (classes.Count == 0)
            return null;

        // The composition must be establishable under some Principal category; the first category that establishes
        // it is taken, and a payload no category establishes reads back as nothing. The check is parse-level, ahead
        // of acceptance, and not MAXIM doctrine (ATS-8).
        EvidenceClassSet? evidence = null;
        // Categories are tried in enum declaration order, so the first that accepts the classes
        // wins; reordering PrincipalCategory can change which set a payload reads back as.
        foreach (var category in Enum.GetValues<PrincipalCategory>())
        {
            try
            {
                evidence = EvidenceClassSet.Establish(category, classes.ToArray());
            }
            catch (ArgumentException)
            {
                // ArgumentException from Establish means this category does not establish the
                // composition; any other exception type propagates out of Unprotect.
                continue;
            }

            break;
        }

        if (evidence is null)
            return null;

        return new AuthenticationContextEnvelope(
            new PrincipalId(principal),
            evidence,
            new EstablishmentConditions(DateTimeOffset.FromUnixTimeMilliseconds(establishedAt), recognition),
            DateTimeOffset.FromUnixTimeMilliseconds(notBefore),
            new ValidityBoundary(DateTimeOffset.FromUnixTimeMilliseconds(notAfter)));
    }
}

// Codifies the codebase's local payload + HMAC-tag technique: one protector per application context holds one
// process-lifetime key. Unprotect returns null on any failure to authenticate, fail closed alike.
public sealed class ContextEnvelopeProtector
{
    /// <summary>
    /// 32 random bytes, the SHA-256 block-size-friendly key length; the key is never exported, so
    /// envelopes verify only against this instance.
    /// </summary>
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);

    public string Protect(AuthenticationContextEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);

        var payload = Encoding.UTF8.GetBytes(envelope.Canonical());
        // The tag covers the exact UTF-8 bytes of the canonical string, so Unprotect verifies
        // before parsing and never parses unauthenticated input.
        var tag = HMACSHA256.HashData(_key, payload);

        return Base64Url.EncodeToString(payload) + "." + Base64Url.EncodeToString(tag);
    }

    public AuthenticationContextEnvelope? Unprotect(string representation)
    {
        if (string.IsNullOrEmpty(representation))
            return null;

        int separator = representation.IndexOf('.');
        // Refuses an empty payload (dot first) or empty tag (dot last); IndexOf takes the first
        // dot, and base64url never contains one, so a second dot fails decoding.
        if (separator <= 0 || separator == representation.Length - 1)
            return null;

        byte[] payload, presentedTag;
        try
        {
            payload = Base64Url.DecodeFromChars(representation.AsSpan(start: 0, length: separator));
            presentedTag = Base64Url.DecodeFromChars(representation.AsSpan(start: separator + 1));
        }
        catch (FormatException)
        {
            return null;
        }

        var expectedTag = HMACSHA256.HashData(_key, payload);
        // Constant-time comparison keeps timing from revealing how many leading tag bytes matched;
        // a tag of the wrong length also returns false.
        if (!CryptographicOperations.FixedTimeEquals(expectedTag, presentedTag))
            return null;

        return AuthenticationContextEnvelope.FromCanonical(Encoding.UTF8.GetString(payload));
    }
}
