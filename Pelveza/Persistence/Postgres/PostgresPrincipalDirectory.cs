using Microsoft.EntityFrameworkCore;
using Pelveza.PrincipalCore;

namespace Pelveza.Persistence.Postgres;

/// <summary>
/// The durable principal directory the running process's management dispatch resolves a
/// presenting id against, against the live core's <see cref="PelvezaDbContext"/>.
/// </summary>
public sealed class PostgresPrincipalDirectory : IPrincipalDirectory
{
    private readonly PelvezaDbContext _db;

    public PostgresPrincipalDirectory(PelvezaDbContext db)
    {
        _db = db;
    }

    public Principal? Resolve(PrincipalId id)
    {
        // This read is untracked, like the credential reads, so the current stored row is
        // returned even if it was loaded on this context before.
        var row = _db.Principals.AsNoTracking().FirstOrDefault(p => p.Id == id.Value);
        if (row is null)
            return null;
        return new Principal(
            new PrincipalId(row.Id),
            Enum.Parse<PrincipalCategory>(row.Category),
            row.DisplayName,
            Enum.Parse<PrincipalRecognition>(row.Recognition));
    }
}
