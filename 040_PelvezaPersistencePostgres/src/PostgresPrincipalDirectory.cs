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
        // This read is tracked, unlike the credential reads, so a row already loaded on this
        // context is returned as first loaded.
        var row = _db.Principals.FirstOrDefault(p => p.Id == id.Value);
        if (row is null)
            return null;
        return new Principal(
            new PrincipalId(row.Id),
            Enum.Parse<PrincipalCategory>(row.Category),
            row.DisplayName,
            Enum.Parse<PrincipalRecognition>(row.Recognition));
    }
}
