using Npgsql;

namespace Pelveza.Persistence.Postgres;

/// <summary>
/// An act under one of the installation's authorities, the way DatabaseBackup's BackupOperation runs a backup: the
/// authority is activated through Pelveza.PostgresBootstrap's fixed operation <c>pelveza_activate_{operation}()</c>, called as its
/// activation role (the only role that may call it), the act runs, and <c>pelveza_relinquish_{operation}()</c>
/// returns the act's role to dormant whatever happened. Every connection is the given one with only the
/// username changed.
/// </summary>
public static class AuthorityActivation
{
    /// <param name="notActivated">The act's answer, from the reason, when the authority could not be activated.</param>
    public static async Task<T> RunAsync<T>(
        string connectionString, string activationRole, string operation, Func<Task<T>> act, Func<string, T> notActivated)
    {
        try
        {
            await SwitchAsync(As(connectionString, activationRole), $"SELECT pelveza_activate_{operation}()");
        }
        catch (Exception exception) when (exception is NpgsqlException or InvalidOperationException)
        {
            return notActivated(exception.Message);
        }

        try
        {
            return await act();
        }
        finally
        {
            await SwitchAsync(As(connectionString, activationRole), $"SELECT pelveza_relinquish_{operation}()");
        }
    }

    /// <summary><paramref name="connectionString"/> signing in as <paramref name="role"/>.</summary>
    public static string As(string connectionString, string role) =>
        new NpgsqlConnectionStringBuilder(connectionString) { Username = role }.ConnectionString;

    private static async Task SwitchAsync(string connectionString, string sql)
    {
        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }
}
