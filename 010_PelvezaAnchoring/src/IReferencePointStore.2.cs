using System.Collections.Generic;

namespace Pelveza.Anchoring;

/// <summary>
/// Records and looks up reference points; see <see cref="ReferencePoint"/>.
/// </summary>
public interface IReferencePointStore
{
    /// <summary>
    /// Records a new reference point and returns it.
    /// </summary>
    ReferencePoint Append(AnchorConsumer consumer, Sha256Reference reference, System.DateTimeOffset establishedAt);

    /// <summary>
    /// Every reference point ever established, oldest first.
    /// </summary>
    IReadOnlyList<ReferencePoint> All();

    /// <summary>
    /// Every reference point established for one consumer, oldest first.
    /// </summary>
    IReadOnlyList<ReferencePoint> For(AnchorConsumer consumer);
}
