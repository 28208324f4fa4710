namespace Pelveza.Contracts;

/// <summary>
/// Wire-level request for `accounts.administrative-issue-credential`.
/// </summary>
public sealed record IssueHumanCredentialRequest(
    Guid SubjectPrincipalId,
    string NewPassphrase);
