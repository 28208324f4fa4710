using System.Security.AccessControl;
using System.Security.Principal;

namespace Pelveza.ProvenanceStore;

/// <summary>One account and the rights it holds on a protected directory.</summary>
public sealed record DirectoryGrant(string Account, FileSystemRights Rights);

/// <summary>
/// A directory whose access list is protected: inheritance is off, earlier explicit rules are
/// removed, LocalSystem and Administrators hold full control, and each grant holds exactly its
/// rights. Every rule reaches files and subdirectories created later. The access list is the
/// Windows one; elsewhere the ACL API throws PlatformNotSupportedException.
/// </summary>
public static class ProtectedNtfsDirectory
{
    /// <summary>Creates the directory if it is missing and protects it with the grants.</summary>
    public static void Establish(string path, DirectoryGrant[] grants)
    {
        Directory.CreateDirectory(path);
        Protect(path, grants);
    }

    /// <summary>Replaces the access list of an existing directory.</summary>
    public static void Protect(string dir, IEnumerable<DirectoryGrant> grants)
    {
        var info = new DirectoryInfo(dir);
        DirectorySecurity acl = info.GetAccessControl();
        // Turning inheritance off without preserving it drops inherited rules, so only the rules
        // added below apply.
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        // Explicit rules are removed too, so running this twice does not pile up grants.
        foreach (FileSystemAccessRule rule in
                 acl.GetAccessRules(true, false, typeof(SecurityIdentifier)))
            acl.RemoveAccessRuleSpecific(rule);
        // Both flags make every rule reach files and subdirectories created later, such as newly
        // claimed attempts.
        const InheritanceFlags both = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        acl.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            FileSystemRights.FullControl, both, PropagationFlags.None, AccessControlType.Allow));
        acl.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            FileSystemRights.FullControl, both, PropagationFlags.None, AccessControlType.Allow));
        // Each account name is resolved through NTAccount, so an unknown account name fails only
        // when the rules are applied.
        foreach (DirectoryGrant grant in grants)
            acl.AddAccessRule(new FileSystemAccessRule(new NTAccount(grant.Account),
                grant.Rights, both, PropagationFlags.None, AccessControlType.Allow));
        info.SetAccessControl(acl);
    }
}
