namespace Pelveza.ExecutionEvidence;

/// <summary>The single ordinary relation whose presence and row count witness whether a migration
/// ran at all.</summary>
public static class MigrationHistory
{
    /// <summary>
    /// The quoted name keeps its mixed case; unquoted, PostgreSQL would fold it to lower case and
    /// miss the table.
    /// </summary>
    public const string Relation = "public.\"__EFMigrationsHistory\"";

    /// <summary>
    /// to_regclass yields null rather than an error when the relation is absent, so this query is
    /// safe before any migration has run.
    /// </summary>
    public const string ExistsSql =
        "select to_regclass('" + Relation + "') is not null";

    public const string CountSql = "select count(*) from " + Relation;
}
