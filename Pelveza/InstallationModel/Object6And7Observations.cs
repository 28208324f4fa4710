namespace Pelveza.InstallationModel;

/// <summary>The raw, unmapped read of ONE bind carrier. The Outcome is the mechanical guarantee: the
/// caller does not choose whether to supply an observation, only what it observed. No file here performs
/// IO — the actor layer reads the carrier and hands the text.</summary>
public sealed record RawBindCoordinateRead(
    ObservationOutcome Outcome,
    string? RawValue,
    IReadOnlyList<string> ValidityEvidence);

/// <summary>Object 6's adaptation: the bind coordinate as OBSERVED state — what the carrier names,
/// distinct from the identity input.</summary>
public sealed record Object6Adaptation(
    Observation HostName,
    Observation Port,
    string? Scheme,
    IReadOnlyList<ObservationContradiction> Contradictions);

/// <summary>Object 6 adaptation: the bind carrier as OBSERVED state —
/// <c>HostName</c> AND <c>Port</c> are distinct, separately observed sub-coordinates. A carrier absent
/// a port is an explicit verdict rather than an empty value.</summary>
public static class Object6Adapter
{
    public const string HostNameInstance = "host-name";
    public const string PortInstance = "port";
    public const string PortUnspecifiedEvidence = @"port-unspecified";
    public const string TrustCoupledEvidence = @"host-name-is-trust-coupled";

    public static Object6Adaptation Adapt(RawBindCoordinateRead read, ObserverIdentity observer, AcquisitionPass pass)
    {
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(observer);
        ArgumentNullException.ThrowIfNull(pass);

        List<ObservationContradiction> found = [];
        // Any read that is not Committed, or has no text, passes its own outcome and evidence to
        // both sub-coordinates unchanged, so an Absent or Malformed carrier never becomes a
        // Committed host or port.
        if (read.Outcome != ObservationOutcome.Committed || read.RawValue is null)
        {
            return Both(read.Outcome, null, null, read.ValidityEvidence, null, observer, pass);
        }

        string[] endpoints = read.RawValue.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // Two or more endpoints make the whole read Malformed with no host and no port, and the
        // count goes into the evidence, e.g. "a;b;c" gives "multiple-endpoints:3". A trailing or
        // doubled ';' does not count, because empty entries are dropped.
        if (endpoints.Length > 1)
        {
            found.Add(new ObservationContradiction(
                InstallationObjectId.BindCoordinate,
                "The bind carrier names more than one endpoint; no single host-name/port coordinate is established, and none is chosen by position.",
                endpoints));
            return Both(
                ObservationOutcome.Malformed,
                null,
                null,
                [.. read.ValidityEvidence, $"multiple-endpoints:{endpoints.Length}"],
                found,
                observer,
                pass);
        }

        // Split removed every entry, so the raw value was empty or held only separators and
        // whitespace; the raw text is parsed as it stands and fails as unparsable rather than
        // being read as an absent port.
        string endpoint = endpoints.Length == 1 ? endpoints[0] : read.RawValue;
        // Only absolute URIs are accepted, so a bare "host:port" without a scheme either fails
        // here or yields an empty host, and the read is reported as unparsable.
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out Uri? uri) || uri.Host.Length == 0)
        {
            return Both(
                ObservationOutcome.Malformed,
                null,
                null,
                [.. read.ValidityEvidence, "unparsable-endpoint"],
                null,
                observer,
                pass);
        }

        // An ABSENT port is an explicit verdict, not an empty string. Uri.Port collapses "no port" to
        // the scheme default; the carrier is the witness for whether the bind actually named one.
        bool portNamed = !uri.IsDefaultPort || read.RawValue.Contains($":{uri.Port}", StringComparison.Ordinal);
        // Only the host carries the trust-coupled marker; port evidence never does. Both start
        // from the carrier's own validity evidence.
        List<string> hostEvidence = [.. read.ValidityEvidence, "parse-valid", TrustCoupledEvidence];
        List<string> portEvidence = [.. read.ValidityEvidence, "parse-valid"];
        if (!portNamed)
        {
            portEvidence.Add(PortUnspecifiedEvidence);
        }

        // On success the contradiction list is always empty, since the multi-endpoint case has
        // already returned.
        return new Object6Adaptation(
            new Observation(
                InstallationObjectId.BindCoordinate,
                HostNameInstance,
                ObservationOutcome.Committed,
                uri.Host,
                observer,
                pass,
                hostEvidence,
                []),
            new Observation(
                InstallationObjectId.BindCoordinate,
                PortInstance,
                portNamed ? ObservationOutcome.Committed : ObservationOutcome.Absent,
                portNamed ? uri.Port.ToString() : null,
                observer,
                pass,
                portEvidence,
                []),
            uri.Scheme,
            found);
    }

    /// <summary>
    /// Both sub-coordinates get the same outcome and share one evidence list, and there is no
    /// scheme. A null contradiction list becomes empty, so Contradictions is never null.
    /// </summary>
    private static Object6Adaptation Both(
        ObservationOutcome outcome,
        string? host,
        string? port,
        IReadOnlyList<string> evidence,
        IReadOnlyList<ObservationContradiction>? found,
        ObserverIdentity observer,
        AcquisitionPass pass) =>
        new(
            new Observation(InstallationObjectId.BindCoordinate, HostNameInstance, outcome, host, observer, pass, evidence, []),
            new Observation(InstallationObjectId.BindCoordinate, PortInstance, outcome, port, observer, pass, evidence, []),
            null,
            found ?? []);
}

/// <summary>Object 6 queries — resolution over the adaptation, not storage of it.</summary>
public static class Object6Queries
{
    /// <summary>
    /// Any outcome other than Committed resolves to null, so callers cannot tell Absent from
    /// Malformed here.
    /// </summary>
    public static string? HostName(Object6Adaptation adaptation) =>
        adaptation.HostName.Outcome == ObservationOutcome.Committed ? adaptation.HostName.Value : null;

    /// <summary>
    /// An unstated port is Absent and therefore resolves to null, not to the scheme default.
    /// </summary>
    public static string? Port(Object6Adaptation adaptation) =>
        adaptation.Port.Outcome == ObservationOutcome.Committed ? adaptation.Port.Value : null;

    /// <summary>
    /// The bind carrier's host-name is also a trust input, so a change in the OBSERVED host-name is not
    /// merely a coordinate delta: it requires an explicit trust transition.
    /// </summary>
    /// <param name="observed">The most recent host-name observation for the install.</param>
    /// <param name="candidateHostName">The host-name to compare against.</param>
    /// <returns><c>true</c> when the committed observed host-name and the candidate differ, compared
    /// case-insensitively; an unobserved host-name counts as differing from any non-null candidate.</returns>
    public static bool ChangeRequiresTrustTransition(Object6Adaptation observed, string? candidateHostName) =>
        !string.Equals(HostName(observed), candidateHostName, StringComparison.OrdinalIgnoreCase);
}

public sealed record LeaseObservation(bool FilePresent, bool? Held, string? Detail);

/// <summary>The raw, unmapped read of ONE evidence store's present state: whether its coordinate resolves,
/// whether the authority-locus root exists, whether the update lease is held. The Outcome is the
/// mechanical witness. No file here performs IO.</summary>
public sealed record RawEvidenceStoreRead(
    ObservationOutcome CoordinateOutcome,
    string? Coordinate,
    bool? LocusPresent,
    LeaseObservation Lease,
    IReadOnlyList<string> ValidityEvidence);

/// <summary>Object 7's adaptation: the evidence store as OBSERVED state — what the coordinate and the
/// authority locus currently are, as plain observations, NOT as classifications.</summary>
public sealed record Object7Adaptation(
    Observation Coordinate,
    EvidenceStoreState State,
    LeaseObservation Lease,
    IReadOnlyList<ObservationContradiction> Contradictions);
