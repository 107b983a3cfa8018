using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using WindowsPrivacy.Core;
using Xunit;

namespace AlriNor.PrivacyProtector.Tests
{
    public class NativeTests
    {
        static readonly SecurityIdentifier Admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        static readonly SecurityIdentifier Users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
        /// <summary>
        /// S-1-3-0 is the well-known CREATOR OWNER SID.
        /// </summary>
        static readonly SecurityIdentifier CreatorOwner = new SecurityIdentifier("S-1-3-0");
        const InheritanceFlags Both = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;

        public NativeTests() { L.Lang = "en"; }

        static FileSystemAccessRule Allow(SecurityIdentifier who, FileSystemRights rights,
            InheritanceFlags inherit = Both, PropagationFlags propagation = PropagationFlags.None)
        {
            return new FileSystemAccessRule(who, rights, inherit, propagation, AccessControlType.Allow);
        }

        // A folder the way the data folder is built (DataFolder.NewSecurity), read back from its binary
        // form as OpenSecured does.
        static DirectorySecurity Folder(SecurityIdentifier owner, params FileSystemAccessRule[] extra)
        {
            var sec = new DirectorySecurity();
            sec.SetOwner(owner);
            // Protects the folder from inheritance and drops inherited entries, so only the rules
            // added here apply.
            sec.SetAccessRuleProtection(true, false);
            sec.AddAccessRule(Allow(Admins, FileSystemRights.FullControl));
            sec.AddAccessRule(Allow(Users, FileSystemRights.ReadAndExecute));
            foreach (var rule in extra) sec.AddAccessRule(rule);
            var back = new DirectorySecurity();
            back.SetSecurityDescriptorBinaryForm(sec.GetSecurityDescriptorBinaryForm());
            return back;
        }

        [Fact]
        public void FolderIsTrustedOnlyWithTrustedOwnerAndNoForeignWriter()
        {
            var trusted = TrustedFile.Writers();
            // With false as the last argument, the right to create entries is not counted as
            // writing.
            Assert.Null(TrustedFile.WhyUntrusted(Folder(Admins), trusted, false));
            // Inherit-only entries reach only the children, which are judged on their own.
            Assert.Null(TrustedFile.WhyUntrusted(Folder(Admins,
                Allow(CreatorOwner, FileSystemRights.FullControl, Both, PropagationFlags.InheritOnly),
                Allow(Users, FileSystemRights.Modify, Both, PropagationFlags.InheritOnly)), trusted, false));

            // A slipped-in write entry, or an owner who can rewrite the DACL at will.
            Assert.Contains("Users", TrustedFile.WhyUntrusted(Folder(Admins, Allow(Users, FileSystemRights.Modify)), trusted, false));
            // ChangePermissions counts as writing, because it lets the holder grant himself
            // anything.
            Assert.Contains("Users", TrustedFile.WhyUntrusted(Folder(Admins, Allow(Users, FileSystemRights.ChangePermissions)), trusted, false));
            Assert.Contains("Users", TrustedFile.WhyUntrusted(Folder(Users), trusted, false));
            // The owner is trusted only when the caller says so (the staging folder adds its user).
            Assert.NotNull(TrustedFile.WhyUntrusted(Folder(Admins), new[] { Users }, false));
        }

        [Fact]
        public void CreatingEntriesCountsOnlyForTheInstalledCopysFolder()
        {
            // %ProgramData% lets users add files and folders: what they add is theirs and refused on
            // its own, but next to the installed exe nobody else may place anything.
            var sec = Folder(Admins, Allow(Users, FileSystemRights.CreateFiles | FileSystemRights.CreateDirectories
                | FileSystemRights.WriteAttributes | FileSystemRights.WriteExtendedAttributes, InheritanceFlags.ContainerInherit));
            var trusted = TrustedFile.Writers();
            Assert.Null(TrustedFile.WhyUntrusted(sec, trusted, false));
            Assert.Contains("Users", TrustedFile.WhyUntrusted(sec, trusted, true));
        }

        // Built afresh per case: Mono cannot remove an access rule.
        static FileSecurity FileSec(SecurityIdentifier owner, params FileSystemAccessRule[] extra)
        {
            var sec = new FileSecurity();
            sec.SetOwner(owner);
            // Without protection, inherited rules do not matter for the check, because the ACL is
            // only built in memory.
            sec.AddAccessRule(new FileSystemAccessRule(Admins, FileSystemRights.FullControl, AccessControlType.Allow));
            sec.AddAccessRule(new FileSystemAccessRule(Users, FileSystemRights.Read, AccessControlType.Allow));
            foreach (var rule in extra) sec.AddAccessRule(rule);
            return sec;
        }

        [Fact]
        public void FileWithForeignWriteEntryOrOwnerIsUntrusted()
        {
            var trusted = TrustedFile.Writers();
            Assert.Null(TrustedFile.WhyUntrusted(FileSec(Admins), trusted, false));
            // In a file, write data is the content itself.
            Assert.Contains("Users", TrustedFile.WhyUntrusted(FileSec(Admins,
                new FileSystemAccessRule(Users, FileSystemRights.WriteData, AccessControlType.Allow)), trusted, false));
            // A deny entry only takes away.
            Assert.Null(TrustedFile.WhyUntrusted(FileSec(Admins,
                new FileSystemAccessRule(Users, FileSystemRights.FullControl, AccessControlType.Deny)), trusted, false));
            Assert.Contains("Users", TrustedFile.WhyUntrusted(FileSec(Users), trusted, false));
        }

        [Fact]
        public void OnlySharingAndLockViolationsAreBusy()
        {
            // 0x80070020 and 0x80070021 are the HRESULTs of Win32 errors 32 (sharing violation)
            // and 33 (lock violation).
            Assert.True(TrustedFile.IsBusy(new IOException("held", unchecked((int)0x80070020))));
            Assert.True(TrustedFile.IsBusy(new IOException("locked", unchecked((int)0x80070021))));
            Assert.False(TrustedFile.IsBusy(new UnauthorizedAccessException("denied")));      // 0x80070005
            Assert.False(TrustedFile.IsBusy(new IOException("denied", unchecked((int)0x80070005))));
            // Only the full HRESULT counts: a bare 0x20 without the Win32 facility is not busy.
            Assert.False(TrustedFile.IsBusy(new IOException("other facility", 0x20)));
            Assert.False(TrustedFile.IsBusy(new UntrustedFileException("x", "why")));
        }

        [Fact]
        public void OnlyANonZeroFileIdIsUsable()
        {
            Assert.False(NativeMethods.IsUsableId(null));
            // The part after the colon is the id; all zeros is not usable, while any non-zero
            // value is.
            Assert.False(NativeMethods.IsUsableId("00000000A1B2C3D4:00000000000000000000000000000000"));
            Assert.True(NativeMethods.IsUsableId("00000000A1B2C3D4:000000000000000000000000000004D2"));
        }
    }
}
