namespace Pelveza.DatabaseMigrator;

/// <summary>
/// Who a migration session is, as the server reports it: the role it acts as, the role it signed in as,
/// the database, the server's version (empty where not read) and the backend process (zero where not read).
/// </summary>
public sealed record ServerIdentity(
    string CurrentUser,
    string SessionUser,
    string CurrentDatabase,
    string ServerVersion,
    int BackendPid);

/// <summary>
/// What one migration session acted as before and after it migrated, and where.
/// </summary>
public sealed record MigrationSessionEvidence(
    string CurrentUserBefore,
    string CurrentUserAfter,
    string SessionUser,
    string CurrentDatabase);
