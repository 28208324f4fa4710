using Npgsql;

namespace Pelveza.ServiceHost;

/// <summary>
/// The host serves only as a least-privilege role: one that is not a superuser, cannot create
/// roles or databases, does not bypass row security, and cannot create objects in the schema.
/// An elevated credential refuses the start.
/// </summary>
public static class ConnectionRoleGuard
{
    public static void RequireLeastPrivilege(string connectionString)
    {
        using var connection = new NpgsqlConnection(connectionString);
        connection.Open();
        using var command = new NpgsqlCommand(
            "select r.rolname, r.rolsuper, r.rolcreaterole, r.rolcreatedb, r.rolbypassrls, " +
            "has_schema_privilege(current_user, 'public', 'CREATE') " +
            "from pg_roles r where r.rolname = current_user", connection);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
            throw new InvalidOperationException("The connection's role could not be read, so its privilege cannot be shown to be least.");

        var role = reader.GetString(0);
        var elevations = new[] { "superuser", "create role", "create database", "bypass row security", "create in schema public" }
            .Where((_, i) => reader.GetBoolean(i + 1))
            .ToList();
        if (elevations.Count > 0)
            throw new InvalidOperationException(
                $"The host connects as '{role}', which holds {string.Join(", ", elevations)}. The host serves only as a " +
                "least-privilege runtime role (pelveza_app); configure its connection and start again.");
    }
}
