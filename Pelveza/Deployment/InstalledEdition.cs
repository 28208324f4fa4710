using System.Text.Json;

namespace Pelveza.Deployment;

/// <summary>
/// Answers whether this is Pelveza Enterprise, from the values file the enterprise build
/// installs as content.
/// </summary>
/// <remarks>
/// A missing, unreadable or malformed file reads as Standard, which is the conservative edition
/// and degrades enterprise capabilities toward refusal rather than granting them.
/// </remarks>
public static class InstalledEdition
{
    /// <summary>The enterprise edition.</summary>
    public const string Enterprise = "Enterprise";

    /// <summary>The standard edition.</summary>
    public const string Standard = "Standard";

    /// <summary>
    /// The edition this installation's enterprise values file records; Standard when the file is
    /// absent.
    /// </summary>
    /// <param name="installDirectory">
    /// The directory to look in; when omitted, the directory the application runs from.
    /// </param>
    public static string Read(string? installDirectory = null)
    {
        try
        {
            // The values file is looked up in the install directory, not at the deployment locus,
            // so the edition follows the application files rather than the deployment.
            var path = Path.Combine(installDirectory ?? AppContext.BaseDirectory, "appsettings.Local.json");
            if (!File.Exists(path)) return Standard;

            using var document = JsonDocument.Parse(File.ReadAllText(path));
            // Enterprise is returned only for a string Licensing.Edition equal to "Enterprise" in
            // any letter case. A number, null, other text or a missing property all read as
            // Standard.
            return document.RootElement.TryGetProperty("Licensing", out var licensing)
                && licensing.TryGetProperty("Edition", out var edition)
                && edition.ValueKind == JsonValueKind.String
                && string.Equals(edition.GetString(), Enterprise, StringComparison.OrdinalIgnoreCase)
                ? Enterprise : Standard;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Unreadable or malformed content gives the same answer as an absent file.
            return Standard;
        }
    }
}
