namespace Pelveza.Authentication
{
    // What stands behind the SYSTEM Principal's stored verification key (ADR-016, ATS-11..12).
    //
    // `Kind` says which situation the read found; `Material` is present only when the key is usable.
    // A key that will not reconstruct — unknown version or algorithm — is `IntegrityFailure` and refuses
    // fail-closed.
    public readonly record struct SystemVerificationKeyRead(
        CredentialReadKind Kind,
        SystemVerificationKey? Material)
    {
        /// <summary>
        /// The only factory that carries a key; every other kind leaves Material null and refuses.
        /// </summary>
        public static SystemVerificationKeyRead Usable(SystemVerificationKey material) => new(
            CredentialReadKind.Usable,
            material);

        /// <summary>
        /// As with the passphrase read, there is no ready-made StoreOutage value; it is built
        /// through the constructor with no material.
        /// </summary>
        public static readonly SystemVerificationKeyRead Absent = new(
            CredentialReadKind.Absent,
            null);

        public static readonly SystemVerificationKeyRead NotCurrent = new(
            CredentialReadKind.NotCurrent,
            null);

        public static readonly SystemVerificationKeyRead IntegrityFailure = new(
            CredentialReadKind.IntegrityFailure,
            null);
    }
}
