using Pelveza.Persistence.Postgres;
using Microsoft.EntityFrameworkCore;

namespace Pelveza.ServiceHost;

// ADR-010 §9.2: the unauthenticated readiness surface reports operational
// availability only; it shall not disclose authoritative institutional
// contents and shall not be a domain route.
public static class ServiceReadiness
{
    public static async Task<bool> CanReachAuthoritativeStoreAsync(
        PelvezaDbContext db, CancellationToken ct = default)
    {
        // Any failure, cancellation included, reports as unreachable. No exception text reaches
        // the readiness response.
        try
        {
            return await db.Database.CanConnectAsync(ct);
        }
        catch
        {
            return false;
        }
    }
}
