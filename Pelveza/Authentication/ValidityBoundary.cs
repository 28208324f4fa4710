/*
 * Holds a context's expiry instant; Covers excludes NotAfter itself, so access exactly at that
 * instant is not covered.
 */
using System;
using Pelveza.PrincipalCore;

namespace Pelveza.Authentication;

public sealed record ValidityBoundary(DateTimeOffset NotAfter)
{
    public bool Covers(DateTimeOffset accessAt)
    {
        return accessAt < NotAfter;
    }
}
