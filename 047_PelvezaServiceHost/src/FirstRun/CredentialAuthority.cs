using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Pelveza.Persistence;
using Pelveza.Persistence.Postgres;

namespace Pelveza.ServiceHost.FirstRun;

/// <summary>
/// A credential act under the authority 018 grants for it: <c>pelveza_credential_authority</c> is activated
/// for the act's role through 041's fixed operation (called as <c>pelveza_credential_activation</c>, the only
/// role that may), the act runs over a store connected as that role, and the authority is relinquished
/// again whatever happened, so the role is dormant between acts. Each connection is the host's own with
/// only the username changed.
/// </summary>
internal static class CredentialAuthority
{
    /// <param name="role">The role the act connects as.</param>
    /// <param name="operation">The switch pair's name: <c>pelveza_activate_{operation}()</c> and <c>pelveza_relinquish_{operation}()</c>.</param>
    /// <param name="refused">The act's answer when the authority could not be activated.</param>
    public static async Task<T> RunAsync<T>(
        IServiceProvider services, string role, string operation,
        Func<PelvezaDbContext, IAuthoritativeStore, Task<T>> act, Func<string, T> refused)
    {
        var host = services.GetRequiredService<PelvezaDbContext>().Database.GetConnectionString()!;
        try
        {
            await SwitchAsync(host, $"SELECT pelveza_activate_{operation}()");
        }
        catch (Exception exception) when (exception is NpgsqlException or InvalidOperationException)
        {
            return refused($"The credential authority could not be activated, so nothing was written: {exception.Message}");
        }

        try
        {
            var options = new DbContextOptionsBuilder<PelvezaDbContext>();
            PostgresAuthoritativeStore.ConfigureOptions(options, As(host, role));
            var contexts = new Contexts(() => new PelvezaDbContext(options.Options, services.GetServices<IPersistenceModule>()));
            await using var db = contexts.CreateDbContext();
            return await act(db, new PostgresAuthoritativeStore(db, contexts));
        }
        finally
        {
            await SwitchAsync(host, $"SELECT pelveza_relinquish_{operation}()");
        }
    }

    private static async Task SwitchAsync(string host, string sql)
    {
        await using var connection = new NpgsqlConnection(As(host, "pelveza_credential_activation"));
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }

    private static string As(string connectionString, string role) =>
        new NpgsqlConnectionStringBuilder(connectionString) { Username = role }.ConnectionString;

    private sealed class Contexts(Func<PelvezaDbContext> create) : IDbContextFactory<PelvezaDbContext>
    {
        public PelvezaDbContext CreateDbContext() => create();
    }
}
