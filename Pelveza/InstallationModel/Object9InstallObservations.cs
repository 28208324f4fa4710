/*
 * Turns raw per-component reachability reads from one observer and pass into Observation
 * instances. Each instance is tagged with evidence of whether its value was a shipped default or
 * was provisioned at the locus. A relying component read more than once keeps every reading as an
 * instance, and each repeat also adds a contradiction pairing the first-seen value with the
 * repeat's value. The query class reads the adaptation back. It resolves a component's committed
 * value and provisioning tag, and compares that value's host and port with the bind coordinate
 * from an Object6Adaptation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelveza.InstallationModel;

public sealed record RawReachabilityRead(
    string RelyingComponent,
    ObservationOutcome Outcome,
    string? Value,
    ReachabilityCarrierKind? Carrier,
    IReadOnlyList<string> ValidityEvidence);

public sealed record Object9Adaptation(
    IReadOnlyList<Observation> Instances,
    IReadOnlyList<ObservationContradiction> Contradictions);

public static class Object9Adapter
{
    /// <summary>
    /// Provisioned matches these exact strings, so changing either one changes which instances
    /// count as provisioned.
    /// </summary>
    public const string ShippedDefaultEvidence = "shipped-default-not-provisioned";
    public const string ProvisionedEvidence = "provisioned-at-locus";

    public static Object9Adaptation Adapt(
        IReadOnlyList<RawReachabilityRead> reads,
        ObserverIdentity observer,
        AcquisitionPass pass)
    {
        ArgumentNullException.ThrowIfNull(reads);
        ArgumentNullException.ThrowIfNull(observer);
        ArgumentNullException.ThrowIfNull(pass);

        var instances = new List<Observation>();
        var contradictions = new List<ObservationContradiction>();
        // Holds the value of each component's first read only, keyed ordinally, so names differing
        // only by case count as separate components.
        var seen = new Dictionary<string, string?>(StringComparer.Ordinal);

        foreach (var read in reads)
        {
            // A new list is built so the appended tags never touch the caller's evidence list.
            var validity = new List<string>(read.ValidityEvidence);
            if (read.Carrier == ReachabilityCarrierKind.ShippedDefault)
            {
                validity.Add(ShippedDefaultEvidence);
            }

            if (read.Carrier == ReachabilityCarrierKind.ProvisionedValue)
            {
                validity.Add(ProvisionedEvidence);
            }

            if (seen.TryGetValue(read.RelyingComponent, out var prior))
            {
                contradictions.Add(new ObservationContradiction(
                    InstallationObjectId.ReachabilityCoordinate,
                    $"The relying component '{read.RelyingComponent}' was observed more than once in one pass; the readings are reported, never reconciled into one instance.",
                    [prior ?? "(none)", read.Value ?? "(none)"]));
            }
            else
            {
                seen[read.RelyingComponent] = read.Value;
            }

            // Identity evidence is left empty for every reachability instance.
            instances.Add(new Observation(
                InstallationObjectId.ReachabilityCoordinate,
                read.RelyingComponent,
                read.Outcome,
                read.Value,
                observer,
                pass,
                validity,
                Array.Empty<string>()));
        }

        return new Object9Adaptation(instances, contradictions);
    }
}

public static class Object9Queries
{
    /// Enumerates the relying-component instances present; may be empty.
    public static IReadOnlyList<string> RelyingComponents(Object9Adaptation adaptation) =>
        adaptation.Instances.Select(o => o.InstanceKey).ToList();

    /// The value the named relying component holds at the locus, or absent.
    public static string? ValueFor(Object9Adaptation adaptation, string relyingComponent) =>
        adaptation.Instances.FirstOrDefault(o =>
            string.Equals(o.InstanceKey, relyingComponent, StringComparison.Ordinal)
            && o.Outcome == ObservationOutcome.Committed)?.Value;

    /// <summary>
    /// True if any instance for the component carries the provisioned tag, whatever its outcome,
    /// unlike ValueFor, which only considers committed instances.
    /// </summary>
    public static bool Provisioned(Object9Adaptation adaptation, string relyingComponent) =>
        adaptation.Instances.Any(o =>
            string.Equals(o.InstanceKey, relyingComponent, StringComparison.Ordinal)
            && o.ValidityEvidence.Contains(Object9Adapter.ProvisionedEvidence));

    /// The named relying component's reachability value as seen together
    /// with the bind coordinate (object #6).
    public static ReachabilityConsistency ConsistencyWithBindCoordinate(
        Object9Adaptation adaptation,
        string relyingComponent,
        Object6Adaptation bindCoordinate)
    {
        // Only the first committed instance's value is compared; failed or uncommitted reads count
        // as absent.
        var value = ValueFor(adaptation, relyingComponent);
        var host = Object6Queries.HostName(bindCoordinate);
        if (value is null || host is null)
        {
            return ReachabilityConsistency.NotEstablished;
        }

        // A relative or unparsable value cannot be compared, nor can a bare "host:port", which
        // parses with the host as its scheme and an empty host, so each is reported as not
        // established rather than divergent.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Host.Length == 0)
        {
            return ReachabilityConsistency.NotEstablished;
        }

        var hostMatches = string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase);
        var boundPort = Object6Queries.Port(bindCoordinate);
        var portMatches = boundPort is null
            || string.Equals(uri.Port.ToString(), boundPort, StringComparison.Ordinal);
        return hostMatches && portMatches
            ? ReachabilityConsistency.Consistent
            : ReachabilityConsistency.Divergent;
    }
}
