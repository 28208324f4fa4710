/*
 * Models an item held for a member until a collection deadline; Establish treats the default
 * DateTimeOffset as a missing deadline.
 */
using Pelveza.DomainCore;
using Pelveza.Kernel;

namespace Pelveza.Circulation;

public sealed record Hold(MemberId MemberId, ItemId ItemId, DateTimeOffset CollectBy)
{
    public static Result<Hold> Establish(MemberId memberId, ItemId itemId, DateTimeOffset collectBy) =>
        collectBy == default
            ? Result.Failure<Hold>(CirculationRelationshipErrors.CollectByRequired)
            : Result.Success(new Hold(memberId, itemId, collectBy));
}
