using System;
using Pelveza.Deployment;
using Pelveza.ProvenanceStore;
using System.Security.AccessControl;
using System.Security.Principal;

/// Establishes the protected backup locus with a protected DACL: the writer
/// account `NT SERVICE\PelvezaBackup` may create and finalize its own
/// artifacts, SYSTEM and BUILTIN\Administrators keep custody, and no
/// BUILTIN\Users or serving-host write is inherited.
internal class Program
{
    private static int Main(string[] args)
    {
        try
        {
            var root = ProtectedBackupLocus.DefaultRoot;
            // The writer's rights are all on the directory itself: it can list it, create files,
            // append, read attributes, permissions and extended attributes, traverse, and delete.
            // No write-DACL or take-ownership right is included, so custody stays with SYSTEM and
            // Administrators.
            ProtectedNtfsDirectory.Establish(root, new[]
            {
                new DirectoryGrant("NT SERVICE\\PelvezaBackup",
                    FileSystemRights.ListDirectory | FileSystemRights.CreateFiles | FileSystemRights.AppendData |
                    FileSystemRights.ReadExtendedAttributes | FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes |
                    FileSystemRights.Delete | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize),
            });
            Console.WriteLine(
                $"protected backup locus established (protected DACL): {root}; " +
                "writer NT SERVICE\\PelvezaBackup (create/finalize own artifact); " +
                $"SYSTEM/Administrators custody; " +
                "no inherited BUILTIN\\Users, no inherited serving-host write.");
            return 0;
        }
        catch (Exception ex)
        {
            // Only the exception type and message are printed, on stderr, so stdout keeps just the
            // success line.
            Console.Error.WriteLine($"backup locus establishment failed: {ex.GetType().Name}: {ex.Message}");
            // Any failure exits nonzero, so scripts can stop here.
            return 1;
        }
    }
}
