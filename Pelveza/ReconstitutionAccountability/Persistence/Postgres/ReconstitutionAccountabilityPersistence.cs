using Microsoft.EntityFrameworkCore;
using Pelveza.OperationalHistory;
using Pelveza.OperationalHistory.Persistence.Postgres;
using Pelveza.Persistence;
using Pelveza.Persistence.Postgres;

namespace Pelveza.ReconstitutionAccountability.Persistence.Postgres;

/// <summary>
/// The one current-boundary row (Id is always 1): the declaration occurrence that governs the
/// boundary, referenced with its type so only a declaration can govern.
/// </summary>
public sealed class ReconstitutionBoundaryRow
{
    public int Id { get; set; }
    public Guid GoverningOccurrenceId { get; set; }
    public string GoverningOccurrenceType { get; set; } = ReconstitutionBoundaryDeclaration.OccurrenceType;
}

/// <summary>
/// The reconstitution_boundary table and the declaration effect: each declaration makes its
/// occurrence the governing one, inserting the row the first time and replacing the reference
/// after. The declarations themselves stay in the occurrences table.
/// </summary>
public sealed class ReconstitutionAccountabilityPersistenceModule : IPersistenceModule
{
    public void ConfigureModel(ModelBuilder modelBuilder) =>
        modelBuilder.Entity<ReconstitutionBoundaryRow>(e =>
        {
            e.ToTable("reconstitution_boundary", static t =>
            {
                t.HasCheckConstraint("ck_reconstitution_boundary_single_row", "\"Id\" = 1");
                t.HasCheckConstraint("ck_reconstitution_boundary_declaration",
                    $"\"GoverningOccurrenceType\" = '{ReconstitutionBoundaryDeclaration.OccurrenceType}'");
            });
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).ValueGeneratedNever();
            e.Property(x => x.GoverningOccurrenceType).IsRequired();
            e.HasOne<OccurrenceRow>().WithMany()
                .HasForeignKey(x => new { x.GoverningOccurrenceId, x.GoverningOccurrenceType })
                .HasPrincipalKey(o => new { o.Id, o.Type })
                .OnDelete(DeleteBehavior.Restrict);
        });

    /// <summary>
    /// Runs after the flush, so the declaration's occurrence, written in the same outcome, is
    /// already there for the reference.
    /// </summary>
    public IReadOnlyList<PersistenceContribution> TryContribute(StateEffect effect) => effect switch
    {
        DeclareReconstitutionBoundaryEffect declare =>
        [
            new PostFlushCommand(
                $"""
                INSERT INTO reconstitution_boundary ("Id", "GoverningOccurrenceId", "GoverningOccurrenceType")
                VALUES (1, {declare.GoverningOccurrenceId.Value}, {ReconstitutionBoundaryDeclaration.OccurrenceType})
                ON CONFLICT ("Id") DO UPDATE SET "GoverningOccurrenceId" = EXCLUDED."GoverningOccurrenceId"
                """),
        ],
        _ => [],
    };
}

/// <summary>
/// The boundary's declarations, read from the occurrences table, and the one that governs now.
/// </summary>
public sealed class PostgresReconstitutionBoundaryStore : IReconstitutionBoundaryStore
{
    private readonly PelvezaDbContext _db;

    public PostgresReconstitutionBoundaryStore(PelvezaDbContext db)
    {
        _db = db;
    }

    /// <summary>The governing declaration, or null while none has been made.</summary>
    public async Task<Occurrence?> GetCurrentAsync(CancellationToken ct = default)
    {
        var row = await _db.Set<ReconstitutionBoundaryRow>().AsNoTracking()
            .Join(_db.Occurrences.AsNoTracking(), b => b.GoverningOccurrenceId, o => o.Id, (_, o) => o)
            .FirstOrDefaultAsync(ct);
        return row?.ToOccurrence();
    }

    /// <summary>The declaration with this id, or null when no declaration has it.</summary>
    public async Task<Occurrence?> GetDeclarationAsync(OccurrenceId id, CancellationToken ct = default)
    {
        var row = await _db.Occurrences.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id.Value && x.Type == ReconstitutionBoundaryDeclaration.OccurrenceType, ct);
        return row?.ToOccurrence();
    }

    /// <summary>Every declaration, oldest first.</summary>
    public async Task<IReadOnlyList<Occurrence>> GetHistoryAsync(CancellationToken ct = default) =>
        (await _db.Occurrences.AsNoTracking()
            .Where(x => x.Type == ReconstitutionBoundaryDeclaration.OccurrenceType)
            .OrderBy(x => x.OccurredAt).ToListAsync(ct))
        .Select(OccurrenceRows.ToOccurrence).ToList();
}
