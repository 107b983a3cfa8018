using System;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace WindowsPrivacy.Core
{
    /// <summary>
    /// Keys that refuse even the administrators (owned by TrustedInstaller or SYSTEM): the key's
    /// owner and DACL are saved in the backup as SDDL under "acl:" + the key, the administrators get
    /// write access, and the saved ACL goes back after the revert.
    /// </summary>
    public static class RegistryAcl
    {
        /// <summary>
        /// Owner and DACL only; the SACL is neither saved nor restored.
        /// </summary>
        const AccessControlSections Saved = AccessControlSections.Owner | AccessControlSections.Access;

        static string BackupKey(ResolvedRegPath rp)
        {
            return "acl:" + rp.BackupPath;
        }

        static RegistryKey Open(RegistryKey root, ResolvedRegPath rp, RegistryRights rights)
        {
            return root.OpenSubKey(rp.SubKey, RegistryKeyPermissionCheck.ReadWriteSubTree, rights);
        }

        /// <summary>
        /// Saves the key's ACL (once: the first one is the original) and grants the administrators
        /// write access, taking ownership first when even the permissions may not be changed.
        /// False when the key does not exist.
        /// </summary>
        public static bool GrantAdmins(ResolvedRegPath rp, BackupStore backup)
        {
            var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            // Opening with TakeOwnership below needs this privilege enabled.
            NativeMethods.EnablePrivilege("SeTakeOwnershipPrivilege");
            using (var root = rp.OpenBase())
            {
                // Opened with ReadPermissions only and read before anything changes, so the saved
                // SDDL is the key's original.
                using (var key = Open(root, rp, RegistryRights.ReadPermissions))
                {
                    if (key == null) return false;
                    // RecordIfAbsent keeps the first saved ACL. A second grant on the same key
                    // does not overwrite it with the already widened one.
                    backup.RecordIfAbsent(BackupKey(rp), new BackupEntry
                    {
                        Existed = true, Kind = "Acl",
                        Value = key.GetAccessControl(Saved).GetSecurityDescriptorSddlForm(Saved)
                    });
                }
                RegistryKey aclKey;
                try { aclKey = Open(root, rp, RegistryRights.ReadPermissions | RegistryRights.ChangePermissions); }
                catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException)
                {
                    // The owner may always change the DACL.
                    using (var ownerKey = Open(root, rp, RegistryRights.TakeOwnership))
                    {
                        // This descriptor carries only an owner, so only the owner is written; the
                        // DACL is changed after reopening.
                        var owner = new RegistrySecurity();
                        owner.SetOwner(admins);
                        ownerKey.SetAccessControl(owner);
                    }
                    aclKey = Open(root, rp, RegistryRights.ReadPermissions | RegistryRights.ChangePermissions);
                }
                using (aclKey)
                {
                    var sec = aclKey.GetAccessControl(AccessControlSections.Access);
                    // The allow rule is added next to the existing ones, and nothing is removed.
                    sec.AddAccessRule(new RegistryAccessRule(admins, RegistryRights.ReadKey | RegistryRights.WriteKey, AccessControlType.Allow));
                    aclKey.SetAccessControl(sec);
                }
            }
            return true;
        }

        /// <summary>Puts back the ACL saved for this key and forgets it. Null when none was saved.</summary>
        public static string RestoreIfBackedUp(ResolvedRegPath rp, BackupStore backup)
        {
            var entry = backup.Get(BackupKey(rp));
            if (entry == null) return null;
            var sec = new RegistrySecurity();
            // Only owner and DACL are parsed, matching what was saved.
            sec.SetSecurityDescriptorSddlForm(entry.Value, Saved);
            // Handing the key back to another owner (TrustedInstaller) needs the restore privilege.
            NativeMethods.EnablePrivilege("SeRestorePrivilege");
            NativeMethods.EnablePrivilege("SeTakeOwnershipPrivilege");
            bool restored;
            using (var root = rp.OpenBase())
            using (var key = Open(root, rp, RegistryRights.ChangePermissions | RegistryRights.TakeOwnership))
            {
                // With the key gone nothing is written and null comes back.
                restored = key != null;
                if (restored) key.SetAccessControl(sec);
            }
            // A key that is gone took its ACL with it.
            backup.Remove(BackupKey(rp));
            return restored ? L.T("acl.restored") : null;
        }
    }
}
