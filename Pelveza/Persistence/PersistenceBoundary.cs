/*
 * Describes the outcome of accepting a change, with a guard failure carrying a kind and detail,
 * and the state effects that create or update locations, resources and items.
 */
using Pelveza.Kernel;
using Pelveza.DomainCore;
using Pelveza.OperationalHistory;
using Pelveza.PrincipalCore;
namespace Pelveza.Persistence;
public sealed record GuardFailure(GuardFailureKind Kind, string Detail);
/// <summary>
/// The two factories keep Failure null for Accepted and non-null for GuardFailed.
/// </summary>
public sealed record AcceptanceResult(AcceptanceStatus Status, GuardFailure? Failure)
{
    public static AcceptanceResult Accepted() => new(AcceptanceStatus.Accepted, null);
    public static AcceptanceResult GuardFailed(GuardFailureKind kind, string detail) => new(AcceptanceStatus.GuardFailed, new GuardFailure(kind, detail));
}
public abstract record StateEffect;
public sealed record CreateLocationEffect(Location Location) : StateEffect;
/// <summary>
/// Update effects carry an ExpectedVersion token beside the entity, while create effects carry only
/// the entity.
/// </summary>
public sealed record UpdateLocationEffect(Location Location, VersionToken ExpectedVersion) : StateEffect;
public sealed record CreateResourceEffect(Resource Resource) : StateEffect;
public sealed record CreateItemEffect(Item Item) : StateEffect;
public sealed record UpdateItemEffect(Item Item, VersionToken ExpectedVersion) : StateEffect;
public sealed record UpdateResourceEffect(Resource Resource, VersionToken ExpectedVersion) : StateEffect;
