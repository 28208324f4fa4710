using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Pelveza.Deployment;
using Pelveza.PostgresBootstrap;

/// <summary>
/// The PostgreSQL installation MECHANIC - the registration counterpart of the scheduled-task mechanic (ADR-0016
/// §D; the decision is ADR-20260620-01, Accepted by the PO).
///
/// It initializes the cluster with <c>initdb</c>, confines access to SSPI on the loopback addresses, registers the
/// service under the installation's own account with <c>pg_ctl register</c>, starts it, provisions the
/// installation's roles and records the deployment. Unregistering removes the service and leaves the data in place.
///
/// The runtime is installed as PART of this mechanic rather than as a separate prerequisite
/// (<c>docs/design/pelveza/Pelveza-R2-2-Prerequisite-Runtime-Probe.md</c>, PO-decided 2026-06-20): PostgreSQL 18 is
/// built with MSVC, so the Microsoft VC++ runtime is a structural dependency of its binaries. A payload binary is
/// verified to resolve the runtime before this mechanic reports success, so a machine this installation cannot
/// actually run on is refused here rather than discovered later as a service that never starts.
/// </summary>
internal class Program
{
    private const string ApplicationDatabase = "pelveza";

    /// <summary>
    /// The state of THIS RUN, including what it created, so a failed run can unwind exactly that and nothing else.
    /// </summary>
    private struct RunState
    {
        public string[] args;
        public bool registeredService;
        public PostgresTopology topology;
        public bool createdDataDirectory;
        public string installFolder;

        /// <summary>The transient setup identity.</summary>
        public string SetupIdentity;
    }

    /// <summary>
    /// <c>install</c> (the default) initializes, registers and provisions a cluster of this installation's own;
    /// <c>repair</c> re-adopts the cluster this installation created (re-registering it if it was unregistered)
    /// and provisions it again; <c>unregister</c> removes the service and keeps the data. The runtime folder,
    /// port and data directory are the default topology's unless <c>--install-folder</c>, <c>--port</c> or
    /// <c>--data-directory</c> name others. Exit 0 done, 1 usage, 2 refused (nothing changed), 3 failed.
    /// </summary>
    private static int Main(string[] args)
    {
        var adapterState = new RunState { args = args };
        string verb = args.Length > 0 && !args[0].StartsWith("--", StringComparison.Ordinal) ? args[0] : "install";
        adapterState.installFolder = NormalizePath(Arg("--install-folder", ref adapterState) ?? AppContext.BaseDirectory);
        adapterState.SetupIdentity = OperatingSystem.IsWindows()
            ? System.Security.Principal.WindowsIdentity.GetCurrent().Name : Environment.UserName;
        var topology = PostgresTopology.Default(adapterState.installFolder);
        string port = Arg("--port", ref adapterState) ?? topology.Port.ToString();
        if (Arg("--data-directory", ref adapterState) is { } data) { topology = topology with { DataDirectory = NormalizePath(data) }; }
        if (verb is not ("install" or "repair" or "unregister") || !int.TryParse(port, out int portNumber))
        {
            Console.Error.WriteLine("usage: install | repair | unregister  [--install-folder <dir>] [--port <n>] [--data-directory <dir>]");
            return 1;
        }

        adapterState.topology = topology = topology with { Port = portNumber };
        if (verb == "unregister") { return UnregisterService(ref adapterState); }

        if (verb == "install")
        {
            var conflicts = TopologyConflicts.Detect(topology, ServiceExists, TopologyConflicts.PortListening);
            foreach (var conflict in conflicts) { Console.Error.WriteLine($"CONFLICT\t{conflict.Kind}\t{conflict.Coordinate}\t{conflict.Detail}"); }
            if (conflicts.Count > 0) { return 2; }
        }
        else if (ClusterMarker.Read(topology.DataDirectory) is not { } marker || !marker.Describes(topology))
        {
            Console.Error.WriteLine($"Refusing to repair '{topology.DataDirectory}': no marker of this installation describes "
                + $"{topology.ServiceName} on port {topology.Port} there, and a cluster this installation did not create is never adopted.");
            return 2;
        }

        int runtime = EnsureVcRuntime(ref adapterState);
        if (runtime != 0) { return runtime; }

        try
        {
            if (verb == "install") { BootstrapCluster(ref adapterState); FirstRegistration(ref adapterState); }
            else if (ServiceExists(topology.ServiceName)) { CompleteRegistration(ref adapterState); }
            else { WriteSetupState(ref adapterState); FirstRegistration(ref adapterState); }

            ProvisionRoles(ref adapterState);
            Console.WriteLine($"PROVISIONED\t{topology.ServiceName}\tport {topology.Port}\t{topology.DataDirectory}");
            return 0;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine(ex.Message);
            UnwindPartial(ref adapterState);
            return 3;
        }
    }

    private static string Arg(string name, ref RunState adapterState) 
    {
        // Returns null when the flag is absent or is the last argument with no value after it.
        // When the flag appears more than once, only the first occurrence is used.
        int i = Array.IndexOf(adapterState.args, name); if (i < 0 || i + 1 >= adapterState.args.Length) { return null; }

        return adapterState.args[i + 1];
    }

    private static void UnwindPartial(ref RunState adapterState)
    {
        // THE SERVICE GOES FIRST. Removing the data directory out from under a registered service leaves Windows
        // holding a registration that can never start again - a refusal produces a service that outlives the
        // act that made it.
        if (adapterState.registeredService)
        {
            // The stop result is ignored. The service may never have started, and the delete that
            // follows is what gets reported.
            RunProcess("sc.exe", "stop \"" + adapterState.topology.ServiceName + "\"");
            var (code, detail) = RunProcess("sc.exe", "delete \"" + adapterState.topology.ServiceName + "\"");
            Console.Error.WriteLine(code == 0
                ? "Unregistered the service this run registered (" + adapterState.topology.ServiceName + ")."
                : "The service " + adapterState.topology.ServiceName + " this run registered could not be unregistered: " + detail);
        }

        // Only a data directory that this run created itself is ever deleted.
        if (!adapterState.createdDataDirectory) { return; }

        // Only what this run created, and only while it is still empty of anything this run wrote. A directory that
        // already existed belonged to someone else, and a marker means initdb succeeded - from there the cluster
        // is real and is never abandoned by this path.
        if (File.Exists(ClusterMarker.PathIn(adapterState.topology.DataDirectory))) { return; }

        try
        {
            // The directory is deleted recursively. This is safe to attempt only because it was
            // created by this run and holds no marker.
            Directory.Delete(adapterState.topology.DataDirectory, recursive: true);
            Console.Error.WriteLine(
                "Abandoned the unfinished cluster this run created at '" + adapterState.topology.DataDirectory
                + "'. No service was registered and no initialization completed, so nothing there was owed to anyone.");
        }

        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine(
                $"The unfinished cluster at '{adapterState.topology.DataDirectory}' could not be abandoned ({ex.GetType().Name}) "
                + "and is left in place. A later run will refuse it rather than adopt it; remove it to retry.");
        }
    }

    internal static string NormalizePath(string path)
    {
        // Null, empty and whitespace-only input is returned unchanged.
        if (string.IsNullOrWhiteSpace(path)) { return path; }

        // The path is made absolute and any trailing separator is removed, so that two spellings
        // of the same folder compare equal. For example, "C:\data\" becomes "C:\data".
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return path; }
    }

    /// <summary>Whether a Windows service of this name is registered at all.</summary>
    internal static bool ServiceExists(string name)
        => RunProcess("sc.exe", "qc \"" + name + "\"").Detail.Contains("SERVICE_NAME", StringComparison.OrdinalIgnoreCase);

    private static void BootstrapCluster(ref RunState adapterState)
    {
        // A pre-existing directory is a cluster someone owns until this run's own marker is written; only a
        // directory this run creates is recorded as created.
        adapterState.createdDataDirectory = !Directory.Exists(adapterState.topology.DataDirectory);
        Directory.CreateDirectory(adapterState.topology.DataDirectory);

        var (code, detail) = RunProcess(
            adapterState.topology.Executable("initdb.exe"),
            $"-D \"{adapterState.topology.DataDirectory}\" --username={adapterState.topology.BootstrapSuperuser} "
            + "--encoding=UTF8 --locale-provider=icu --icu-locale=en-US --auth-local=reject --auth-host=sspi --no-instructions");
        if (code != 0) { throw new InvalidOperationException($"initdb failed ({code}): {detail}"); }

        // The marker goes IN before the service is registered, so every path out of here can tell a cluster this
        // installation created from one that was already there.
        new ClusterMarker(
            adapterState.topology.ServiceName, adapterState.topology.Port, typeof(PostgresTopology).Assembly.GetName().Version?.ToString() ?? "unknown").
            Write(adapterState.topology.DataDirectory);

        // The SETUP STATE is written BEFORE the service is registered and started, because any access must be
        // authorized from the first connection.
        WriteSetupState(ref adapterState);

        // Local connections are refused; the one host access path is SSPI with an explicit map, and only on the
        // loopback addresses.
        string hba = Path.Combine(adapterState.topology.DataDirectory, "pg_hba.conf");
        // This replaces the whole pg_hba.conf that initdb generated. Map "pelveza" must match the
        // MAPNAME used in pg_ident.conf. include_realm=0 means the map sees bare user names
        // without the domain part.
        File.WriteAllText(hba, string.Join(Environment.NewLine, [
            "# Pelveza installation mechanics. sspi with an explicit map, or nothing.",
            "local   all   all                  reject",
            "host    all   all   127.0.0.1/32   sspi map=pelveza include_realm=0",
            "host    all   all   ::1/128        sspi map=pelveza include_realm=0",
            string.Empty]));

        // These settings are appended to postgresql.conf. In PostgreSQL the last setting in the
        // file wins, so they override any earlier port or listen_addresses lines.
        File.AppendAllText(Path.Combine(adapterState.topology.DataDirectory, "postgresql.conf"),
            $"{Environment.NewLine}# Pelveza installation mechanics{Environment.NewLine}"
            + $"port = {adapterState.topology.Port}{Environment.NewLine}"
            + $"listen_addresses = 'localhost'{Environment.NewLine}");
    }

    /// <summary>
    /// The runtime that PostgreSQL and its extensions require, sharing the vehicle. This installs the Microsoft
    /// VC++ redistributable carried inside the same Vehicle - the PO-decided structure (the evidence brief,
    /// <c>docs/design/pelveza/Pelveza-R2-2-Prerequisite-Runtime-Probe.md</c>, 2026-06-20), so that a runtime-less
    /// machine can install Pelveza rather than merely learning it cannot.
    /// </summary>
    private static int EnsureVcRuntime(ref RunState adapterState)
    {
        // The redistributable is expected next to the installer inside the install folder. Exit
        // code 3 means the runtime prerequisite failed, and nothing else has been done yet.
        string redistributable = Path.Combine(adapterState.installFolder, "vc_redist.x64.exe");
        if (!File.Exists(redistributable))
        {
            // STOP BEFORE ANYTHING ELSE HAPPENS. The vehicle must carry the runtime its binaries need; an absent
            // payload is a vehicle that was not built correctly, and continuing would leave exactly the half state
            // every other refusal here exists to prevent.
            Console.Error.WriteLine(
                "the bundled runtime package is missing from " + redistributable + ". The installation vehicle is incomplete; "
                + "nothing will be installed and no database will be created.");
            return 3;
        }

        // /install /quiet /norestart exactly as the probe confirmed them.
        var (exit, detail) = RunProcess(redistributable, "/install /quiet /norestart");

        // 0 means installed and 3010 means installed but a restart is pending. Both are accepted
        // here, and the real test is the binary check below.
        int[] available = [0, 1638, 3010]; // 1638: a newer runtime is already present and is left alone.
        bool ok = available.Contains(exit);

        Console.WriteLine(
            $"VCRUNTIME\texit={exit}\t" + exit switch
            {
                0 => "installed by this run",
                1638 => "a newer runtime is already present; left alone",
                3010 => "installed, and Windows has asked for a restart",
                _ => "the runtime package refused or failed",
            });

        if (!ok)
        {
            Console.Error.WriteLine(
                $"the Microsoft VC++ runtime package failed ({exit}): {detail}. "
                + "The installation stops here rather than continuing to a PostgreSQL that cannot start.");
            return 3;
        }

        // Evidence, not the exit code: a payload binary that imports the runtime must actually run. After 3010 the
        // runtime may not be usable until the restart Windows asked for.
        var (check, checkDetail) = RunProcess(adapterState.topology.Executable("pg_controldata.exe"), "--version");
        if (check != 0)
        {
            Console.Error.WriteLine(
                $"the runtime is still not usable: a payload binary that imports it could not run "
                + $"({check}): {checkDetail}. "
                + (exit == 3010
                    ? "The runtime package asked for a restart and the runtime is not yet available, so this installation would have produced a database that never starts."
                    : "The installation stops here."));
            return 3;
        }

        Console.WriteLine("RUNTIME-AVAILABLE\t" + checkDetail.Trim());
        return 0;
    }

    /// <summary>
    /// The one unregister operation (<c>docs/operations/StandardAncillaryAdapter-Cutover-Plan.md</c> §6.C). Removes
    /// nothing else - the data directory is the installation's own, and unregistering leaves it in place for
    /// bootstrap to adopt again.
    ///
    /// A registration that does not describe this installation is left alone rather than deleted: this installation
    /// owns only the service it registered.
    /// </summary>
    private static int UnregisterService(ref RunState adapterState)
    {
        if (!ServiceExists(adapterState.topology.ServiceName))
        {
            Console.WriteLine("UNREGISTER-NOTHING-TO-DO\t" + adapterState.topology.ServiceName + " is not registered");
            return 0;
        }

        string registration = RunProcess("sc.exe", "qc \"" + adapterState.topology.ServiceName + "\"").Detail;
        // Both checks are substring matches on the text printed by "sc qc". The registration must
        // mention this installation's service account and its data directory before it is removed.
        bool asExpected = registration.Contains(adapterState.topology.ServicePrincipal, StringComparison.OrdinalIgnoreCase);
        bool onExpectedData = registration.Contains(adapterState.topology.DataDirectory, StringComparison.OrdinalIgnoreCase);

        // If either value is missing from the registration, the service is left registered and
        // exit code 2 separates this refusal from a failure.
        if (!asExpected || !onExpectedData)
        {
            Console.Error.WriteLine(
                $"Refusing to unregister '{adapterState.topology.ServiceName}': its registration does not describe this "
                + $"installation. Expected the account {adapterState.topology.ServicePrincipal} and the data directory {adapterState.topology.DataDirectory}. Retiring a service this installation did not register would be "
                + "taking something that was never ours.");
            return 2;
        }

        // The result of the stop request is ignored. The polling loop below is what decides
        // whether the service actually stopped.
        RunProcess("sc.exe", "stop \"" + adapterState.topology.ServiceName + "\"");
        bool stopped = false;
        for (int i = 0; i < 120 && !stopped; i++)
        {
            string queried = RunProcess("sc.exe", "query \"" + adapterState.topology.ServiceName + "\"").Detail;
            // The service counts as stopped when it reports STOPPED, or when the query output no
            // longer names it at all. The loop makes up to 120 queries half a second apart, about
            // 60 seconds in total.
            stopped = !queried.Contains("SERVICE_NAME", StringComparison.Ordinal) || queried.Contains("STOPPED", StringComparison.Ordinal);
            if (!stopped) { Thread.Sleep(500); }
        }

        if (!stopped)
        {
            Console.Error.WriteLine(
                "'" + adapterState.topology.ServiceName + "' would not stop, so it is left registered and running. "
                + "Unregistering it now would mark it for deletion rather than remove it, and leave a registration that outlives this uninstall.");
            return 3;
        }

        var (code, detail) = RunProcess(adapterState.topology.Executable("pg_ctl.exe"), "unregister -N \"" + adapterState.topology.ServiceName + "\"");
        if (code != 0)
        {
            Console.Error.WriteLine($"pg_ctl unregister failed ({code}): {detail}");
            return 3;
        }

        Console.WriteLine(ServiceExists(adapterState.topology.ServiceName)
            ? "UNREGISTER-INCOMPLETE\t" + adapterState.topology.ServiceName + " is still registered"
            : $"UNREGISTER-COMPLETE\t{adapterState.topology.ServiceName}; the cluster at {adapterState.topology.DataDirectory} is untouched");

        // ServiceExists is queried a second time rather than reusing the result printed above. In
        // rare cases the message and the exit code could therefore disagree.
        return ServiceExists(adapterState.topology.ServiceName) ? 3 : 0;
    }

    /// <summary>
    /// The SETUP STATE, standing on disk: the transient controlled setup identity opens the
    /// connections that complete setup, so it must be mapped during setup. Provisioning rewrites this file without it.
    /// </summary>
    private static void WriteSetupState(ref RunState adapterState)
    {
        // SSPI presents either the bare name or the domain-qualified name, depending on
        // include_realm. Both forms are mapped to the bootstrap superuser. For example,
        // "HOST\setup" gives the bare name "setup".
        string setupBare = adapterState.SetupIdentity.Contains('\\')
            ? adapterState.SetupIdentity[(adapterState.SetupIdentity.LastIndexOf('\\') + 1)..] : adapterState.SetupIdentity;
        string ident = Path.Combine(adapterState.topology.DataDirectory, "pg_ident.conf");
        // This overwrites pg_ident.conf completely. ProvisionRoles later rewrites the file again
        // without the setup lines, which takes that power away.
        File.WriteAllText(ident, string.Join(Environment.NewLine, [
            "# Pelveza installation mechanics - SETUP STATE. Relinquished at the end of provisioning.",
            "pelveza        " + setupBare + "        " + adapterState.topology.BootstrapSuperuser,
            "pelveza        " + adapterState.SetupIdentity + "        " + adapterState.topology.BootstrapSuperuser,
            "pelveza        " + adapterState.topology.HostPrincipalAsAuthenticated + "        pelveza_app",
            string.Empty]));
    }

    private static void CompleteRegistration(ref RunState adapterState)
    {
        // The setup state must stand on disk BEFORE the listener opens.
        WriteSetupState(ref adapterState);

        // NO FIXED SLEEP AFTER THE SERVICE REPORTS RUNNING: hold off until a single probe connection is answered.
        RunProcess("sc.exe", "start \"" + adapterState.topology.ServiceName + "\"");
        ProbeAccepted(ref adapterState);

        // The setup state written above is picked up by reloading, not restarting.
        ReloadConfiguration(ref adapterState);

        AuthorisedProbe("the existing instance", ref adapterState);
    }

    /// <summary>
    /// A single superuser connection, retried every half second until the server answers - even with a refusal -
    /// or sixty attempts pass. Used to wait out the server's start-up without storming it.
    /// </summary>
    private static void ProbeAccepted(ref RunState adapterState)
    {
        for (int i = 0; i < 60; i++)
        {
            var (code, detail) = RunProcess(
                adapterState.topology.Executable("psql.exe"),
                $"-h 127.0.0.1 -p {adapterState.topology.Port} -d postgres -U " + adapterState.topology.BootstrapSuperuser + " -w -A -t -c \"SELECT 1\"");
            // Any FATAL message counts as an answer, because even a refused login proves the
            // listener is up and serving. Whether the setup identity is actually accepted is
            // checked separately afterwards. The loop makes 60 attempts half a second apart, which
            // gives the server about 30 seconds before this throws.
            if (code == 0 || detail.Contains("FATAL", StringComparison.Ordinal)) { return; }

            Thread.Sleep(500);
        }

        throw new InvalidOperationException($"nothing answered on port {adapterState.topology.Port}; the service did not reach a serving state");
    }

    private static void AuthorisedProbe(string subject, ref RunState adapterState)
    {
        for (int i = 0; i < 60; i++)
        {
            var (code, _) = RunProcess(adapterState.topology.Executable("psql.exe"),
                $"-h 127.0.0.1 -p {adapterState.topology.Port} -d postgres -U " + adapterState.topology.BootstrapSuperuser + " -w -A -t -c \"SELECT 1\"");
            // Unlike the readiness probe, only a successful SELECT counts here. A FATAL refusal is
            // retried, because the mapping may not be in effect yet. The limit is the same: 60
            // attempts, about 30 seconds.
            if (code == 0) { return; }

            Thread.Sleep(500);
        }

        throw new InvalidOperationException($"{subject} answered on port {adapterState.topology.Port} but refused the setup identity");
    }

    /// <summary>
    /// The cluster's CONFIGURATION is reloaded rather than restarted; a reload picks up <c>pg_hba.conf</c> and
    /// <c>pg_ident.conf</c>.
    /// </summary>
    private static void ReloadConfiguration(ref RunState adapterState)
    {
        var (code, detail) = RunProcess(adapterState.topology.Executable("pg_ctl.exe"), $"reload -D \"{adapterState.topology.DataDirectory}\"");
        if (code != 0) { throw new InvalidOperationException($"reloading the configuration failed ({code}): {detail}"); }
    }

    private static void FirstRegistration(ref RunState adapterState)
    {
        var (reg, regDetail) = RunProcess(adapterState.topology.Executable("pg_ctl.exe"),
            $"register -N \"{adapterState.topology.ServiceName}\" -U \"{adapterState.topology.ServicePrincipal}\" -D \"{adapterState.topology.DataDirectory}\"");
        if (reg != 0) { throw new InvalidOperationException($"pg_ctl register failed ({reg}): {regDetail}"); }

        // This is set immediately after registration, so that a failure in the ACL grant or the
        // start step still unwinds the service.
        adapterState.registeredService = true;

        // The service account runs the cluster and so needs full control of its data directory. icacls /C carries
        // on past files it cannot change.
        var (grant, grantDetail) = RunProcess("icacls.exe", $"\"{adapterState.topology.DataDirectory}\" /grant \"{adapterState.topology.ServicePrincipal}\":(OI)(CI)F /T /C");
        if (grant != 0) { throw new InvalidOperationException($"granting the data directory to {adapterState.topology.ServicePrincipal} failed: " + grantDetail); }

        var (start, startDetail) = RunProcess("sc.exe", "start \"" + adapterState.topology.ServiceName + "\"");
        if (start != 0) { throw new InvalidOperationException($"the service would not start ({start}): {startDetail}"); }

        // The setup identity must be accepted by the instance this run created.
        AuthorisedProbe("the instance this run created", ref adapterState);
    }

    /// <summary>
    /// Creates each of the installation's roles that is absent, the application database and its fixed activation
    /// operations, records the deployment, and then rewrites <c>pg_ident.conf</c> whole - without the setup
    /// identity's mapping - and reloads it.
    /// </summary>
    private static void ProvisionRoles(ref RunState adapterState)
    {
        // Each role is either a login or a NOLOGIN. The NOLOGIN roles are authorities and grantors
        // that are reached only through membership or SECURITY DEFINER functions, never by
        // connecting directly.
        foreach (var (role, login) in new (string Role, bool Login)[]
        {
            ("pelveza_app", true),
            ("pelveza_backup", true),
            ("pelveza_migrator", true),
            ("pelveza_recovery", true),
            ("pelveza_schema_owner", false),
            ("pelveza_establishment_observer", true),
            ("pelveza_migration_authority", false),
            ("pelveza_migration_activation", true),
            ("pelveza_binding_authority", false),
            ("pelveza_binding_grantor", false),
            ("pelveza_binding_establishment", true),
            ("pelveza_binding_activation", true),
            ("pelveza_system_key_authority", false),
            ("pelveza_system_key_grantor", false),
            ("pelveza_system_key_enrolment", true),
            ("pelveza_system_key_activation", true),
            ("pelveza_credential_authority", false),
            ("pelveza_credential_grantor", false),
            ("pelveza_credential_enrolment", true),
            ("pelveza_credential_activation", true),
            ("pelveza_credential_issuance", true),
            ("pelveza_backup_authority", false),
            ("pelveza_backup_grantor", false),
            ("pelveza_backup_activation", true),
        })
        {
            string kind = login ? "LOGIN" : "NOLOGIN";
            // The role name is placed directly into the SQL text. That only works because every
            // name in this list is a plain lowercase identifier. The DO block makes creation
            // idempotent across repeated runs.
            RunSql($"DO $$ BEGIN IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = '{role}') "
                + $"THEN CREATE ROLE {role} {kind}; END IF; END $$;", ref adapterState);

            // A role that already existed is brought back to NOLOGIN as well.
            if (!login) { RunSql($"ALTER ROLE {role} NOLOGIN;", ref adapterState); }
        }

        // CREATEDB is the only cluster-wide attribute given to any of these roles.
        RunSql("ALTER ROLE pelveza_recovery CREATEDB;", ref adapterState);

        ProvisionApplicationDatabase(ref adapterState);
        ProvisionBindingRoutes(ref adapterState);
        ProvisionSystemKeyRoutes(ref adapterState);
        ProvisionCredentialRoutes(ref adapterState);
        ProvisionBackupRoutes(ref adapterState);
        // The descriptor is written only after every grant has succeeded, so a recorded deployment
        // names a fully provisioned database.
        WriteDeploymentDescriptor(ref adapterState);

        string ident = Path.Combine(adapterState.topology.DataDirectory, "pg_ident.conf");
        // pg_ident.conf is rewritten whole, which removes the setup identity's lines. Any other
        // line is lost as well unless it is listed here.
        File.WriteAllText(ident, string.Join(Environment.NewLine, [
            "# Pelveza installation mechanics. Rewritten whole on every bootstrap and repair.",
            "# The setup identity is deliberately absent: its mapping existed only while setup provisioned.",
            "# SYSTEM-USERNAME is the bare name SSPI presents under include_realm=0, which for the host's",
            "# virtual account (" + adapterState.topology.HostPrincipal + ") is the service name itself.",
            "# MAPNAME       SYSTEM-USERNAME              PG-USERNAME",
            "pelveza        " + adapterState.topology.HostPrincipalAsAuthenticated + "        pelveza_app",
            "#",
            "# The migration routes are PERMANENT, and that is a decision rather than a convenience. Dynamic",
            "# rewriting of this file at run time was rejected: whoever can edit it can map any Windows identity",
            "# to any database role, which is a standing power to mint database authority - strictly worse than",
            "# the temporary authority such a component would have been granted to avoid.",
            "#",
            "# A route is authentication reachability, not migration authority. These identities reach the",
            "# server and, while dormant, can do nothing: no direct DDL privilege, no object ownership, and no",
            "# membership in pelveza_schema_owner. Migration authority is a temporary membership, granted and",
            "# revoked through the fixed operations, and it is the only switch there is.",
            "pelveza        PelvezaMigration        pelveza_migrator",
            "pelveza        PelvezaMigrationAuthority        pelveza_migration_activation",
            "pelveza        PelvezaEstablishment        pelveza_establishment_observer",
            "#",
            "# The binding-establishment routes, the structural mirror of the migration routes: the actor and",
            "# the activator reach the server permanently and, while dormant, can do nothing - no relation",
            "# privilege, no membership in pelveza_binding_authority. Binding authority is a temporary membership",
            "# granted and revoked through the two fixed operations, and it is the only switch there is. The",
            "# grantor is deliberately mapped by nothing: its ADMIN OPTION is reached only through those ops.",
            "pelveza        PelvezaBindingEstablishment        pelveza_binding_establishment",
            "pelveza        PelvezaBindingAuthority        pelveza_binding_activation",
            "#",
            "# The system-key-enrolment routes (R2-3 post-serving Stage A), the same mirror once more: the actor",
            "# and the activator reach the server permanently and, while dormant, can do nothing. The authority to",
            "# INSERT the RSP's public verification key is a temporary membership switched through the two fixed",
            "# operations. The grantor is mapped by nothing.",
            "pelveza        PelvezaRecovery        pelveza_system_key_enrolment",
            "pelveza        PelvezaRecoveryActivation        pelveza_system_key_activation",
            "pelveza        PelvezaCredentialEstablishment        pelveza_credential_enrolment",
            "pelveza        PelvezaCredentialActivation        pelveza_credential_activation",
            "#",
            "# The post-serving credential ISSUANCE route (R2-5): the parallel actor that issues a second Human's",
            "# first credential on the serving host's request. It reaches the server permanently and, while dormant,",
            "# holds nothing; the INSERT power is the SAME temporary membership in pelveza_credential_authority,",
            "# switched by the SAME activation login through a separate fixed operation pair.",
            "pelveza        PelvezaCredentialIssuance        pelveza_credential_issuance",
            "#",
            "# The backup routes (R2-4), the same mirror again: the backup actor and its activator reach the server",
            "# permanently and, while dormant, can do nothing. The schema-wide READ authority pg_dump needs is a",
            "# temporary membership switched through the two fixed operations; the grantor is mapped by nothing.",
            "pelveza        PelvezaBackup        pelveza_backup",
            "pelveza        PelvezaBackupActivation        pelveza_backup_activation",
            "#",
            "# The restore route (R2-4). Restore reuses the already-governed identities rather than a new role",
            "# family (PO ruling): the one restore service is mapped to BOTH pelveza_recovery — its only useful",
            "# power is the bounded CREATEDB that makes the empty target — and pelveza_migrator, under which",
            "# pg_restore re-owns the recreated objects (--no-owner). Neither carries standing authority for the",
            "# interactive application, and the restore never edits this file.",
            "pelveza        PelvezaRestore        pelveza_recovery",
            "pelveza        PelvezaRestore        pelveza_migrator",
            string.Empty]));

        // Until this reload, the running server keeps the setup mapping in effect.
        ReloadConfiguration(ref adapterState);
    }

    private static void RunSql(string sql, ref RunState adapterState)
    {
        RunSqlIn("postgres", sql, ref adapterState);
    }

    private static void RunSqlIn(string database, string sql, ref RunState adapterState)
    {
        var (code, detail) = RunProcess(adapterState.topology.Executable("psql.exe"),
            $"-h 127.0.0.1 -p {adapterState.topology.Port} -U {adapterState.topology.BootstrapSuperuser} -d {database} "
            + $"-v ON_ERROR_STOP=1 -c \"{sql.Replace("\"", "\\\"")}\"");
        if (code != 0) { throw new InvalidOperationException($"provisioning statement failed ({code}): {detail}"); }
    }

    private static void ProvisionApplicationDatabase(ref RunState adapterState)
    {
        var (code, detail) = RunProcess(adapterState.topology.Executable("psql.exe"),
            $"-h 127.0.0.1 -p {adapterState.topology.Port} -U {adapterState.topology.BootstrapSuperuser} -d postgres -w -A -t "
            + $"-c \"SELECT 1 FROM pg_database WHERE datname = '{ApplicationDatabase}'\"");
        if (code != 0) { throw new InvalidOperationException($"the application database could not be looked up ({code}): {detail}"); }

        // When the database exists, psql with -A -t prints exactly "1". Empty output means it is
        // absent, which makes this step idempotent.
        if (!detail.Trim().StartsWith('1')) { RunSql("CREATE DATABASE pelveza;", ref adapterState); }

        // Here, a connection to the pelveza database itself is needed, because schema ownership
        // and function definitions belong to each database separately.
        RunSqlIn(ApplicationDatabase, "ALTER SCHEMA public OWNER TO pelveza_schema_owner;", ref adapterState);
        RunSqlIn(ApplicationDatabase, "GRANT CONNECT ON DATABASE pelveza TO pelveza_app, pelveza_migrator, pelveza_migration_activation;", ref adapterState);
        RunSqlIn(ApplicationDatabase, "GRANT USAGE ON SCHEMA public TO pelveza_app;", ref adapterState);
        // WITH ADMIN OPTION lets pelveza_migration_authority grant and revoke schema-owner
        // membership. The functions below are given to that role, so they run with exactly that
        // power and no other.
        RunSqlIn(ApplicationDatabase, "GRANT pelveza_schema_owner TO pelveza_migration_authority WITH ADMIN OPTION;", ref adapterState);
        // SECURITY DEFINER makes the function run as its owner, which is set to the authority role
        // below. Pinning search_path to pg_catalog keeps name lookup inside it from resolving to
        // objects the caller created.
        RunSqlIn(ApplicationDatabase, "CREATE OR REPLACE FUNCTION pelveza_activate_migration() RETURNS void LANGUAGE plpgsql SECURITY DEFINER SET search_path = pg_catalog AS 'BEGIN GRANT pelveza_schema_owner TO pelveza_migrator; END;';", ref adapterState);
        RunSqlIn(ApplicationDatabase, "CREATE OR REPLACE FUNCTION pelveza_relinquish_migration() RETURNS void LANGUAGE plpgsql SECURITY DEFINER SET search_path = pg_catalog AS 'BEGIN REVOKE pelveza_schema_owner FROM pelveza_migrator; END;';", ref adapterState);

        foreach (string function in new[] { "pelveza_activate_migration", "pelveza_relinquish_migration" })
        {
            RunSqlIn(ApplicationDatabase, "ALTER FUNCTION " + function + "() OWNER TO pelveza_migration_authority;", ref adapterState);
            // New functions are executable by PUBLIC by default, so this revoke is what limits
            // them to the activation role alone.
            RunSqlIn(ApplicationDatabase, "REVOKE ALL ON FUNCTION " + function + "() FROM PUBLIC;", ref adapterState);
            RunSqlIn(ApplicationDatabase, "GRANT EXECUTE ON FUNCTION " + function + "() TO pelveza_migration_activation;", ref adapterState);
        }

        // Dormant at rest: neither the migrator nor its activator holds the schema owner between migrations.
        RunSqlIn(ApplicationDatabase, "REVOKE pelveza_schema_owner FROM pelveza_migration_activation;", ref adapterState);
        RunSqlIn(ApplicationDatabase, "REVOKE pelveza_schema_owner FROM pelveza_migrator;", ref adapterState);
        RunSqlIn(ApplicationDatabase, "GRANT CONNECT ON DATABASE pelveza TO pelveza_establishment_observer;", ref adapterState);
        RunSqlIn(ApplicationDatabase, "GRANT USAGE ON SCHEMA public TO pelveza_establishment_observer;", ref adapterState);
        RunSqlIn(ApplicationDatabase, "REVOKE pelveza_schema_owner FROM pelveza_establishment_observer;", ref adapterState);
        RunSqlIn(ApplicationDatabase, "REVOKE pelveza_migration_authority FROM pelveza_establishment_observer;", ref adapterState);
        RunSqlIn(ApplicationDatabase, "REVOKE ALL ON FUNCTION pelveza_activate_migration() FROM pelveza_establishment_observer;", ref adapterState);
        RunSqlIn(ApplicationDatabase, "REVOKE ALL ON FUNCTION pelveza_relinquish_migration() FROM pelveza_establishment_observer;", ref adapterState);
    }

    private static void ProvisionBindingRoutes(ref RunState adapterState)
    {
        RunSqlIn(ApplicationDatabase, "GRANT CONNECT ON DATABASE pelveza TO pelveza_binding_establishment, pelveza_binding_activation;", ref adapterState);
        // This follows the same pattern as the migration routes: the grantor holds ADMIN on the
        // authority role, owns the switch functions, and only the activation role may call them.
        RunSqlIn(ApplicationDatabase, "GRANT pelveza_binding_authority TO pelveza_binding_grantor WITH ADMIN OPTION;", ref adapterState);
        RunSqlIn(ApplicationDatabase, "CREATE OR REPLACE FUNCTION pelveza_activate_binding() RETURNS void LANGUAGE plpgsql SECURITY DEFINER SET search_path = pg_catalog AS 'BEGIN GRANT pelveza_binding_authority TO pelveza_binding_establishment; END;';", ref adapterState);
        RunSqlIn(ApplicationDatabase, "CREATE OR REPLACE FUNCTION pelveza_relinquish_binding() RETURNS void LANGUAGE plpgsql SECURITY DEFINER SET search_path = pg_catalog AS 'BEGIN REVOKE pelveza_binding_authority FROM pelveza_binding_establishment; END;';", ref adapterState);

        foreach (string function in new[] { "pelveza_activate_binding", "pelveza_relinquish_binding" })
        {
            RunSqlIn(ApplicationDatabase, "ALTER FUNCTION " + function + "() OWNER TO pelveza_binding_grantor;", ref adapterState);
            RunSqlIn(ApplicationDatabase, "REVOKE ALL ON FUNCTION " + function + "() FROM PUBLIC;", ref adapterState);
            RunSqlIn(ApplicationDatabase, "GRANT EXECUTE ON FUNCTION " + function + "() TO pelveza_binding_activation;", ref adapterState);
        }

        // Activation and binding are returned to dormant on every run.
        RunSqlIn(ApplicationDatabase, "REVOKE pelveza_binding_authority FROM pelveza_binding_establishment;", ref adapterState);
        RunSqlIn(ApplicationDatabase, "REVOKE pelveza_binding_authority FROM pelveza_binding_activation;", ref adapterState);
        RunSqlIn(ApplicationDatabase, "REVOKE pelveza_binding_grantor FROM pelveza_binding_establishment, pelveza_binding_activation;", ref adapterState);
        RunSqlIn(ApplicationDatabase, "REVOKE ALL ON FUNCTION pelveza_activate_binding(), pelveza_relinquish_binding() FROM pelveza_binding_establishment;", ref adapterState);
    }

    private static void ProvisionSystemKeyRoutes(ref RunState adapterState)
    {
        RunSqlIn(ApplicationDatabase, "GRANT CONNECT ON DATABASE pelveza TO pelveza_system_key_enrolment, pelveza_system_key_activation;", ref adapterState);
        RunSqlIn(ApplicationDatabase, "GRANT pelveza_system_key_authority TO pelveza_system_key_grantor WITH ADMIN OPTION;", ref adapterState);
        RunSqlIn(ApplicationDatabase, "CREATE OR REPLACE FUNCTION pelveza_activate_system_key_enrolment() RETURNS void LANGUAGE plpgsql SECURITY DEFINER SET search_path = pg_catalog AS 'BEGIN GRANT pelveza_system_key_authority TO pelveza_system_key_enrolment; END;';", ref adapterState);
        RunSqlIn(ApplicationDatabase, "CREATE OR REPLACE FUNCTION pelveza_relinquish_system_key_enrolment() RETURNS void LANGUAGE plpgsql SECURITY DEFINER SET search_path = pg_catalog AS 'BEGIN REVOKE pelveza_system_key_authority FROM pelveza_system_key_enrolment; END;';", ref adapterState);

        foreach (string function in new[] { "pelveza_activate_system_key_enrolment", "pelveza_relinquish_system_key_enrolment" })
        {
            RunSqlIn(ApplicationDatabase, "ALTER FUNCTION " + function + "() OWNER TO pelveza_system_key_grantor;", ref adapterState);
            RunSqlIn(ApplicationDatabase, "REVOKE ALL ON FUNCTION " + function + "() FROM PUBLIC;", ref adapterState);
            RunSqlIn(ApplicationDatabase, "GRANT EXECUTE ON FUNCTION " + function + "() TO pelveza_system_key_activation;", ref adapterState);
        }

        RunSqlIn(ApplicationDatabase, "REVOKE pelveza_system_key_authority FROM pelveza_system_key_enrolment;", ref adapterState);
        RunSqlIn(ApplicationDatabase, "REVOKE pelveza_system_key_authority FROM pelveza_system_key_activation;", ref adapterState);
        RunSqlIn(ApplicationDatabase, "REVOKE pelveza_system_key_grantor FROM pelveza_system_key_enrolment, pelveza_system_key_activation;", ref adapterState);
        RunSqlIn(ApplicationDatabase, "REVOKE ALL ON FUNCTION pelveza_activate_system_key_enrolment(), pelveza_relinquish_system_key_enrolment() FROM pelveza_system_key_enrolment;", ref adapterState);
    }

    private static void ProvisionCredentialRoutes(ref RunState adapterState)
    {
        // A single authority role is switched for two actors, enrolment and issuance, each through
        // its own pair of functions owned by the same grantor.
        RunSqlIn(ApplicationDatabase, "GRANT CONNECT ON DATABASE pelveza TO pelveza_credential_enrolment, pelveza_credential_activation, pelveza_credential_issuance;", ref adapterState);
        RunSqlIn(ApplicationDatabase, "GRANT pelveza_credential_authority TO pelveza_credential_grantor WITH ADMIN OPTION;", ref adapterState);
        RunSqlIn(ApplicationDatabase, "CREATE OR REPLACE FUNCTION pelveza_activate_credential_establishment() RETURNS void LANGUAGE plpgsql SECURITY DEFINER SET search_path = pg_catalog AS 'BEGIN GRANT pelveza_credential_authority TO pelveza_credential_enrolment; END;';", ref adapterState);
        RunSqlIn(ApplicationDatabase, "CREATE OR REPLACE FUNCTION pelveza_relinquish_credential_establishment() RETURNS void LANGUAGE plpgsql SECURITY DEFINER SET search_path = pg_catalog AS 'BEGIN REVOKE pelveza_credential_authority FROM pelveza_credential_enrolment; END;';", ref adapterState);
        RunSqlIn(ApplicationDatabase, "CREATE OR REPLACE FUNCTION pelveza_activate_credential_issuance() RETURNS void LANGUAGE plpgsql SECURITY DEFINER SET search_path = pg_catalog AS 'BEGIN GRANT pelveza_credential_authority TO pelveza_credential_issuance; END;';", ref adapterState);
        RunSqlIn(ApplicationDatabase, "CREATE OR REPLACE FUNCTION pelveza_relinquish_credential_issuance() RETURNS void LANGUAGE plpgsql SECURITY DEFINER SET search_path = pg_catalog AS 'BEGIN REVOKE pelveza_credential_authority FROM pelveza_credential_issuance; END;';", ref adapterState);

        foreach (string function in new[] { "pelveza_activate_credential_establishment", "pelveza_relinquish_credential_establishment", "pelveza_activate_credential_issuance", "pelveza_relinquish_credential_issuance" })
        {
            RunSqlIn(ApplicationDatabase, "ALTER FUNCTION " + function + "() OWNER TO pelveza_credential_grantor;", ref adapterState);
            RunSqlIn(ApplicationDatabase, "REVOKE ALL ON FUNCTION " + function + "() FROM PUBLIC;", ref adapterState);
            RunSqlIn(ApplicationDatabase, "GRANT EXECUTE ON FUNCTION " + function + "() TO pelveza_credential_activation;", ref adapterState);
        }

        RunSqlIn(ApplicationDatabase, "REVOKE pelveza_credential_authority FROM pelveza_credential_enrolment;", ref adapterState);
        RunSqlIn(ApplicationDatabase, "REVOKE pelveza_credential_authority FROM pelveza_credential_issuance;", ref adapterState);
        RunSqlIn(ApplicationDatabase, "REVOKE pelveza_credential_authority FROM pelveza_credential_activation;", ref adapterState);
        RunSqlIn(ApplicationDatabase, "REVOKE pelveza_credential_grantor FROM pelveza_credential_enrolment, pelveza_credential_activation, pelveza_credential_issuance;", ref adapterState);
        // The actors must not call their own switches. Only pelveza_credential_activation keeps
        // EXECUTE.
        RunSqlIn(ApplicationDatabase, "REVOKE ALL ON FUNCTION pelveza_activate_credential_establishment(), pelveza_relinquish_credential_establishment(), pelveza_activate_credential_issuance(), pelveza_relinquish_credential_issuance() FROM pelveza_credential_enrolment, pelveza_credential_issuance;", ref adapterState);
    }

    private static void ProvisionBackupRoutes(ref RunState adapterState)
    {
        RunSqlIn(ApplicationDatabase, "GRANT CONNECT ON DATABASE pelveza TO pelveza_backup, pelveza_backup_activation;", ref adapterState);
        // The backup authority follows the same grantor and switch pattern. pelveza_backup
        // receives the authority only while it is activated.
        RunSqlIn(ApplicationDatabase, "GRANT pelveza_backup_authority TO pelveza_backup_grantor WITH ADMIN OPTION;", ref adapterState);
        RunSqlIn(ApplicationDatabase, "CREATE OR REPLACE FUNCTION pelveza_activate_backup() RETURNS void LANGUAGE plpgsql SECURITY DEFINER SET search_path = pg_catalog AS 'BEGIN GRANT pelveza_backup_authority TO pelveza_backup; END;';", ref adapterState);
        RunSqlIn(ApplicationDatabase, "CREATE OR REPLACE FUNCTION pelveza_relinquish_backup() RETURNS void LANGUAGE plpgsql SECURITY DEFINER SET search_path = pg_catalog AS 'BEGIN REVOKE pelveza_backup_authority FROM pelveza_backup; END;';", ref adapterState);

        foreach (string function in new[] { "pelveza_activate_backup", "pelveza_relinquish_backup" })
        {
            RunSqlIn(ApplicationDatabase, "ALTER FUNCTION " + function + "() OWNER TO pelveza_backup_grantor;", ref adapterState);
            RunSqlIn(ApplicationDatabase, "REVOKE ALL ON FUNCTION " + function + "() FROM PUBLIC;", ref adapterState);
            RunSqlIn(ApplicationDatabase, "GRANT EXECUTE ON FUNCTION " + function + "() TO pelveza_backup_activation;", ref adapterState);
        }

        RunSqlIn(ApplicationDatabase, "REVOKE pelveza_backup_authority FROM pelveza_backup;", ref adapterState);
        RunSqlIn(ApplicationDatabase, "REVOKE pelveza_backup_authority FROM pelveza_backup_activation;", ref adapterState);
        RunSqlIn(ApplicationDatabase, "REVOKE pelveza_backup_grantor FROM pelveza_backup, pelveza_backup_activation;", ref adapterState);
        RunSqlIn(ApplicationDatabase, "REVOKE ALL ON FUNCTION pelveza_activate_backup(), pelveza_relinquish_backup() FROM pelveza_backup;", ref adapterState);
    }

    /// <summary>Runs a process to completion and returns its exit code with its standard output and error.</summary>
    internal static (int Code, string Detail) RunProcess(string executable, string arguments)
    {
        var startInfo = new ProcessStartInfo(executable, arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };

        try
        {
            using Process process = Process.Start(startInfo);

            // Both streams are drained together, so a child that fills one pipe cannot stall on it.
            Task<string> error = process.StandardError.ReadToEndAsync();
            // Standard error is read on a separate task while standard output is read here, so
            // neither pipe can fill and block the child. The result is stdout followed by stderr,
            // not the two interleaved in the order they were written. Callers that search this
            // text for markers such as "FATAL" or "SERVICE_NAME" see both streams.
            string output = process.StandardOutput.ReadToEnd() + error.GetAwaiter().GetResult();
            process.WaitForExit();
            return (process.ExitCode, output);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // A program that cannot be started is reported as exit code -1 rather than thrown.
            // Every caller already treats a nonzero code as failure, so a missing executable takes
            // the same path as one that ran and failed.
            return (-1, executable + " could not be run: " + ex.Message);
        }
    }

    /// <summary>
    /// Records where the application database lives, bound to the cluster's system identifier so the descriptor
    /// can confirm which cluster it names.
    /// </summary>
    private static void WriteDeploymentDescriptor(ref RunState adapterState)
    {
        var (code, detail) = RunProcess(adapterState.topology.Executable("psql.exe"),
            $"-h 127.0.0.1 -p {adapterState.topology.Port} -U {adapterState.topology.BootstrapSuperuser} -d {ApplicationDatabase} -w -A -t "
            + "-c \"SELECT system_identifier FROM pg_control_system()\"");
        if (code != 0) { throw new InvalidOperationException($"the cluster's system identifier could not be read ({code}): {detail}"); }

        string systemIdentifier = detail.Trim();
        if (string.IsNullOrWhiteSpace(systemIdentifier))
        {
            throw new InvalidOperationException(
                "the cluster returned no system identifier; a descriptor without one cannot confirm which cluster it names.");
        }

        // The descriptor is written with WriteAtomic. A failure comes back as a message rather
        // than an exception, and is rethrown here so the run fails.
        var (written, failure) = DeploymentDescriptor.WriteAtomic(
            new DeploymentDescriptor("127.0.0.1", adapterState.topology.Port, ApplicationDatabase, systemIdentifier),
            DeploymentLocus.DescriptorPath);
        if (!written) { throw new InvalidOperationException(failure); }

        Console.WriteLine("DEPLOYMENT-DESCRIPTOR\t" + DeploymentLocus.DescriptorPath);
        Console.WriteLine("DEPLOYMENT-CLUSTER\t" + systemIdentifier);
    }
}
