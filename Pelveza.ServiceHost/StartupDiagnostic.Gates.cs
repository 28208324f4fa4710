using Microsoft.EntityFrameworkCore;
using Pelveza.Authorization;
using Pelveza.Composition;
using Pelveza.Persistence.Postgres;

namespace Pelveza.ServiceHost;

// The checks behind the start's gates. Each refuses with an InvalidOperationException whose text
// names the administrator's next action, which is the text the gate records.
public static partial class StartupDiagnostic
{
    /// <summary>
    /// The authoritative database answers and its schema is current: every migration this build
    /// carries has been applied by the migrator. The host never applies one itself.
    /// </summary>
    public static async Task RequireAuthoritativeStoreAsync(string connectionString)
    {
        var options = new DbContextOptionsBuilder<PelvezaDbContext>();
        PostgresAuthoritativeStore.ConfigureOptions(options, connectionString);
        await using var db = new PelvezaDbContext(options.Options, PersistenceComposition.Modules());
        if (!await db.Database.CanConnectAsync())
            throw new InvalidOperationException(
                "The authoritative database could not be reached. Check that PostgreSQL is running and that this host's connection names it, then start again.");

        var pending = (await db.Database.GetPendingMigrationsAsync()).ToList();
        if (pending.Count > 0)
            throw new InvalidOperationException(
                $"The authoritative database's schema is not current: {pending.Count} migration(s) are not applied ({string.Join(", ", pending)}). Run the database migrator, then start again.");
    }

    /// <summary>A host that does not hold the writer admission does not serve.</summary>
    public static void RequireWriterAdmission(AuthoritativeWriterAdmission admission)
    {
        if (!admission.Admitted)
            throw new InvalidOperationException(
                "Another Pelveza host already holds this database's writer admission; a second installation shall not enter authoritative operation against it. Stop the other host, then start again.");
    }

    /// <summary>
    /// Warms what every authorization reads: the protected-act catalog, and the model and queries
    /// that resolve a principal and its standing assignments, so the first request does not pay for
    /// building them. Nothing is cached per principal, so one pass through each query is the warming.
    /// </summary>
    public static async Task WarmAuthoritativeStateAsync(WebApplication app)
    {
        using var scope = app.Services.CreateScope();
        _ = scope.ServiceProvider.GetRequiredService<IProtectedActCatalog>().All();
        var db = scope.ServiceProvider.GetRequiredService<PelvezaDbContext>();
        var directory = scope.ServiceProvider.GetRequiredService<Pelveza.PrincipalCore.IPrincipalDirectory>();
        var standing = scope.ServiceProvider.GetRequiredService<IStandingAuthoritySource>();
        var principal = new Pelveza.PrincipalCore.PrincipalId(
            await db.Principals.AsNoTracking().Select(p => p.Id).FirstOrDefaultAsync());
        _ = directory.Resolve(principal);
        _ = standing.For(principal);
    }
}
