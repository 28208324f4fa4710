/*
 * Immutable record naming a resource by Guid, with replacement title and author and a long
 * ExpectedVersion value.
 */
using System;

namespace Pelveza.Contracts;

public sealed record UpdateResourceRequest(Guid ResourceId, string Title, string Author, long ExpectedVersion);
