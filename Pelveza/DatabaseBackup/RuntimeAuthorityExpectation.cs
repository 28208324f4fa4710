namespace Pelveza.DatabaseBackup;

/// <summary>
/// The frozen runtime authority (MATRIX.md): per table in schema public, the privileges the runtime role
/// <c>pelveza_app</c> holds, and no others. The migrator converges the role onto it and the restore
/// check verifies a restored database against it, so both read this one table.
/// </summary>
public static class RuntimeAuthorityExpectation
{
    /// <summary>
    /// The verbs compared, in the order of the privilege check's columns: SELECT, INSERT, UPDATE, DELETE.
    /// </summary>
    public static readonly IReadOnlyList<string> AllVerbs = new[] { "SELECT", "INSERT", "UPDATE", "DELETE" };

    /// <summary>
    /// Keyed by the table's name as the catalog holds it (<c>relname</c>, unquoted); in SQL each name is
    /// written quoted, which keeps the mixed case of <c>__EFMigrationsHistory</c>. An empty list means no
    /// access at all.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> Grants = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["__EFMigrationsHistory"] = new[] { "SELECT" },
        ["locations"] = new[] { "SELECT", "INSERT", "UPDATE" },
        ["resources"] = new[] { "SELECT", "INSERT", "UPDATE" },
        ["items"] = new[] { "SELECT", "INSERT", "UPDATE" },
        ["occurrences"] = new[] { "SELECT", "INSERT" },
        ["acquisition_orders"] = new[] { "SELECT", "INSERT", "UPDATE" },
        ["members"] = new[] { "SELECT", "INSERT", "UPDATE" },
        ["loans"] = new[] { "SELECT", "INSERT", "UPDATE" },
        ["reservations"] = new[] { "SELECT", "INSERT", "DELETE" },
        ["holds"] = new[] { "SELECT", "INSERT", "DELETE" },
        ["charges"] = new[] { "SELECT", "INSERT", "DELETE" },
        ["principals"] = new[] { "SELECT", "INSERT", "UPDATE" },
        ["standing_assignments"] = new[] { "SELECT", "INSERT", "DELETE" },
        ["institutional_configuration"] = new[] { "SELECT", "INSERT", "UPDATE" },
        ["reconstitution_boundary"] = new[] { "SELECT", "INSERT", "UPDATE" },
        ["passphrase_verifiers"] = new[] { "SELECT", "UPDATE" },
        ["system_verification_keys"] = new[] { "SELECT", "UPDATE" },
        ["recovery_verifiers"] = Array.Empty<string>(),
        // No runtime grant on binding-authority-owned tables: a serving application
        // neither reads nor writes the institution out of which the founding member
        // is made.
        ["binding_establishment_detail"] = Array.Empty<string>(),
        // The Enterprise mark: the compiled constants of a deliberately built release carry
        // no edition datum, so the mark is the only non-forgeable basis on which the health
        // endpoint may answer Enterprise. It is written once, by the migrator.
        ["edition_marks"] = Array.Empty<string>(),
        ["desks"] = new[] { "SELECT", "INSERT", "UPDATE" },
    };
}
