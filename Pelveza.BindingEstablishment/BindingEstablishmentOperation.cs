using Microsoft.EntityFrameworkCore;
using Npgsql;
using Pelveza.Composition;
using Pelveza.Deployment;
using Pelveza.InstallationBinding.Persistence.Postgres;
using Pelveza.InstitutionalConfiguration.Persistence.Postgres;
using Pelveza.OperationalHistory.Persistence.Postgres;
using Pelveza.Persistence.Postgres;

namespace Pelveza.BindingEstablishment;

/// <summary>
/// One establishment: the binding authority is activated for <c>pelveza_binding_establishment</c> through
/// the installation's fixed operation, the preconditions are read live, the InstallationBindingEstablished
/// occurrence and its <c>binding_establishment_detail</c> row are written, and the authority is
/// relinquished again whatever happened.
/// </summary>
internal static class BindingEstablishmentOperation
{
    /// <summary>The occurrence the host's first-run read model reads the binding as.</summary>
    internal const string OccurrenceType = "InstallationBindingEstablished";

    /// <param name="principal">The requesting principal, the occurrence's actor.</param>
    /// <param name="transaction">The establishment transaction the detail row correlates.</param>
    internal static async Task<(BindingActorStatus Status, string Detail)> EstablishAsync(
        DeploymentDescriptor deployment, Guid principal, Guid transaction, CancellationToken ct = default)
    {
        var connectionString = ClusterIdentity.ConnectionStringFor(deployment, BindingEstablishmentIdentity.EstablishmentRole);
        return await AuthorityActivation.RunAsync(connectionString, "pelveza_binding_activation", "binding",
            () => EstablishActivatedAsync(connectionString, principal, transaction, ct),
            reason => (BindingActorStatus.Failed, $"The binding authority could not be activated, so nothing was written: {reason}"));
    }

    /// <summary>The establishment proper, while <c>pelveza_binding_establishment</c> holds the binding authority.</summary>
    private static async Task<(BindingActorStatus Status, string Detail)> EstablishActivatedAsync(
        string connectionString, Guid principal, Guid transaction, CancellationToken ct)
    {
        try
        {
            var options = new DbContextOptionsBuilder<PelvezaDbContext>();
            PostgresAuthoritativeStore.ConfigureOptions(options, connectionString);
            await using var db = new PelvezaDbContext(options.Options, PersistenceComposition.Modules());
            var preconditions = await new BindingPreconditions(db, new PostgresInstitutionalConfigurationStore(db))
                .CheckAsync(principal, ct);
            if (!preconditions.Satisfied)
            {
                return (BindingActorStatus.Refused, preconditions.Detail);
            }

            if (await db.Occurrences.AsNoTracking().AnyAsync(o => o.Type == OccurrenceType, ct))
            {
                return (BindingActorStatus.Converged, "The installation is already bound; nothing was written.");
            }

            var occurrence = new OccurrenceRow
            {
                Id = Guid.NewGuid(),
                Type = OccurrenceType,
                Actor = principal,
                OccurredAt = DateTimeOffset.UtcNow,
                SubjectRef = transaction.ToString(),
                Summary = $"Installation binding established by the first administrator under establishment transaction '{transaction}'.",
            };
            db.Add(occurrence);
            db.Add(new BindingEstablishmentDetailRow { OccurrenceId = occurrence.Id, TransactionId = transaction.ToString() });
            // One SaveChanges is one transaction: both rows are committed or neither is.
            await db.SaveChangesAsync(ct);
            return (BindingActorStatus.Established, $"The installation is bound by occurrence {occurrence.Id}.");
        }
        catch (Exception exception) when (exception is NpgsqlException or DbUpdateException or InvalidOperationException)
        {
            return (BindingActorStatus.Failed, $"The binding could not be established: {exception.Message}");
        }
    }
}
