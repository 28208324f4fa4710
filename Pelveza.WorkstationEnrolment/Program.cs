using System.Net;
using System.Text.Json;

// The two inputs: the server this workstation belongs to, and where the workstation's
// record of belonging is to be written.
string server = ArgumentOrNull(args, "--server");
string configuration = ArgumentOrNull(args, "--configuration");

// A missing configuration path is a usage error (3), checked before the server so that even an
// absent server is reported correctly.
if (string.IsNullOrWhiteSpace(configuration))
{
    await Console.Error.WriteLineAsync(
        "usage: --server <https://server:port/> --configuration <path to workstation.json>");
    return 3;
}

// With nothing to record, the installation still succeeds and the workstation asks at first run.
if (string.IsNullOrWhiteSpace(server))
{
    await Console.Out.WriteLineAsync(
        "No server address was supplied; this workstation will ask at first run.");
    return 0;
}

// Given only a computer's name, assume https on the default port.
server = server.Trim();
if (!server.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
    && !server.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
{
    string bare = server.Trim('\\', '/', ' ');
    server = bare.Contains(':') ? "https://" + bare.ToLowerInvariant() + "/" : $"https://{bare.ToLowerInvariant()}:5178/";
}

if (!Uri.TryCreate(server, UriKind.Absolute, out Uri serverUri)
    || serverUri.Scheme != Uri.UriSchemeHttps
    || string.IsNullOrWhiteSpace(serverUri.Host))
{
    await Console.Error.WriteLineAsync(
        $"'{server}' is not a usable Pelveza server address. Give the server computer's name, for example PELVEZA-SERVER, or its full https address.");
    return 2;
}

// A certificate is issued to a name, never to a number, so an address that is one would name
// nothing a connection can be checked against.
if (IPAddress.TryParse(serverUri.Host, out _))
{
    await Console.Error.WriteLineAsync(
        $"'{server}' names an IP address. A Pelveza server is addressed by the name its certificate was issued to, because that is the name this workstation will check. Use the server's name.");
    return 2;
}

// Written to a file and then moved, so a write that fails mid-way cannot leave a half-written
// configuration behind.
try
{
    string? directory = Path.GetDirectoryName(configuration);
    if (!string.IsNullOrEmpty(directory))
        Directory.CreateDirectory(directory);

    // The temporary file sits beside the target, so the move stays within one directory.
    string incomplete = configuration + ".writing";
    File.WriteAllText(incomplete, JsonSerializer.Serialize(
        new WorkstationConnection(serverUri.ToString()),
        new JsonSerializerOptions { WriteIndented = true }));
    // Overwriting the existing file in one move means readers see either the old configuration or
    // the whole new one.
    File.Move(incomplete, configuration, overwrite: true);
    await Console.Out.WriteLineAsync($"This workstation belongs to {serverUri}.");
    return 0;
}
catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
{
    await Console.Error.WriteLineAsync(
        $"The workstation's configuration could not be written: {exception.Message}");
    return 3;
}

// The value following the named argument, or null when the argument or its value is absent.
static string? ArgumentOrNull(string[] args, string name)
{
    int at = Array.IndexOf(args, name);
    // A name given as the last argument has no value and counts as absent; only the first
    // occurrence of the name is used.
    return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
}
