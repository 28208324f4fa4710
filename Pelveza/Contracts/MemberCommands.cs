using System;

namespace Pelveza.Contracts;

/// <summary>A staff member updating a member's contact details, against the version the
/// form was opened on.</summary>
public sealed record UpdateMemberContactRequest(
    Guid MemberId,
    long ExpectedVersion,
    string? Phone,
    string? Email,
    string? Address,
    string? ExternalMemberId);

/// <summary>The result of a contact edit, given as a status: Accepted carries the updated
/// member; Unauthorized, NotFound, ConcurrencyConflict and Failed carry a reason.</summary>
public sealed record UpdateMemberContactResponse(string Status, MemberView? Member, string? Reason)
{
    /// <summary>
    /// Status is a plain string, so callers compare it against the exact literals these factories
    /// use; renaming one breaks every such comparison.
    /// </summary>
    public static UpdateMemberContactResponse Accepted(MemberView member) =>
        new("Accepted", member, null);
    /// <summary>
    /// A null reason falls back to a generic message, so Reason is never null for this status.
    /// </summary>
    public static UpdateMemberContactResponse Unauthorized(string? reason) =>
        new("Unauthorized", null, reason ?? "Not authorized to perform this operation.");
    public static UpdateMemberContactResponse NotFound() =>
        new("NotFound", null, "The member was not found.");
    /// <summary>
    /// The message tells the user the form was reloaded; the caller must reload the member's
    /// current version before retrying.
    /// </summary>
    public static UpdateMemberContactResponse ConcurrencyConflict() =>
        new("ConcurrencyConflict", null, "This member was changed by someone else. Reloaded.");
    public static UpdateMemberContactResponse Failed(string reason) =>
        new("Failed", null, reason);
}

/// <summary>The result of admitting a member, given as a status: Accepted carries the admitted
/// member; Unauthorized, Invalid, Refused and Failed carry a reason.</summary>
public sealed record AdmitMemberResponse(string Status, MemberView? Member, string? Reason)
{
    public static AdmitMemberResponse Accepted(MemberView member) =>
        new("Accepted", member, null);
    /// <summary>
    /// As with contact edits, a null reason is replaced by the generic message.
    /// </summary>
    public static AdmitMemberResponse Unauthorized(string? reason) =>
        new("Unauthorized", null, reason ?? "Not authorized to perform this operation.");
    /// <summary>
    /// Unlike Unauthorized, the reason here is passed through as given.
    /// </summary>
    public static AdmitMemberResponse Invalid(string reason) =>
        new("Invalid", null, reason);
    public static AdmitMemberResponse Refused(string reason) =>
        new("Refused", null, reason);
    public static AdmitMemberResponse Failed(string reason) =>
        new("Failed", null, reason);
}
