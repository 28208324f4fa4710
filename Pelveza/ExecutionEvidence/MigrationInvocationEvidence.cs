namespace Pelveza.ExecutionEvidence;

/// <summary>The outcome of one invocation of the migration step, recorded against that
/// invocation's own token: how far the run got, which identities the server reported, the
/// backend processes involved, and the applied-migration counts before and after.
/// `Outcome` is one of `Migrated`, `RefusedBeforeDdl`, `Unreached` or `Failed`.</summary>
public sealed record MigrationInvocationEvidence(
    string Invocation,
    bool DeploymentReached,
    bool ClusterIdentityVerified,
    bool MigrationConnectionEstablished,
    bool DdlExecuted,
    string CurrentUser,
    string SessionUser,
    int IdentityBackendPid,
    int DdlConnectionBackendPid,
    bool SameConnection,
    bool OwnerRoleAssumptionVerified,
    int AppliedBefore,
    int AppliedAfter,
    string Outcome
)
{
    /// <summary>
    /// Family and the outcome strings are persisted in file names and JSON, so renaming any of them
    /// splits old records from new ones.
    /// </summary>
    public const string Family = "migration";
    public const string Migrated = "Migrated";
    public const string RefusedBeforeDdl = "RefusedBeforeDdl";
    public const string Unreached = "Unreached";
    public const string Failed = "Failed";
}

/// <summary>The outcome of one invocation of the authority step: the act it received, the
/// account and SID the process ran under, the identity the server reported, whether membership
/// was present before and after the operation, and what the operation reported.</summary>
public sealed record AuthorityInvocationEvidence(
    string Invocation,
    string ReceivedAct,
    string ProcessAccount,
    string ProcessSid,
    string ServerIdentity,
    bool MembershipBefore,
    string OperationResult,
    bool MembershipAfter,
    bool SelfTerminated
)
{
    public const string Family = "authority";
    public const string Activate = "activate";
    public const string Relinquish = "relinquish";
    /// <summary>
    /// Recorded as ReceivedAct when no act was supplied, distinct from the two real acts.
    /// </summary>
    public const string NoAct = "(none)";
}

/// <summary>The outcome of one run of the recovery enrolment, recorded against that run's own
/// invocation key, with a detail text describing what was found.</summary>
public sealed record RecoveryEnrolmentInvocationEvidence(
    string Invocation,
    string Outcome,
    string Detail
)
{
    /// <summary>
    /// Failed repeats the migration record's spelling, so readers matching on the text alone cannot
    /// tell the families apart without the file name.
    /// </summary>
    public const string Family = "recovery-enrolment";
    public const string Enrolled = "Enrolled";
    public const string Converged = "Converged";
    public const string Conflict = "Conflict";
    public const string Failed = "Failed";
}
