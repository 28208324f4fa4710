using System;

namespace Pelveza.Persistence;

/// <summary>The injected guard's refusal causes.</summary>
public enum GuardFailureKind
{
    /// <summary>
    /// Raised when an outcome carries an identity that already exists in the store.
    /// </summary>
    DuplicateIdentity,
    ConcurrencyConflict,
    /// <summary>
    /// Raised when two writes would consume the same Relationship.
    /// </summary>
    RelationshipConsumptionConflict,

    /// <summary>
    /// A defined-only Relationship instance whose Type and two interlocking
    /// participants already have a READ-tag effect (account-create.md §8.2;
    /// the §9 table's own "already established" row — refused, never
    /// shared).
    /// </summary>
    RelationshipAlreadyEstablished
}
