using System.Security.AccessControl;
using System.Security.Principal;

namespace SelvaFen.Core.Storage;

/// <summary>Sets who may read and change the program's data folder — Administrators and SYSTEM only,
/// with nothing inherited — so a standard user cannot change the tasks and settings stored there.</summary>
public static class DataFolderSecurity
{
    /// <summary>
    /// Well-known SIDs are used, so the rules do not depend on the language of the account names.
    /// </summary>
    private static readonly SecurityIdentifier Administrators = new(WellKnownSidType.BuiltinAdministratorsSid, null);
    private static readonly SecurityIdentifier LocalSystem = new(WellKnownSidType.LocalSystemSid, null);

    /// <summary>Whether this process runs as SYSTEM or as an administrator — only they can set the owner
    /// and protection that <see cref="IsSecured"/> checks.</summary>
    public static bool CanApply
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            // With UAC, an administrator's unelevated process is not in the role and gets false.
            return identity.User == LocalSystem || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>Whether the folder is already locked down — so it isn't rewritten at every start.</summary>
    public static bool IsSecured(string folder)
    {
        if (!Directory.Exists(folder)) return false;

        var acl = new DirectoryInfo(folder).GetAccessControl();
        // Protection and owner are checked first, so the slower walk of the entries runs only when
        // these pass.
        if (!acl.AreAccessRulesProtected || acl.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner || owner != Administrators)
            return false;

        // Every rule, granting or denying, must belong to Administrators or SYSTEM.
        var rules = acl.GetAccessRules(true, true, typeof(SecurityIdentifier))
            .Cast<FileSystemAccessRule>();
        // Inherited rules are included as well. With protection on, there are none, but the check
        // holds either way.
        return rules.All(r => r.IdentityReference is SecurityIdentifier sid && (sid == Administrators || sid == LocalSystem))
            // and no entry below may keep rules of its own that Apply could not reset, so the next Apply tries again.
            && new DirectoryInfo(folder).EnumerateFileSystemInfos("*", SearchOption.AllDirectories).All(IsReset);
    }

    private static bool IsReset(FileSystemInfo entry)
    {
        FileSystemSecurity acl = entry is DirectoryInfo directory ? directory.GetAccessControl() : ((FileInfo)entry).GetAccessControl();
        // An entry passes only when it inherits and has no explicit rule of its own.
        return !acl.AreAccessRulesProtected && acl.GetAccessRules(true, false, typeof(SecurityIdentifier)).Count == 0;
    }

    public static void Apply(string folder)
    {
        // Returns the existing folder when there is one, so Apply also serves to repair.
        var directory = Directory.CreateDirectory(folder);

        var acl = new DirectorySecurity();
        acl.SetOwner(Administrators);
        // Protected: no ACEs are inherited from the parent, so nothing weaker can sneak in.
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        // Both rules flow to every subfolder and file, which is what Reset relies on.
        var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        acl.AddAccessRule(new FileSystemAccessRule(Administrators, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        acl.AddAccessRule(new FileSystemAccessRule(LocalSystem, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        // Writing the owner needs the rights that CanApply checks for.
        directory.SetAccessControl(acl);

        // Existing children get the same owner and go back to inheriting the folder's rules,
        // dropping any explicit ones.
        foreach (var entry in directory.EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
        {
            // A skipped entry makes IsSecured false, so the next start runs Apply again.
            try { Reset(entry); }
            // An entry that cannot be reset now is skipped.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private static void Reset(FileSystemInfo entry)
    {
        if (entry is DirectoryInfo directory)
        {
            var child = new DirectorySecurity();
            child.SetOwner(Administrators);
            // With no explicit rules and inheritance on, the entry carries only the two rules from
            // the folder.
            child.SetAccessRuleProtection(isProtected: false, preserveInheritance: false);
            directory.SetAccessControl(child);
        }
        else if (entry is FileInfo file)
        {
            var child = new FileSecurity();
            child.SetOwner(Administrators);
            child.SetAccessRuleProtection(isProtected: false, preserveInheritance: false);
            file.SetAccessControl(child);
        }
    }
}
