/*
 * Immutable record holding the title and author for a new resource, with no identifier or version
 * field.
 */
namespace Pelveza.Contracts;

public sealed record CreateResourceRequest(string Title, string Author);
