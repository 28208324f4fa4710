using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelveza.DatabaseBackup;

/// <summary>
/// One activation/relinquish pair owned by a trusted authority.
/// </summary>
/// <param name="Name">Function name.</param>
/// <param name="Owner">Authority expected to own it.</param>
/// <param name="ExecuteGrantee">Role expected to execute it.</param>
public sealed record SubstrateFunction(string Name, string Owner, string ExecuteGrantee);

/// <summary>
/// The activation/relinquish substrate the pelveza schema must provide.
/// </summary>
public static class InstallationSubstrate
{
    /// <summary>The required search_path.</summary>
    public const string RequiredSearchPath = "pg_catalog";

    /// <summary>
    /// The pairs.
    /// </summary>
    public static readonly IReadOnlyList<SubstrateFunction> Functions = new[]
    {
        new SubstrateFunction(
            "pelveza_activate_migration", "pelveza_migration_authority", "pelveza_migration_activation"),
        new SubstrateFunction(
            "pelveza_relinquish_migration", "pelveza_migration_authority", "pelveza_migration_activation"),
        new SubstrateFunction(
            "pelveza_activate_binding", "pelveza_binding_grantor", "pelveza_binding_activation"),
        new SubstrateFunction(
            "pelveza_relinquish_binding", "pelveza_binding_grantor", "pelveza_binding_activation"),
        new SubstrateFunction(
            "pelveza_activate_system_key_enrolment", "pelveza_system_key_grantor", "pelveza_system_key_activation"),
        new SubstrateFunction(
            "pelveza_relinquish_system_key_enrolment", "pelveza_system_key_grantor", "pelveza_system_key_activation"),
        new SubstrateFunction(
            "pelveza_activate_credential_establishment", "pelveza_credential_grantor", "pelveza_credential_activation"),
        new SubstrateFunction(
            "pelveza_relinquish_credential_establishment", "pelveza_credential_grantor", "pelveza_credential_activation"),
        new SubstrateFunction(
            "pelveza_activate_credential_issuance", "pelveza_credential_grantor", "pelveza_credential_activation"),
        new SubstrateFunction(
            "pelveza_relinquish_credential_issuance", "pelveza_credential_grantor", "pelveza_credential_activation"),
        new SubstrateFunction(
            "pelveza_activate_backup", "pelveza_backup_grantor", "pelveza_backup_activation"),
        new SubstrateFunction(
            "pelveza_relinquish_backup", "pelveza_backup_grantor", "pelveza_backup_activation"),
    };

    /// <summary>Every function name, as a quick membership set.</summary>
    public static IReadOnlySet<string> FunctionNames =>
        Functions.Select(f => f.Name).ToHashSet(StringComparer.Ordinal);
}
