using Microsoft.EntityFrameworkCore;
using Pelveza.OperationalHistory.Persistence.Postgres;
using Pelveza.Persistence;
using Pelveza.Persistence.Postgres;

namespace Pelveza.InstallationBinding.Persistence.Postgres;

/// <summary>
/// The detail of one committed Binding Establishment: the occurrence that records it (whose id
/// is the binding reference) and the establishment transaction it belongs to.
/// </summary>
public sealed class BindingEstablishmentDetailRow
{
    public Guid OccurrenceId { get; set; }
    public string TransactionId { get; set; } = string.Empty;
}

/// <summary>
/// The binding_establishment_detail table. The binding authority writes it beside its occurrence,
/// outside the application's acceptance, so this module claims no effect.
/// </summary>
public sealed class InstallationBindingPersistenceModule : IPersistenceModule
{
    public void ConfigureModel(ModelBuilder modelBuilder) =>
        modelBuilder.Entity<BindingEstablishmentDetailRow>(e =>
        {
            e.ToTable("binding_establishment_detail");
            e.HasKey(x => x.OccurrenceId);
            e.Property(x => x.OccurrenceId).ValueGeneratedNever();
            e.Property(x => x.TransactionId).IsRequired();
            // One establishment per transaction, and each detail belongs to a recorded occurrence.
            e.HasIndex(x => x.TransactionId).IsUnique();
            e.HasOne<OccurrenceRow>().WithOne().HasForeignKey<BindingEstablishmentDetailRow>(x => x.OccurrenceId)
                .OnDelete(DeleteBehavior.Restrict);
        });

    public IReadOnlyList<PersistenceContribution> TryContribute(StateEffect effect) => [];
}
