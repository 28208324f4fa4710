using Microsoft.EntityFrameworkCore;
using Pelveza.Contracts;
using Pelveza.Kernel;
using Pelveza.Persistence.Postgres;

namespace Pelveza.ServiceHost.Desks;

/// <summary>
/// The desks table: every desk this installation has seen, with the administrator's decision.
/// A desk first seen is recorded <see cref="DeskStates.Pending"/>.
/// </summary>
public sealed class DeskRegistry(PelvezaDbContext db, IClock clock)
{
    /// <summary>The desk's row, recording it as pending when it was not known; IsNew when it was not.</summary>
    public async Task<(DeskRow Desk, bool IsNew)> SightAsync(string deskId, string name, byte[] subjectPublicKeyInfo, CancellationToken ct)
    {
        var desk = await db.Desks.AsNoTracking().SingleOrDefaultAsync(d => d.Id == deskId, ct);
        if (desk is not null) return (desk, false);

        var now = clock.UtcNow;
        desk = new DeskRow
        {
            Id = deskId,
            Name = name,
            SubjectPublicKeyInfo = subjectPublicKeyInfo,
            State = DeskStates.Pending,
            FirstSeenAt = now,
            LastSeenAt = now,
        };
        db.Desks.Add(desk);
        await db.SaveChangesAsync(ct);
        return (desk, true);
    }

    public async Task<IReadOnlyList<DeskRow>> ListAsync(CancellationToken ct) =>
        await db.Desks.AsNoTracking().OrderBy(d => d.FirstSeenAt).ToListAsync(ct);

    /// <summary>Records the decision (Approved or Blocked); null when no such desk is known.</summary>
    public async Task<DeskRow?> DecideAsync(string deskId, string state, Guid decidedBy, CancellationToken ct)
    {
        var desk = await db.Desks.SingleOrDefaultAsync(d => d.Id == deskId, ct);
        if (desk is null) return null;
        desk.State = state;
        desk.DecidedAt = clock.UtcNow;
        desk.DecidedBy = decidedBy;
        await db.SaveChangesAsync(ct);
        return desk;
    }

    public Task TouchAsync(string deskId, CancellationToken ct) =>
        db.Desks.Where(d => d.Id == deskId)
            .ExecuteUpdateAsync(s => s.SetProperty(d => d.LastSeenAt, clock.UtcNow), ct);
}
