/*
 * Builds an Npgsql data source that runs SET ROLE to a validated role on each new physical
 * connection before use. The name is checked first because it is concatenated into the statement
 * unquoted.
 */
using System.Data.Common;
using System.Text.RegularExpressions;
using Npgsql;

namespace Pelveza.DatabaseMigrator
{
    /// <summary>
    /// Makes the session a migration acts as the schema owner, for every connection it
    /// opens.
    /// </summary>
    public static class OwnerRoleAssumption
    {
        /// <summary>
        /// Allows 1 to 63 characters, PostgreSQL's identifier length limit, starting with a
        /// lowercase letter; any name that would need quoting is rejected.
        /// </summary>
        private static readonly Regex PermittedRoleName = new(
            "^[a-z][a-z0-9_]{0,62}$", RegexOptions.Compiled);

        public static void ValidateRoleName(string role)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(role);
            if (!PermittedRoleName.IsMatch(role))
                throw new ArgumentException(
                    $"'{role}' is not an acceptable ownership role name. It must be a plain lowercase identifier.",
                    nameof(role));
        }

        public static NpgsqlDataSource DataSourceAssuming(string connectionString, string role)
        {
            ValidateRoleName(role);
            // Pooling is turned off, so every open creates a physical connection and the
            // initializer runs for it.
            var builder = new NpgsqlDataSourceBuilder(new NpgsqlConnectionStringBuilder(connectionString)
            {
                Pooling = false
            }.ConnectionString);
            // The sync and async initializers issue the same statement, so either open path gets
            // the role.
            builder.UsePhysicalConnectionInitializer(
                connection =>
                {
                    using var setRole = connection.CreateCommand();
                    setRole.CommandText = "SET ROLE " + role;
                    setRole.ExecuteNonQuery();
                },
                async connection =>
                {
                    await using var setRole = connection.CreateCommand();
                    setRole.CommandText = "SET ROLE " + role;
                    await setRole.ExecuteNonQueryAsync();
                });
            return builder.Build();
        }
    }
}
