using Pelveza.Kernel;

namespace Pelveza.Circulation;

/// <summary>A stable identity for a member.</summary>
public readonly record struct MemberId(Guid Value)
{
    /// <summary>A fresh member identity.</summary>
    public static MemberId New() => new(Guid.NewGuid());

    /// <inheritdoc />
    public override string ToString() => Value.ToString();
}

/// <summary>
/// A person the library lends to.
///
/// <para>
/// The member is the actor half of the circulation context: someone who may hold
/// a copy out for a term. Its state is small by design — a name, a way to be
/// reached, and whether the library may still lend to them — because the context
/// owns the relationship (the loan, the hold), not the profile around the person.
/// </para>
/// </summary>
public sealed class Member
{
    /// <summary>The member's identity.</summary>
    public MemberId Id { get; }

    /// <summary>The single operative identity of the person — name or chosen handle.</summary>
    public string DisplayName { get; }

    /// <summary>How the library reaches the person by telephone, when known.</summary>
    public string? Phone { get; }

    /// <summary>How the library reaches the person by email, when known.</summary>
    public string? Email { get; }

    /// <summary>Where the member may be reached by post, when known.</summary>
    public string? Address { get; }

    /// <summary>An identifier from the person's own originating institution, when one exists.</summary>
    public string? ExternalMemberId { get; }

    /// <summary>Whether the member may currently hold a copy out.</summary>
    public MemberStatus Status { get; }

    /// <summary>The member's concurrency token, advanced by every mutation.</summary>
    public VersionToken Version { get; }

    /// <summary>
    /// The constructor stays private so callers must go through Admit, UpdateContact or Rehydrate,
    /// each of which fixes how the fields are filled.
    /// </summary>
    private Member(
        MemberId id,
        string displayName,
        string? phone,
        string? email,
        string? address,
        string? externalMemberId,
        MemberStatus status,
        VersionToken version)
    {
        Id = id;
        DisplayName = displayName;
        Phone = phone;
        Email = email;
        Address = address;
        ExternalMemberId = externalMemberId;
        Status = status;
        Version = version;
    }

    /// <summary>
    /// Admit a new member.
    ///
    /// <para>
    /// This behaviour checks only the inputs it owns — that the display name is
    /// present, whitespace-trimmed. Uniqueness of an institution-managed
    /// identifier, and anything beyond a name the caller does not yet know, is
    /// settled upstream: the library holds only what the caller opts to record,
    /// and a blank optional attribute is stored as <c>null</c> rather than an
    /// empty string.
    /// </para>
    /// </summary>
    public static Result<Member> Admit(
        MemberId id,
        string displayName,
        string? phone = null,
        string? email = null,
        string? address = null,
        string? externalMemberId = null)
    {
        // A null name is treated as empty so that both cases fail through the same length check
        // instead of throwing.
        displayName = (displayName ?? string.Empty).Trim();
        if (displayName.Length == 0)
            return Result.Failure<Member>(MemberErrors.DisplayNameRequired);

        // Every new member starts as Active with the initial version, whatever the caller knows
        // about them.
        return Result.Success(new Member(
            id,
            displayName,
            Normalize(phone),
            Normalize(email),
            Normalize(address),
            Normalize(externalMemberId),
            MemberStatus.Active,
            VersionToken.Initial));
    }

    /// <summary>Revise a member's contact attributes.</summary>
    public Result<Member> UpdateContact(
        string? phone,
        string? email,
        string? address,
        string? externalMemberId,
        VersionToken expected)
    {
        // Every attribute passed replaces the stored one, so passing null clears that contact
        // detail rather than keeping it.
        return Result.Success(new Member(
            Id,
            DisplayName,
            Normalize(phone),
            Normalize(email),
            Normalize(address),
            Normalize(externalMemberId),
            Status,
            expected.Next()));
    }

    /// <summary>
    /// Rebuild a member from its stored row without re-running the admission rules.
    ///
    /// <para>
    /// Used only by the persistence context to load state admitted long ago;
    /// reaching back through <see cref="Admit"/> would be backwards and could
    /// re-reject data the institution legitimately recorded before a rule moved.
    /// </para>
    /// </summary>
    public static Member Rehydrate(
        MemberId id,
        string displayName,
        string? phone,
        string? email,
        string? address,
        string? externalMemberId,
        MemberStatus status,
        VersionToken version) =>
        new(id, displayName, phone, email, address, externalMemberId, status, version);

    /// <summary>
    /// Trimming happens before the emptiness test, so a whitespace-only value like "  " is stored
    /// as null and never as an empty string.
    /// </summary>
    private static string? Normalize(string? value)
    {
        value = value?.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }
}

/// <summary>The standing of a member with the library.</summary>
public enum MemberStatus
{
    /// <summary>The member may hold copies out.</summary>
    Active = 0
}

/// <summary>The typed refusals the member behaviours report.</summary>
public static class MemberErrors
{
    /// <summary>The member has no display name.</summary>
    public static readonly Kernel.Error DisplayNameRequired = new(
        "member.display_name_required",
        "A member display name is required.");
}
