using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Pelveza.Persistence;
using Pelveza.Persistence.Postgres;

namespace Pelveza.ServiceHost.FirstRun;

/// <summary>
/// A credential act under the authority Pelveza.DatabaseMigrator grants for it: <c>pelveza_credential_authority</c> is activated
/// for the act's role through Pelveza.PostgresBootstrap's fixed operation (called as <c>pelveza_credential_activation</c>, the only
/// role that may), the act runs over a store connected as that role, and the authority is relinquished
/// again whatever happened, so the role is dormant between acts (<see cref="AuthorityActivation"/>). Each
/// connection is the host's own with only the username changed.
/// </summary>
internal static class CredentialAuthority
{
    /// <param name="role">The role the act connects as.</param>
    /// <param name="operation">The switch pair's name: <c>pelveza_activate_{operation}()</c> and <c>pelveza_relinquish_{operation}()</c>.</param>
    /// <param name="refused">The act's answer when the authority could not be activated.</param>
    public static Task<T> RunAsync<T>(
        IServiceProvider services, string role, string operation,
        Func<PelvezaDbContext, IAuthoritativeStore, Task<T>> act, Func<string, T> refused)
    {
        var host = services.GetRequiredService<PelvezaDbContext>().Database.GetConnectionString()!;
        return AuthorityActivation.RunAsync(host, "pelveza_credential_activation", operation, async () =>
            {
                var options = new DbContextOptionsBuilder<PelvezaDbContext>();
                PostgresAuthoritativeStore.ConfigureOptions(options, AuthorityActivation.As(host, role));
                var contexts = new PelvezaContextFactory(options.Options, services.GetServices<IPersistenceModule>());
                await using var db = contexts.CreateDbContext();
                return await act(db, new PostgresAuthoritativeStore(db, contexts));
            },
            reason => refused($"The credential authority could not be activated, so nothing was written: {reason}"));
    }
}
