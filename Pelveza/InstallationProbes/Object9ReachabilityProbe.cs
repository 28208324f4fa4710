using System.Security;
using System.Text.Json;
using System.Text.Json.Nodes;
using Pelveza.InstallationModel;

namespace Pelveza.InstallationProbes;

/// <summary>
/// Carrier interpreters for the configuration-reachability slice: for a
/// relying component, observe the address value a reachability carrier
/// declares and the carrier form it came from — a precedence variable
/// (environment variable or declared carrier-file value), the shipped
/// fallback default, or absence.
/// </summary>
public static class Object9ReachabilityProbe
{
    /// <summary>Observe a reachability variable in one environment scope,
    /// falling back to the shipped default the component declares when
    /// the variable is unset there.
    /// Variable values are hostile input: copied by value into the
    /// evidence, never branched on, never executed.</summary>
    public static RawReachabilityRead ReadEnvironment(
        string relyingComponent,
        string variableName,
        EnvironmentVariableTarget scope,
        string? shippedDefault = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(relyingComponent);
        ArgumentException.ThrowIfNullOrWhiteSpace(variableName);

        string? value;
        try
        {
            // Only the process scope is portable; machine and user scopes are consulted only on
            // Windows and yield null elsewhere, which lands in the unset branch.
            value = Environment.GetEnvironmentVariable(variableName, scope);
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException)
        {
            return new RawReachabilityRead(
                relyingComponent,
                ObservationOutcome.Refused,
                null,
                null,
                [$"read-refused:{ex.GetType().Name}", $"scope:{scope}"]);
        }

        // A blank or whitespace-only value counts as unset and falls through to the shipped
        // default.
        if (!string.IsNullOrWhiteSpace(value))
        {
            return new RawReachabilityRead(
                relyingComponent,
                ObservationOutcome.Committed,
                value,
                ReachabilityCarrierKind.ProvisionedValue,
                ["variable-read", $"scope:{scope}"]);
        }

        // Honest absence: the variable is observably unset in the watched
        // scope (a refused read above never reaches here).
        return shippedDefault is null
            ? new RawReachabilityRead(
                relyingComponent,
                ObservationOutcome.Absent,
                null,
                null,
                ["variable-unset", $"scope:{scope}"])
            : new RawReachabilityRead(
                relyingComponent,
                ObservationOutcome.Committed,
                shippedDefault,
                ReachabilityCarrierKind.ShippedDefault,
                ["variable-unset", $"scope:{scope}"]);
    }

    /// <summary>Interpret the coordinate declared in a JSON configuration
    /// carrier file the relying component reads. A missing file or a
    /// present file without the key falls back to the shipped default
    /// under the FallbackCarrier form.
    /// Values are hostile input: copied by value into the evidence, never
    /// branched on, never executed.</summary>
    public static RawReachabilityRead ReadCarrierFile(
        string relyingComponent,
        string carrierPath,
        string key,
        string? shippedDefault = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(relyingComponent);
        ArgumentException.ThrowIfNullOrWhiteSpace(carrierPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        // Shared by the missing-file and missing-key paths so both apply the same default rule as
        // ReadEnvironment.
        RawReachabilityRead Fallback(IReadOnlyList<string> evidence) =>
            shippedDefault is null
                ? new RawReachabilityRead(
                    relyingComponent, ObservationOutcome.Absent, null, null, evidence)
                : new RawReachabilityRead(
                    relyingComponent, ObservationOutcome.Committed, shippedDefault,
                    ReachabilityCarrierKind.ShippedDefault, evidence);

        string text;
        try
        {
            if (!File.Exists(carrierPath))
                return Fallback(["carrier-absent"]);

            text = File.ReadAllText(carrierPath);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // A refused read never falls back to the default, because the declared value may exist
            // but cannot be seen.
            return new RawReachabilityRead(
                relyingComponent, ObservationOutcome.Refused, null, null,
                [$"read-refused:{ex.GetType().Name}"]);
        }

        JsonObject? root;
        try
        {
            root = JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
            // A carrier that does not parse as JSON: the declared value is
            // unobservable, never a presence claim.
            return new RawReachabilityRead(
                relyingComponent, ObservationOutcome.Malformed, null, null,
                ["unparsable-carrier"]);
        }

        if (root is null)
        {
            return new RawReachabilityRead(
                relyingComponent, ObservationOutcome.Malformed, null, null,
                ["carrier-not-an-object"]);
        }

        // Only a key that is missing or holds JSON null falls back; a key that is present but
        // unusable is handled below as unobservable.
        if (root[key] is not { } node)
            return Fallback(["key-absent"]);

        // Numbers, objects, arrays and blank strings under the key are not treated as absence, so
        // the shipped default cannot mask a malformed declaration.
        if (node is not JsonValue value || !value.TryGetValue<string>(out var declared)
            || string.IsNullOrWhiteSpace(declared))
        {
            return new RawReachabilityRead(
                relyingComponent, ObservationOutcome.Malformed, null, null,
                ["value-not-a-non-empty-string"]);
        }

        // A value declared in the carrier file is classed as a precedence variable, the same form
        // as an environment variable, rather than as the fallback.
        return new RawReachabilityRead(
            relyingComponent, ObservationOutcome.Committed, declared,
            ReachabilityCarrierKind.ProvisionedValue, ["carrier-read"]);
    }
}
