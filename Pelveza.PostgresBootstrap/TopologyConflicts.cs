using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Pelveza.PostgresBootstrap
{
    /// <summary>
    /// What an installation would collide with on this machine.
    /// </summary>
    public enum ConflictKind
    {
        /// <summary>A service already holds the name PELVEZA would take.</summary>
        ServiceNameTaken,

        /// <summary>Something is already listening on the port.</summary>
        PortOccupied,

        /// <summary>The data directory already holds something.</summary>
        DataDirectoryNotEmpty,
    }

    /// <param name="Detail">
    /// The actual conflict, in words a person can act on — the service
    /// name that is taken, or the port something listens on. A bare
    /// description of the condition names nothing the operator can go
    /// fix.
    /// </param>
    public sealed record TopologyConflict(
        ConflictKind Kind,
        string Coordinate,
        string Detail);

    /// <summary>
    /// Detection of what an installation would otherwise take.
    ///
    /// <para>
    /// <see cref="ConflictKind.DataDirectoryNotEmpty"/> is reported when
    /// the data directory already holds anything: this installation
    /// initializes its own cluster and never initializes over, adopts or
    /// repairs one it did not create.
    /// </para>
    ///
    /// <para>
    /// The service-name and port checks matter just as much: initializing
    /// a second cluster on a used port or under a taken name is how two
    /// product installations become indistinguishable from each other.
    /// </para>
    /// </summary>
    public static class TopologyConflicts
    {
        /// <param name="serviceExists">
        /// Whether the service control manager already holds the name,
        /// regardless of whether that service is running.
        /// </param>
        /// <param name="portListening">
        /// Whether a listener is already bound on the port.
        /// </param>
        public static IReadOnlyList<TopologyConflict> Detect(
            PostgresTopology topology,
            Func<string, bool> serviceExists,
            Func<int, bool> portListening)
        {
            // The two delegates are not null-checked here; passing null for either throws when it
            // is first invoked.
            ArgumentNullException.ThrowIfNull(topology);
            var found = new List<TopologyConflict>();

            // The service check goes by the exact configured name, so a service whose name only
            // shares a prefix does not count as taken.
            if (serviceExists(topology.ServiceName))
            {
                found.Add(new TopologyConflict(
                    ConflictKind.ServiceNameTaken, topology.ServiceName,
                    $"A service named '{topology.ServiceName}' already exists. Its identity is " +
                    $"'{topology.ServicePrincipal}', which this installation would otherwise establish and own."));
            }

            // The port is checked regardless of the service check, so one call reports every
            // collision together rather than only the first.
            if (portListening(topology.Port))
            {
                found.Add(new TopologyConflict(
                    ConflictKind.PortOccupied, topology.Port.ToString(),
                    $"Something is already listening on port {topology.Port}. Pelveza will not share a port " +
                    "with an instance it does not own, and will not move to one it did not declare."));
            }

            // Checking existence first means a missing data directory counts as no conflict rather
            // than throwing from enumeration. An empty existing folder also passes.
            if (Directory.Exists(topology.DataDirectory)
                && Directory.EnumerateFileSystemEntries(topology.DataDirectory).Any())
            {
                found.Add(new TopologyConflict(
                    ConflictKind.DataDirectoryNotEmpty, topology.DataDirectory,
                    "The data directory already holds something. This installation initializes its own cluster " +
                    "and never initializes over, adopts, or repairs one it did not create."));
            }

            // An empty list means no conflict was found; callers compare the count rather than
            // expecting null.
            return found;
        }

        /// <summary>Whether a loopback port is already taken, tested by trying to bind it.</summary>
        public static bool PortListening(int port)
        {
            try
            {
                // Only the loopback address is bound, so a listener bound to a different specific
                // address on the same port may not be seen.
                using var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port);
                listener.Start();
                // The listener is stopped at once so the port is free again before the caller uses
                // it; the probe never holds the port.
                listener.Stop();
                return false;
            }
            catch (System.Net.Sockets.SocketException)
            {
                // Any socket failure during binding counts as occupied, including causes other
                // than an existing listener, so the check leans towards reporting a conflict.
                return true;
            }
        }
    }
}
