namespace Pelveza.Authentication
{
    // What stands behind the Operator's stored passphrase verifier (ADR-016, R-11).
    //
    // `Kind` says which situation the read found; `Material` is present only when the verifier is usable.
    // A verifier is SECRET material (it is derived from the passphrase, salted).
    public readonly record struct PassphraseVerifierRead(
        CredentialReadKind Kind,
        PassphraseVerifier? Material)
    {
        /// <summary>
        /// Only Usable carries material; the other kinds are shared static values with a null
        /// Material, so a caller reads Material only after checking Kind.
        /// </summary>
        public static PassphraseVerifierRead Usable(PassphraseVerifier material) => new(
            CredentialReadKind.Usable,
            material);

        /// <summary>
        /// No StoreOutage instance exists here; an outage read is built through the constructor,
        /// with a null Material.
        /// </summary>
        public static readonly PassphraseVerifierRead Absent = new(
            CredentialReadKind.Absent,
            null);

        public static readonly PassphraseVerifierRead NotCurrent = new(
            CredentialReadKind.NotCurrent,
            null);

        public static readonly PassphraseVerifierRead IntegrityFailure = new(
            CredentialReadKind.IntegrityFailure,
            null);
    }
}
