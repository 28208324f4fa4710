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
        try { session = MigrationOperation.Apply(database.ConnectionString("pelveza_migrator"), MigrationOperation.OwnershipRole); }
        finally { database.Execute(database.Name, "SELECT pelveza_relinquish_migration()", "pelveza_migration_activation"); }

        Assert.Equal(new MigrationSessionEvidence("pelveza_schema_owner", "pelveza_schema_owner", "pelveza_migrator", database.Name), session);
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

        var refused = Assert.Throws<InvalidOperationException>(() => MigrationOperation.Apply(database.ConnectionString("pelveza_migrator"), assumeRole: null));

        Assert.Contains("acting as 'pelveza_migrator'", refused.Message);
        Assert.False(database.Scalar<bool>("pelveza_migrator", "select to_regclass('public.\"__EFMigrationsHistory\"') is not null"));
        var evidence = new DirectoryInfo(EvidenceLocus.Root).GetFiles(MigrationInvocationEvidence.Family + "-*.json")
            .Where(f => f.LastWriteTimeUtc >= before).OrderBy(f => f.LastWriteTimeUtc).Last();
        Assert.Contains($"\"Outcome\": \"{MigrationInvocationEvidence.RefusedBeforeDdl}\"", File.ReadAllText(evidence.FullName));
    }

    [Fact]
    public void An_empty_password_fails_closed_with_exit_1_and_connects_to_nothing()
    {
        var applied = false;
        var result = new MigrationRunner(new Typed(""), new MigratorConnectionFactory("localhost", 5432, "pelveza"), _ => applied = true).Run();

        Assert.Equal(1, result.ExitCode);
        Assert.False(applied);
    }

    [Fact]
    public void The_deployment_authority_with_no_descriptor_exits_1_and_says_why()
    {
        Assert.False(File.Exists(DeploymentLocus.DescriptorPath),
            $"{DeploymentLocus.DescriptorPath} exists on this machine (a provisioned deployment); this test needs it absent.");
        var run = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Pelveza.DeploymentAuthority.dll"), "show"])
        {
            RedirectStandardOutput = true,
        })!;
        var output = run.StandardOutput.ReadToEnd();
        run.WaitForExit();

        Assert.Equal(1, run.ExitCode);
        Assert.Contains("it does not exist", output);
    }

    [Fact]
    public void The_deployment_authority_restores_a_scheduled_backup_into_an_empty_target_of_the_verified_cluster()
    {
        Assert.False(File.Exists(DeploymentLocus.DescriptorPath),
            $"{DeploymentLocus.DescriptorPath} exists on this machine (a provisioned deployment); this test writes its own.");
        using var source = ProvisionedDatabase.Migrated("restore");
        using var target = new ProvisionedDatabase("restore", provision: false);
        var artifact = Path.Combine(Path.GetTempPath(), source.Name + ".backup");
        var cluster = source.Scalar<long>("pelveza_migrator", "select system_identifier from pg_control_system()");
        Assert.True(DeploymentDescriptor.WriteAtomic(new(source.Host, source.Port, source.Name, cluster.ToString()), DeploymentLocus.DescriptorPath).Written);
        try
        {
            Assert.True(BackupOperation.Run(source.Host, source.Port, source.Name, artifact).Passed);
            source.Execute(source.Name, "SELECT pelveza_activate_migration()", "pelveza_migration_activation");
            Process run;
            string output;
            try
            {
                run = Process.Start(new ProcessStartInfo("dotnet",
                    [Path.Combine(AppContext.BaseDirectory, "Pelveza.DeploymentAuthority.dll"), "restore", "--artifact", artifact, "--database", target.Name])
                {
                    RedirectStandardOutput = true,
                })!;
                output = run.StandardOutput.ReadToEnd();
                run.WaitForExit();
            }
            finally { source.Execute(source.Name, "SELECT pelveza_relinquish_migration()", "pelveza_migration_activation"); }

            Assert.True(run.ExitCode == 0, output);
            Assert.StartsWith($"RESTORED. '{artifact}' is restored into '{target.Name}'", output);
        }
        finally
        {
            File.Delete(artifact);
            File.Delete(DeploymentLocus.DescriptorPath);
        }
    }

    private sealed class Typed(string password) : IInteractivePasswordReader
    {
        public string ReadMigratorPassword(string prompt) => password;
    }
}
