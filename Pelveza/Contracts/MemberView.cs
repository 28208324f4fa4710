/*
 * Immutable member data with value equality; omitted contact fields stay null.
 */
using System;

namespace Pelveza.Contracts;

public sealed record MemberView(
    Guid Id,
    string DisplayName,
    string Status,
    long Version,
    string? Phone = null,
    string? Email = null,
    string? Address = null,
    string? ExternalMemberId = null);
