using Pelveza.Persistence.Postgres;
using Pelveza.Composition;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Pelveza.ServiceHost;

// Design-time DbContext for EF Core migration generation. The supported
// migration path is the Pelveza.DatabaseMigrator tool, which applies
// migrations itself.
//
// The design-time connection string only satisfies the shape EF Core
// requires: BlockDesignTimeConnectionInterceptor rejects any database
// connection opening. Migration command generation does not need a
// database connection.
public sealed class PelvezaMigratorDbContextFactory : IDesignTimeDbContextFactory<PelvezaDbContext>
{
    /// <summary>
    /// Called by the EF Core design-time tools, not by the running service.
    /// </summary>
    public PelvezaDbContext CreateDbContext(string[] args)
    {
        // The .invalid name is reserved and never resolves, so this string cannot reach a real
        // server even without the interceptor.
        var options = new DbContextOptionsBuilder<PelvezaDbContext>()
            .UseNpgsql("Host=design-time.invalid;Database=pelveza_dev;Username=pelveza_migrator")
            .AddInterceptors(new BlockDesignTimeConnectionInterceptor())
            .Options;
        // Uses the same module set as the runtime, so generated migrations reflect the full model.
        return new PelvezaDbContext(options, PersistenceComposition.Modules());
    }
}

/// <summary>
/// Both the sync and the async hooks throw, because EF Core can open a connection through either
/// path.
/// </summary>
sealed class BlockDesignTimeConnectionInterceptor : DbConnectionInterceptor
{
    public override InterceptionResult ConnectionOpening(
        System.Data.Common.DbConnection connection,
        ConnectionEventData eventData,
        InterceptionResult result) => throw new InvalidOperationException(Message);

    public override ValueTask<InterceptionResult> ConnectionOpeningAsync(
        System.Data.Common.DbConnection connection,
        ConnectionEventData eventData,
        InterceptionResult result,
        CancellationToken cancellationToken = default) =>
        throw new InvalidOperationException(Message);

    const string Message =
        "The design-time DbContext factory must not open a database " +
        "connection. Apply migrations with the Pelveza.DatabaseMigrator " +
        "tool, not 'dotnet ef database update'.";
}
