using Pelveza.Monitoring;

namespace Pelveza.ServiceHost;

// The composition-root wiring of the declared Monitoring posture (ADR-013
// amended). A deployment serving Protected Application Access shall preserve
// the authentication evidence the monitoring capability records; a deployment
// whose evidence posture is not declared shall not serve, and this method is
// what refuses it.
public static class MonitoringPosture
{
    public static void AddDeclaredMonitoringPosture(
        this IServiceCollection services, IConfiguration configuration)
    {
        // An empty or whitespace-only value counts as not configured.
        var evidenceDirectory = configuration["Monitoring:EvidenceDirectory"];
        if (string.IsNullOrWhiteSpace(evidenceDirectory))
        {
            throw new InvalidOperationException(
                "Monitoring:EvidenceDirectory is not configured. The declared " +
                "monitoring posture requires an evidence directory; a deployment " +
                "that cannot preserve authentication evidence does not serve " +
                "Protected Application Access (ADR-013 §11).");
        }
        var maxBytes = PositiveThreshold(configuration, "Monitoring:MaxActiveBytes");
        var maxRecords = (int)PositiveThreshold(configuration, "Monitoring:MaxActiveRecords");

        // Built once at registration, so a bad directory or threshold fails composition instead of
        // the first resolve.
        var stewardship = new EvidenceStewardship(
            evidenceDirectory, maxBytes, maxRecords);
        // One instance is registered under its concrete type and as the sink, so recorded
        // observations and recognition share the same stewardship.
        services.AddSingleton(_ => stewardship);
        services.AddSingleton<IRecognisedObservationSink>(sp =>
            sp.GetRequiredService<EvidenceStewardship>());
        services.AddSingleton(sp => new AuthenticationRecognition(
            sp.GetRequiredService<EvidenceStewardship>()));
    }

    internal static long PositiveThreshold(IConfiguration configuration, string key)
    {
        // Rejects a missing key, non-numeric text, zero and negatives. For example, "0", "-5" and
        // "" throw, and "1048576" returns 1048576.
        if (!long.TryParse(configuration[key], out var v) || v <= 0)
        {
            throw new InvalidOperationException(
                $"{key} must be configured as a positive number. Storage thresholds are a deployment " +
                "decision and this product ships no default, because a default would read as a " +
                "recommendation about what an institution's storage can carry.");
        }
        return v;
    }
}
