using System;
using System.Security.Cryptography;

namespace Pelveza.Authentication;

// Verifies an EXTERNALLY produced signature against a configured public key.
//
// The custody boundary is the whole point of this design, so it is restated here where the key is
// consumed: PELVEZA HOLDS THE PUBLIC KEY ONLY (ADR-014). It cannot produce this signature, and
// this file contains no private-key type and no key *generation*. A signature either verifies or
// it does not.
public sealed class EcdsaInstitutionCustodiedVerifier : IRecoveryConstituentVerifier
{
    private readonly byte[] _publicKey;

    // A missing key is refused HERE, at construction, rather than surfacing later as a failed
    // verification.
    public EcdsaInstitutionCustodiedVerifier(ReadOnlySpan<byte> subjectPublicKeyInfo)
    {
        if (subjectPublicKeyInfo.IsEmpty)
            throw new ArgumentException("A recovery public key is required.", nameof(subjectPublicKeyInfo));
        // Copied so later changes to the caller's buffer cannot alter the key this verifier checks
        // against.
        _publicKey = subjectPublicKeyInfo.ToArray();
    }

    public RecoveryConstituent Constituent => RecoveryConstituent.InstitutionCustodied;

    public bool Verify(RecoveryConstituentPresentation presentation, RecoveryChallenge challenge)
    {
        ArgumentNullException.ThrowIfNull(presentation);
        ArgumentNullException.ThrowIfNull(challenge);

        // A presentation that is blank, not Base64, or decodes to zero bytes fails before any key
        // work.
        if (!TryDecode(presentation.Material, out var signature)) return false;

        // A fresh key object per call, imported and disposed each time, so no key state is shared
        // between concurrent verifications.
        using var key = ECDsa.Create();
        try
        {
            // SubjectPublicKeyInfo only: it carries the key's algorithm, so nothing about which curve
            // is in use is assumed here rather than stated by the key itself.
            key.ImportSubjectPublicKeyInfo(_publicKey, out _);
        }
        catch (CryptographicException)
        {
            // A key that does not import verifies nothing: there is no key to verify against,
            // so nothing can have proven possession.
            return false;
        }

        try
        {
            // The signature is checked over SHA-256 of the raw challenge bytes in the default IEEE
            // P1363 format for .NET ECDsa; a DER-encoded signature will not verify here.
            return key.VerifyData(
                challenge.Value.Span,
                signature,
                HashAlgorithmName.SHA256);
        }
        catch (CryptographicException)
        {
            // A malformed signature is a failed verification, not an exception for the caller.
            return false;
        }
    }

    // Base64 is an ENCODING, not a print form: the signed input and the verified key are the real
    // bytes, so this never compares a rendering.
    private static bool TryDecode(string material, out byte[] signature)
    {
        signature = [];
        if (string.IsNullOrWhiteSpace(material)) return false;
        try
        {
            signature = Convert.FromBase64String(material);
            // An empty decode, such as from "====", is rejected because no signature is zero bytes
            // long.
            return signature.Length != 0;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
