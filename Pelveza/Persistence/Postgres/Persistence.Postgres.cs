using Pelveza.Authentication.Persistence.Postgres;
using Pelveza.DomainCore;
using Pelveza.Kernel;
using Pelveza.OperationalHistory.Persistence.Postgres;
using Pelveza.Persistence;
using Pelveza.PrincipalCore.Persistence.Postgres;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Npgsql;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;
using System.Linq.Expressions;
namespace Pelveza.Persistence.Postgres;
/// <summary>
/// Tracked-phase compare-and-supersede update of a row: carries the row, the
/// names of its modified properties, the version property and the version the
/// stored row is expected to hold.
/// </summary>
public sealed record CompareAndSupersedeRow(
    object Row,
    IReadOnlyList<string> ModifiedProperties,
    string VersionProperty,
    long ExpectedVersion) : PersistenceContribution(PersistencePhase.Tracked)
{
}
/// <summary>
/// SQL command run after the flush, with an optional expected number of
/// affected rows and the guarded operation it belongs to.
/// </summary>
public sealed record PostFlushCommand(
    FormattableString Command,
    int? ExpectedRowsAffected = null,
    GuardedOperation Guard = GuardedOperation.Consumption) : PersistenceContribution(PersistencePhase.PostFlushCommand)
{
}
/// <summary>
/// Names of the properties an establishment writes.
/// </summary>
public sealed record EstablishmentPayload(
    IReadOnlyList<string> Properties)
{
}
