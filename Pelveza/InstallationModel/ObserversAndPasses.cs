using System.Collections.Generic;

namespace Pelveza.InstallationModel;

/// The attributable actor class for one observation. Consumers may ask
/// only whether the actors are distinct; they must never use identity to
/// derive validity or currency.
public sealed record ObserverIdentity(string Principal);

/// One install-observation acquisition pass's identity and its
/// acquired-at carrier. Currency is judged per (observer, pass) pair and
/// never per observer.
public sealed record AcquisitionPass(string PassId, string AcquiredAtToken);

/// One observation instance: the (object, identity) pair substrate for
/// object #9 coordinate readings and object #14 legacy structure.
public sealed record Observation(
    InstallationObjectId ObjectId,
    string InstanceKey,
    ObservationOutcome Outcome,
    string? Value,
    ObserverIdentity Observer,
    AcquisitionPass Pass,
    IReadOnlyList<string> ValidityEvidence,
    IReadOnlyList<string> IdentityEvidence);

/// One object #14 observation instance: whether the artifacts at the
/// standard scenario locus carry the recognized legacy structure, and
/// where at the locus the containing container was observed.
public sealed record LegacyContainerObservation(
    bool Present,
    string? ContainerRef,
    ObserverIdentity Observer);
