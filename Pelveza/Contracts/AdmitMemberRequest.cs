/*
 * Carries a member id, display name and optional contact fields that default to null.
 */
namespace Pelveza.Contracts;

public sealed record AdmitMemberRequest(
    Guid SubjectMemberId,
    string DisplayName,
    string? Phone = null,
    string? Email = null,
    string? Address = null,
    string? ExternalMemberId = null);
