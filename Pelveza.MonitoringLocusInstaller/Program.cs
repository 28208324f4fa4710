/*
 * Creates a protected directory for monitoring evidence and points an app settings file at it. Run
 * reads --config and --posture, calls EstablishLocus to create the directory with one service
 * grant, and only then calls WriteHosting to merge Urls and a Monitoring section into the JSON. An
 * exception from either step exits with 1; a missing --config exits with 4, and an unknown posture
 * exits with 2.
 */
using System.Security.AccessControl;
using System.Text.Json;
using System.Text.Json.Nodes;
using Pelveza.ProvenanceStore;

const int Ok = 0;
const int IoError = 1;
const int Usage = 2;
const int NoConfig = 4;

return Run(args);

static int Run(string[] args)
{
    var evidence = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.CommonApplicationData), "Pelveza", "evidence",
        "monitoring");
    var config = Arg("--config");
    if (config is null)
    {
        Console.Error.WriteLine(
            "usage: Pelveza.MonitoringLocusInstaller --config <appsettings.Local.json> " +
            "[--posture Standalone|Server]");
        return NoConfig;
    }
    var posture = Arg("--posture") ?? "Standalone";
    if (posture is not ("Standalone" or "Server"))
    {
        Console.Error.WriteLine(
            $"'{posture}' is not a serving posture. Use Standalone or Server.");
        return Usage;
    }

    // Server listens on every IPv4 interface and Standalone only on loopback, both on port 5178.
    var url = posture == "Server" ? "https://0.0.0.0:5178" : "https://localhost:5178";
    try
    {
        EstablishLocus(evidence);
        WriteHosting(config, evidence, url);
        Console.WriteLine(
            $"monitoring-evidence locus established (protected DACL): {evidence}; " +
            $"writer {"NT SERVICE\\Pelveza"} (create/write/rotate/read); " +
            $"SYSTEM/Administrators custody; no BUILTIN\\Users; no establishment-service write. " +
            $"Hosting coordinates written to {config}: Urls={url} ({posture}), " +
            $"Monitoring:EvidenceDirectory. Database coordinates stay in deployment.json.");
        return Ok;
    }
    catch (Exception exception)
    {
        Console.Error.WriteLine(
            $"monitoring locus provisioning failed: {exception.GetType().Name}: {exception.Message}");
        return IoError;
    }
}

static void EstablishLocus(string dir)
{
    // The flags are OR-ed into one mask; DeleteSubdirectoriesAndFiles lets the account remove
    // files inside the directory without having a Delete right on the directory itself.
    const FileSystemRights serviceRights = FileSystemRights.ListDirectory |
        FileSystemRights.CreateFiles | FileSystemRights.AppendData |
        FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes |
        FileSystemRights.ExecuteFile |
        FileSystemRights.DeleteSubdirectoriesAndFiles |
        FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes |
        FileSystemRights.ReadPermissions;

    ProtectedNtfsDirectory.Establish(
    dir,
    new[]
    {
        new DirectoryGrant(
            "NT SERVICE\\Pelveza",
            serviceRights),
    });
}

static void WriteHosting(string path, string dir, string url)
{
    // A file with valid JSON that is not an object yields null and is replaced by an empty object,
    // which drops its contents; malformed JSON throws, and Run reports it.
    var root = File.Exists(path)
        ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject
        : null;
    root ??= new JsonObject();
    root["Urls"] = url;
    // This replaces the whole Monitoring section, so other keys under it are lost; 64L keeps the
    // byte limit of 67,108,864 in long arithmetic.
    root["Monitoring"] = new JsonObject
    {
        ["EvidenceDirectory"] = dir,
        ["MaxActiveBytes"] = 64L * 1024 * 1024,
        ["MaxActiveRecords"] = 100000,
    };
    File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
}

static string? Arg(string name)
{
    var all = Environment.GetCommandLineArgs();
    var i = Array.IndexOf(all, name);
    // Returns null when the flag is absent or is the last argument; if the flag repeats, the first
    // occurrence wins.
    return i < 0 || i + 1 >= all.Length ? null : all[i + 1];
}
