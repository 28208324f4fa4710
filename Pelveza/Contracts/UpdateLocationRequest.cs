/*
 * Carries a location's identifier, its new name, and the version the caller expects.
 */
using System;

namespace Pelveza.Contracts;

public sealed record UpdateLocationRequest(Guid LocationId, string Name, long ExpectedVersion);
