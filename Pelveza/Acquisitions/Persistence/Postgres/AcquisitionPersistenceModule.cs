using Microsoft.EntityFrameworkCore;
using Pelveza.Kernel;
using Pelveza.Persistence;
using Pelveza.Persistence.Postgres;

namespace Pelveza.Acquisitions.Persistence.Postgres;

/// <summary>
/// The acquisition orders' table and the two effects that write it: a placed order is inserted,
/// and a receipt or cancellation supersedes the row at the version the caller read.
/// </summary>
public sealed class AcquisitionPersistenceModule : IPersistenceModule
{
    public void ConfigureModel(ModelBuilder modelBuilder) =>
        modelBuilder.Entity<AcquisitionOrderRow>(e =>
        {
            e.ToTable("acquisition_orders", static t =>
                t.HasCheckConstraint("ck_acquisition_orders_status", "\"Status\" IN ('Ordered', 'PartiallyReceived', 'Received', 'Cancelled')"));
            e.HasKey(x => x.Id);
            e.Property(x => x.Reference).IsRequired();
            // The reference is the order's business key (a repeat answers DuplicateReference).
            e.HasIndex(x => x.Reference).IsUnique();
            e.Property(x => x.Supplier).IsRequired();
            e.Property(x => x.Status).IsRequired();
            e.Property(x => x.Version).IsConcurrencyToken();
        });

    public IReadOnlyList<PersistenceContribution> TryContribute(StateEffect effect) => effect switch
    {
        CreateAcquisitionOrderEffect create => [new AddTrackedRow(ToRow(create.Order))],
        // Reference, supplier, resource and quantity ordered are fixed when the order is placed.
        UpdateAcquisitionOrderEffect update =>
        [
            new CompareAndSupersedeRow(ToRow(update.Order),
                [nameof(AcquisitionOrderRow.QuantityReceived), nameof(AcquisitionOrderRow.Status)],
                nameof(AcquisitionOrderRow.Version), update.ExpectedVersion.Value),
        ],
        _ => [],
    };

    internal static AcquisitionOrderRow ToRow(AcquisitionOrder o) => new()
    {
        Id = o.Id.Value, Reference = o.Reference, Supplier = o.Supplier, ResourceId = o.ResourceId.Value,
        QuantityOrdered = o.QuantityOrdered, QuantityReceived = o.QuantityReceived,
        Status = o.Status.ToString(), Version = o.Version.Value,
    };
}
