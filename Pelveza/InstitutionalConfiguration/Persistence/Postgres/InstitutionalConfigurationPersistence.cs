using Microsoft.EntityFrameworkCore;
using Pelveza.Kernel;
using Pelveza.Persistence;
using Pelveza.Persistence.Postgres;

namespace Pelveza.InstitutionalConfiguration.Persistence.Postgres;

/// <summary>
/// The one institutional configuration row (Id is always 1): the institution's name, loan
/// period and fine rules, and the row's version.
/// </summary>
public sealed class InstitutionalConfigurationRow
{
    public const int SingleRowId = 1;

    public int Id { get; set; } = SingleRowId;
    public string InstitutionName { get; set; } = string.Empty;
    public int LoanPeriodDays { get; set; }
    public decimal FinePerDay { get; set; }
    public int FineGraceDays { get; set; }
    public decimal FineMaximumPerLoan { get; set; }
    public long Version { get; set; }
}

/// <summary>
/// The institutional_configuration table and the effect that sets it. The first setting (from
/// the initial version) inserts the row; every later one supersedes it at the version the caller
/// read, so a stale setting is refused.
/// </summary>
public sealed class InstitutionalConfigurationPersistenceModule : IPersistenceModule
{
    public void ConfigureModel(ModelBuilder modelBuilder) =>
        modelBuilder.Entity<InstitutionalConfigurationRow>(e =>
        {
            e.ToTable("institutional_configuration", static t =>
                t.HasCheckConstraint("ck_institutional_configuration_single_row", "\"Id\" = 1"));
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).ValueGeneratedNever();
            e.Property(x => x.InstitutionName).IsRequired();
            e.Property(x => x.Version).IsConcurrencyToken();
        });

    public IReadOnlyList<PersistenceContribution> TryContribute(StateEffect effect)
    {
        if (effect is not SetInstitutionalConfigurationEffect set)
            return [];
        var row = new InstitutionalConfigurationRow
        {
            InstitutionName = set.InstitutionName, LoanPeriodDays = set.LoanPeriodDays, FinePerDay = set.FinePerDay,
            FineGraceDays = set.FineGraceDays, FineMaximumPerLoan = set.FineMaximumPerLoan, Version = set.NewVersion,
        };
        return set.ExpectedVersion == VersionToken.Initial.Value
            ? [new AddTrackedRow(row)]
            :
            [
                new CompareAndSupersedeRow(row,
                    [
                        nameof(row.InstitutionName), nameof(row.LoanPeriodDays), nameof(row.FinePerDay),
                        nameof(row.FineGraceDays), nameof(row.FineMaximumPerLoan),
                    ],
                    nameof(row.Version), set.ExpectedVersion),
            ];
    }
}

/// <summary>
/// The institution's configuration as recorded, or the initial default while none is.
/// </summary>
public sealed class PostgresInstitutionalConfigurationStore : IInstitutionalConfigurationStore
{
    private readonly PelvezaDbContext _db;

    public PostgresInstitutionalConfigurationStore(PelvezaDbContext db)
    {
        _db = db;
    }

    public async Task<InstitutionalConfiguration> GetAsync(CancellationToken ct = default)
    {
        var row = await _db.Set<InstitutionalConfigurationRow>().AsNoTracking().FirstOrDefaultAsync(ct);
        return row is null
            ? InstitutionalConfiguration.Initial()
            : InstitutionalConfiguration.Rehydrate(row.InstitutionName, row.LoanPeriodDays, row.FinePerDay,
                row.FineGraceDays, row.FineMaximumPerLoan, new VersionToken(row.Version));
    }
}
