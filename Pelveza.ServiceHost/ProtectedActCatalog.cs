using Pelveza.Authorization;
using Pelveza.Kernel;

namespace Pelveza.ServiceHost;

// The composition root's implementation of the Authorization module's
// catalog boundary: the Authorization module asks for an act's belonging;
// this is the answer that knows what belongs.
public sealed class ProtectedActCatalog : IProtectedActCatalog
{
    /// <summary>
    /// Built once per instance by reflection. Lookups are ordinal and case-sensitive.
    /// </summary>
    private readonly IReadOnlySet<string> _registered =
        ModuleActVocabulary.Registered();

    public bool Contains(OperationName act) => _registered.Contains(act.Value);
    /// <summary>
    /// Sorted ordinally because hash-set enumeration order is unspecified. This keeps the listing
    /// stable between runs.
    /// </summary>
    public IReadOnlyList<OperationName> All() =>
        _registered.OrderBy(a => a, StringComparer.Ordinal)
            .Select(a => new OperationName(a)).ToList();
}
