using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Principal;
using Pelveza.InstallationModel;

namespace Pelveza.ProvenanceStore;

/// <summary>
/// Outcome of one resumption: Sealed is whether the attempt or record carries the seal, and Rewrote
/// is whether the attempt bytes were replaced before the move.
/// </summary>
public sealed record AttemptResumption(
    AttemptResumptionKind Kind,
    string Detail,
    bool Sealed,
    bool Rewrote
);
