namespace Pelveza.Authentication;

// CredentialRead (ADR-018) is one outcome for one record, NOT a pair of independent booleans: "no record"
// and "a record that was set aside" are different situations, and treating them as one shape would let
// a missing record pass for "the secret was wrong".
//
// The five kinds are CLOSED.
public enum CredentialReadKind
{
    // A verifier is present and verifies now.
    Usable = 0,
    // No stored verifier for this role. The honest situation in a fresh install before initialisation.
    Absent = 1,
    // A verifier is present but is not a live credential. Refuses; grants nothing.
    NotCurrent = 2,
    // A verifier is present but structurally unusable. An UNKNOWN format/version is this, not
    // Absent: a record from a newer build is still a credential, and absence would be the fail-open
    // direction.
    IntegrityFailure = 3,
    // The read itself failed (a lock, denied access, I/O). Deliberately distinct from each of the above:
    // a transient fault must never be treated as evidence of a wrong secret, or of a missing record.
    StoreOutage = 4,
}
