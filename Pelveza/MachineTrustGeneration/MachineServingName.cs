using System.Net;
using System.Net.Sockets;

namespace Pelveza.MachineTrustGeneration;

/// <summary>The serving identity a certificate is generated and bound for.</summary>
/// <param name="HostName">The serving host name, used as the subject's common name.</param>
/// <param name="DnsNames">The names the certificate covers.</param>
public sealed record ServingIdentity(string HostName, IReadOnlyList<string> DnsNames)
{
    /// <summary>The bound subject, in distinguished-name form (<c>CN=</c>).</summary>
    public string SubjectDistinguishedName => "CN=" + HostName;
}

/// <summary>
/// The production resolver for the machine's serving identity, from the OS host
/// name and its fully qualified DNS name.
/// </summary>
public static class MachineServingName
{
    /// <summary>
    /// Resolves the machine's serving identity: the host name from
    /// <see cref="Dns.GetHostName"/>, plus its qualified name from
    /// <see cref="Dns.GetHostEntry(string)"/> when that resolves to a different name.
    /// </summary>
    public static ServingIdentity Resolve()
    {
        var host = Dns.GetHostName();
        string? qualified = null;
        try
        {
            // The qualified name depends on DNS or hosts configuration and may equal the short
            // name, in which case only one entry results.
            qualified = Dns.GetHostEntry(host).HostName;
        }
        catch (Exception ex) when (ex is SocketException or ArgumentException)
        {
            // The qualified name stays unresolved; the host name alone is covered.
        }

        var names = new List<string> { host };
        // Compared without case so a qualified name differing only in letter case from the host
        // name is not added twice.
        if (!string.IsNullOrWhiteSpace(qualified)
            && !names.Contains(qualified, StringComparer.OrdinalIgnoreCase))
        {
            names.Add(qualified);
        }

        return new ServingIdentity(host, names);
    }
}
