using Microsoft.EntityFrameworkCore;

namespace Pelveza.Persistence.Postgres;

/// <summary>A fresh context over fixed options per call, as the host's context factory gives the store.</summary>
public sealed class PelvezaContextFactory(DbContextOptions<PelvezaDbContext> options, IEnumerable<IPersistenceModule> modules)
    : IDbContextFactory<PelvezaDbContext>
{
    public PelvezaDbContext CreateDbContext() => new(options, modules);
}
