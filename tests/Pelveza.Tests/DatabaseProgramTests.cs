/*
 * Runs the migrator, the backup operation and the separate deployment-authority program against
 * throwaway provisioned databases. Migration runs only between the activate and relinquish switch
 * calls, and the runtime role's table privileges are compared verb by verb with the expected
 * matrix. Refusal paths are checked by their exit codes, their messages, the absence of DDL and a
 * recorded evidence file. The deployment-authority tests start the built DLL through dotnet and
 * need the machine-wide descriptor path to be absent; the restore test writes that descriptor
 * itself and deletes it afterwards.
 */
using System.Diagnostics;
using Pelveza.DatabaseBackup;
using Pelveza.DatabaseMigrator;
using Pelveza.Deployment;
using Pelveza.ExecutionEvidence;
using Xunit;

namespace Pelveza.Tests;

[Collection(ProvisionedDatabase.Collection)]
public class DatabaseProgramTests
{
    [Fact]
    public void The_migrator_applies_the_schema_as_the_schema_owner_and_gives_the_runtime_role_exactly_its_matrix()
    {
        using var database = new ProvisionedDatabase("migrator");
        database.Execute(database.Name, "SELECT pelveza_activate_migration()", "pelveza_migration_activation");
        MigrationSessionEvidence session;
        // The relinquish call in the finally block removes the migrator's schema-owner membership
        // even if Apply throws.
        try { session = MigrationOperation.Apply(database.ConnectionString("pelveza_migrator"), MigrationOperation.OwnershipRole); }
        finally { database.Execute(database.Name, "SELECT pelveza_relinquish_migration()", "pelveza_migration_activation"); }

        Assert.Equal(new MigrationSessionEvidence("pelveza_schema_owner", "pelveza_schema_owner", "pelveza_migrator", database.Name), session);
        // For each table, the query lists in a fixed order the four verbs that pelveza_app holds;
        // a table with only SELECT and INSERT yields "SELECT,INSERT", so the expected verbs must
        // be listed in that same order.
        foreach (var (table, verbs) in RuntimeAuthorityExpectation.Grants)
        {
            Assert.Equal(string.Join(",", verbs), database.Scalar<string>("pelveza_migrator",
                "select array_to_string(array(select v from unnest(array['SELECT','INSERT','UPDATE','DELETE']) v " +
                $"where has_table_privilege('pelveza_app', 'public.\"{table}\"', v)), ',')"));
        }
    }

    [Fact]
    public void A_session_not_acting_as_the_schema_owner_is_refused_before_any_ddl_and_the_refusal_is_recorded()
    {
        using var database = new ProvisionedDatabase("migrator");
        var before = DateTime.UtcNow;

        // No activation was made and no role is assumed, so the session acts as pelveza_migrator
        // itself.
        var refused = Assert.Throws<InvalidOperationException>(() => MigrationOperation.Apply(database.ConnectionString("pelveza_migrator"), assumeRole: null));

        Assert.Contains("acting as 'pelveza_migrator'", refused.Message);
        // A null to_regclass for the EF history table shows that no DDL ran.
        Assert.False(database.Scalar<bool>("pelveza_migrator", "select to_regclass('public.\"__EFMigrationsHistory\"') is not null"));
        // The newest evidence file of this family written since the test began is taken; Last
        // throws if none was written.
        var evidence = new DirectoryInfo(EvidenceLocus.Root).GetFiles(MigrationInvocationEvidence.Family + "-*.json")
            .Where(f => f.LastWriteTimeUtc >= before).OrderBy(f => f.LastWriteTimeUtc).Last();
        Assert.Contains($"\"Outcome\": \"{MigrationInvocationEvidence.RefusedBeforeDdl}\"", File.ReadAllText(evidence.FullName));
    }

    [Fact]
    public void An_empty_password_fails_closed_with_exit_1_and_connects_to_nothing()
    {
        var applied = false;
        // An empty password must stop the run before the apply delegate is called, so the
        // connection factory's host, port and database are never used.
        var result = new MigrationRunner(new Typed(""), new MigratorConnectionFactory("localhost", 5432, "pelveza"), _ => applied = true).Run();

        Assert.Equal(1, result.ExitCode);
        Assert.False(applied);
    }

    [Fact]
    public void The_deployment_authority_with_no_descriptor_exits_1_and_says_why()
    {
        // The program reads this fixed path, and a real deployment's descriptor there would change
        // its answer.
        Assert.False(File.Exists(DeploymentLocus.DescriptorPath),
            $"{DeploymentLocus.DescriptorPath} exists on this machine (a provisioned deployment); this test needs it absent.");
        var run = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Pelveza.DeploymentAuthority.dll"), "show"])
        {
            RedirectStandardOutput = true,
        })!;
        // Stdout is read to the end before WaitForExit so that a full pipe cannot block the child
        // process.
        var output = run.StandardOutput.ReadToEnd();
        run.WaitForExit();

        Assert.Equal(1, run.ExitCode);
        Assert.Contains("it does not exist", output);
    }

    [Fact]
    public void The_deployment_authority_restores_a_backup_into_the_provisioned_database_whose_switches_then_serve_and_refuses_a_bare_one()
    {
        Assert.False(File.Exists(DeploymentLocus.DescriptorPath),
            $"{DeploymentLocus.DescriptorPath} exists on this machine (a provisioned deployment); this test writes its own.");
        using var source = ProvisionedDatabase.Migrated("restore");
        using var target = new ProvisionedDatabase("restore");
        // The migrated source supplies the artifact, the target has every switch but no schema,
        // and the bare database has neither.
        using var bare = new ProvisionedDatabase("restore", provision: false);
        var artifact = Path.Combine(Path.GetTempPath(), source.Name + ".backup");
        var cluster = source.Scalar<long>("pelveza_migrator", "select system_identifier from pg_control_system()");
        Assert.True(DeploymentDescriptor.WriteAtomic(new(source.Host, source.Port, source.Name, cluster.ToString()), DeploymentLocus.DescriptorPath).Written);
        try
        {
            Assert.True(BackupOperation.Run(source.Host, source.Port, source.Name, artifact).Passed);
            // Only the target's migration window is opened; both restores run inside it, and the
            // finally block relinquishes it.
            target.Execute(target.Name, "SELECT pelveza_activate_migration()", "pelveza_migration_activation");
            (int Code, string Output) restored, refused;
            try { (restored, refused) = (Restore(target.Name), Restore(bare.Name)); }
            finally { target.Execute(target.Name, "SELECT pelveza_relinquish_migration()", "pelveza_migration_activation"); }

            Assert.True(restored.Code == 0, restored.Output);
            Assert.StartsWith($"RESTORED. '{artifact}' is restored into '{target.Name}'", restored.Output);
            // Backing up the restored target shows that its backup switches work after the
            // restore; the membership check then shows the backup authority was relinquished.
            var backup = BackupOperation.Run(target.Host, target.Port, target.Name, artifact + ".next");
            Assert.True(backup.Passed, backup.Detail);
            Assert.False(target.Scalar<bool>("pelveza_backup", "select pg_has_role('pelveza_backup_authority', 'MEMBER')"));

            Assert.Equal(2, refused.Code);
            Assert.StartsWith($"REFUSED. Target database '{bare.Name}' does not provide pelveza_activate_migration() owned by pelveza_migration_authority", refused.Output);
            // An exit code of 2 and zero relations in public show that the bare database was left
            // untouched.
            Assert.Equal(0L, bare.Scalar<long>("pelveza_migrator", "select count(*) from pg_class where relnamespace = 'public'::regnamespace"));
        }
        finally
        {
            File.Delete(artifact);
            File.Delete(artifact + ".next");
            File.Delete(DeploymentLocus.DescriptorPath);
        }

        (int, string) Restore(string database)
        {
            var run = Process.Start(new ProcessStartInfo("dotnet",
                [Path.Combine(AppContext.BaseDirectory, "Pelveza.DeploymentAuthority.dll"), "restore", "--artifact", artifact, "--database", database])
            {
                RedirectStandardOutput = true,
            })!;
            var output = run.StandardOutput.ReadToEnd();
            run.WaitForExit();
            return (run.ExitCode, output);
        }
    }

    private sealed class Typed(string password) : IInteractivePasswordReader
    {
        public string ReadMigratorPassword(string prompt) => password;
    }
}
