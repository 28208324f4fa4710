using System;

namespace Pelveza.Authentication;

// "This context was established before this moment" and "which of two cutoffs is later".
// A cutoff is computed elsewhere from a confirmed restart epoch; this only compares.
public static class ContinuationCutoff
{
    // True when the cutoff is set and the context was established before it — i.e. the context is
    // PRE-RESTART and no longer admits creation. Strictly before, not at-or-before: a context established in
    // the same instant the restart was decided is not evidence of a pre-restart lineage.
    public static bool Refuses(DateTimeOffset? cutoff, DateTimeOffset establishedAt)
        => cutoff is { } c && establishedAt < c;

    // The later of two cutoffs; null when neither is set. Taking the later one means whichever restart
    // was decided most recently governs — the conservative direction for a refusal predicate.
    public static DateTimeOffset? Latest(DateTimeOffset? first, DateTimeOffset? second)
        => (first, second) switch
        {
            (null, null) => null,
            (null, not null) => second,
            (not null, null) => first,
            ({ } f, { } s) => f >= s ? f : s,
        };
}
