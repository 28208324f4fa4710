/*
 * State effects that create an acquisition order or update one against an expected version.
 */
using Pelveza.Kernel;
using Pelveza.Persistence;

namespace Pelveza.Acquisitions;

public sealed record CreateAcquisitionOrderEffect(AcquisitionOrder Order) : StateEffect;

public sealed record UpdateAcquisitionOrderEffect(AcquisitionOrder Order, VersionToken ExpectedVersion) : StateEffect;
