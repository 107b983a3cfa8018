using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Win32.SafeHandles;

namespace WindowsPrivacy.Core
{
    /// <summary>
    /// Starts this program again, either from the installed copy when it is proven to be the
    /// running image, or from a per-user staged copy of the running image.
    /// </summary>
    public static class RunningFile
    {
        /// <summary>Message keys for a file that is not the running image.</summary>
        public const string StartKey = "ui.notRunningFile";
        public const string CopyKey = "watch.notRunningFile";

        /// <summary>
        /// Starts a copy of the running image with the given arguments.
        ///
        /// Elevated, the installed copy is verified first and started. Otherwise the installed copy
        /// is started when it is the same as the running image; else a staged per-user copy is.
        /// </summary>
        public static System.Diagnostics.Process StartAgain(string arguments, string verb)
        {
            // When elevated, a non-null result from EnsureInstalledCopy is the mismatch message
            // and stops the start. The verb is not applied on this path.
            if (SystemInfo.IsElevated())
            {
                string mismatch = WatchTask.EnsureInstalledCopy(StartPath);
                if (mismatch != null) throw new IOException(mismatch);
                return Process.Start(new ProcessStartInfo(WatchTask.InstalledExe, arguments) { UseShellExecute = true });
            }
            // The stream stays open until Process.Start returns. Its share mode allows only reads,
            // so the checked file cannot be replaced in between.
            using (FileStream present = InstalledCopyIfSame())
            {
                if (present != null)
                    return Process.Start(Info(WatchTask.InstalledExe, arguments, verb));
            }
            // The staged handles are held across the start and released afterwards. When the start
            // fails, the copy is deleted.
            Staged staged = Stage();
            try { return Process.Start(Info(staged.RealPath, arguments, verb)); }
            catch { staged.Dispose(); Forget(staged.RealPath); throw; }
            finally { staged.Dispose(); }
        }

        private static ProcessStartInfo Info(string file, string arguments, string verb)
        {
            var start = new ProcessStartInfo(file, arguments) { UseShellExecute = true };
            // A null or empty verb leaves the default action.
            if (!string.IsNullOrEmpty(verb)) start.Verb = verb;
            return start;
        }

        /// <summary>
        /// A stand-in for the data folder, used instead of Brand.UserDataDir when set.
        /// </summary>
        internal static string UserDirForTests;

        static string UserDir { get { return UserDirForTests ?? Brand.UserDataDir; } }

        /// <summary>
        /// The installed copy, but only when it is the running image.
        ///
        /// Swallows: a candidate that cannot be opened or compared is simply not used.
        /// </summary>
        static FileStream InstalledCopyIfSame()
        {
            // Any failure falls through to the staged copy.
            try { return SameCopy(WatchTask.InstalledExe); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Returns the held stream, which the caller then owns, or null when the candidate must not
        /// be used.
        /// </summary>
        internal static FileStream SameCopy(string candidate)
        {
            if (!File.Exists(candidate)) return null;
            // Held from here until the start: nothing can replace the file in between.
            var held = new FileStream(candidate, FileMode.Open, FileAccess.Read, FileShare.Read);
            bool keep = false;
            try
            {
                string path = NativeMethods.RealPath(held.SafeFileHandle);
                // The path resolved from the open handle must match the requested full path,
                // ignoring case. A name that leads to another object is refused.
                if (path == null || !string.Equals(path, Path.GetFullPath(candidate), StringComparison.OrdinalIgnoreCase)) return null;
                uint attrs; string fileId; System.DateTime creation;
                if (!NativeMethods.GetInfo(held.SafeFileHandle, out attrs, out fileId, out creation)) return null;
                var admins = new HashSet<SecurityIdentifier> {
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                    // TrustedInstaller
                    new SecurityIdentifier("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464") };
                // The file's own ACL must let only SYSTEM, Administrators or TrustedInstaller
                // write.
                if (TrustedFile.WhyUntrusted(held.GetAccessControl(), admins, false) != null) return null;
                // Anyone else able to write next to the file could replace it.
                if (!OnlyAdministratorsWriteNextTo(path, admins)) return null;
                System.Version candidateVersion = WatchTask.FileVersion(path);
                System.Version runningVersion = WatchTask.RunningVersion();
                // A candidate older than the running image is never used. A newer one is accepted
                // without any content comparison.
                if (candidateVersion == null || runningVersion == null || candidateVersion < runningVersion)
                    return null;
                // At exactly the running version, the copy has to be that same image: the same file
                // id, or else the same bytes.
                if (candidateVersion == runningVersion)
                {
                    using (FileStream running = Open(StartPath, StartKey))
                    {
                        string runningId;
                        // Ids are compared only when both are usable. Otherwise the bytes decide.
                        bool sameId = NativeMethods.GetInfo(running.SafeFileHandle, out attrs, out runningId, out creation)
                            && NativeMethods.IsUsableId(runningId)
                            && NativeMethods.IsUsableId(fileId)
                            && runningId == fileId;
                        if (!sameId && !SameContent(running, held)) return null;
                    }
                }
                // Ownership passes to the caller. On every other path, including exceptions, the
                // finally block closes the file.
                keep = true;
                return held;                  // handed to the start so nothing replaces it meanwhile
            }
            finally { if (!keep) held.Dispose(); }
        }

        /// <summary>
        /// True when the file's folder and every other entry in it can be written only by the given
        /// administrators, and the folder holds no subfolders or reparse points.
        /// </summary>
        static bool OnlyAdministratorsWriteNextTo(string file, ICollection<SecurityIdentifier> admins)
        {
            string dir = Path.GetDirectoryName(file);
            int error;
            // Held for the whole listing and comparison.
            using (var folder = NativeMethods.OpenHeld(dir, out error))
            {
                if (folder == null || !IsRealFolder(folder)) return false;
                var folderSecurity = new DirectorySecurity();
                // The folder's ACL is read from the held handle, not looked up again by name.
                folderSecurity.SetSecurityDescriptorBinaryForm(NativeMethods.SecurityOf(folder));
                if (TrustedFile.WhyUntrusted(folderSecurity, admins, true) != null) return false;
                foreach (string entry in Directory.EnumerateFileSystemEntries(dir))
                {
                    // The candidate itself was checked by the caller.
                    if (string.Equals(entry, file, StringComparison.OrdinalIgnoreCase)) continue;
                    // A single subfolder or reparse point fails the whole folder.
                    if ((File.GetAttributes(entry) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) return false;
                    if (TrustedFile.WhyUntrusted(File.GetAccessControl(entry), admins, false) != null) return false;
                }
                return true;
            }
        }

        static bool SameContent(Stream first, Stream second)
        {
            // Different lengths answer without reading. Both positions are reset and left at the
            // end, including the stream handed back by SameCopy.
            if (first.Length != second.Length) return false;
            first.Position = 0; second.Position = 0;
            var firstBuffer = new byte[81920];
            var secondBuffer = new byte[81920];
            while (true)
            {
                int read = first.Read(firstBuffer, 0, firstBuffer.Length);
                if (read == 0)
                {
                    // The first stream has ended; the second must end too.
                    return second.Read(secondBuffer, 0, 1) == 0;
                }
                int filled = 0;
                while (filled < read)
                {
                    // Read may return fewer bytes than asked, so the second stream is filled to
                    // the first's count. Ending early means different content.
                    int r = second.Read(secondBuffer, filled, read - filled);
                    if (r <= 0) return false;
                    filled += r;
                }
                for (int i = 0; i < read; i++)
                    if (firstBuffer[i] != secondBuffer[i]) return false;
            }
        }

        internal sealed class Staged : IDisposable
        {
            internal string Path;
            internal string RealPath;
            internal SafeFileHandle Folder, Above;
            internal FileStream Copy;
            public void Dispose()
            {
                // Safe to call twice, since the fields are nulled. Path and RealPath survive, so
                // the caller can still delete the file.
                if (Copy != null) Copy.Dispose();
                if (Folder != null) Folder.Dispose();
                if (Above != null) Above.Dispose();
                Copy = null; Folder = null; Above = null;
            }
        }

        /// <summary>
        /// A per-user copy of the running image, started instead of it. Every object is handed back
        /// to the caller held open.
        /// </summary>
        internal static Staged Stage()
        {
            var s = new Staged();
            string root = Path.Combine(UserDir, "start");
            bool exists = false;
            try
            {
                // The data folder and the staging folder are both opened as checked plain folders
                // and kept open in the result.
                s.Above = CheckedFolder(UserDir);
                if (s.Above == null) throw Unusable(UserDir);
                s.Folder = RealFolder(root, OwnSecurity());
                if (s.Folder == null) throw Unusable(root);
                // A folder left in place with a foreign ACL is removed and created again.
                string reason = Why(s.Folder);
                if (reason != null)
                {
                    s.Folder.Dispose(); s.Folder = null;
                    Remove(root);
                    s.Folder = RealFolder(root, OwnSecurity());
                    if (s.Folder == null) throw Unusable(root);
                    reason = Why(s.Folder);
                    // A second unusable ACL after re-creation is reported together with its
                    // reason.
                    if (reason != null) throw Unusable(root + " (" + reason + ")");
                }

                // Older copies are removed before a new name is chosen.
                try { foreach (string old in Directory.GetFiles(root, "*AlriNor.PrivacyProtector.exe")) if (DateTime.UtcNow - File.GetCreationTimeUtc(old) > TimeSpan.FromMinutes(5)) Forget(old); }
                catch (Exception) { }

                // Each call uses a fresh random name. CreateNew below fails rather than reuse a
                // file already at that name.
                string guid = Guid.NewGuid().ToString("N");
                string name = guid + "_AlriNor.PrivacyProtector.exe", writtenId = null;
                s.Path = Path.Combine(root, name);
                uint attrs; DateTime creation;
                using (var source = Open(StartPath, StartKey))
                {
                    using (var copy = new FileStream(s.Path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.WriteThrough))
                    {
                        // Set only once creation has succeeded, so the catch deletes only a file
                        // this call made.
                        exists = true;
                        source.CopyTo(copy);
                        copy.Flush(true);
                        // The result is not checked. When writtenId is not usable, only the
                        // real-path comparison below verifies the copy.
                        NativeMethods.GetInfo(copy.SafeFileHandle, out attrs, out writtenId, out creation);
                    }
                }
                // The copy is reopened read-only and shared for reading, so it can be started but
                // not rewritten while it is held.
                s.Copy = OpenCopy(s.Path);

                // The object that was written is the object that is started: its file id and its
                // real path are checked against what the creation produced.
                string openedId;
                bool verified = NativeMethods.GetInfo(s.Copy.SafeFileHandle, out attrs, out openedId, out creation)
                    && (!NativeMethods.IsUsableId(writtenId) || openedId == writtenId);
                string real = NativeMethods.RealPath(s.Folder);
                s.RealPath = NativeMethods.RealPath(s.Copy.SafeFileHandle);
                // The copy's real path must be the folder's real path plus the chosen name,
                // compared ignoring case.
                if (!verified || s.RealPath == null || real == null || !string.Equals(s.RealPath, Path.Combine(real, name), StringComparison.OrdinalIgnoreCase))
                    throw Unusable(s.Path + " → " + (s.RealPath ?? "?"));
            }
            catch
            {
                s.Dispose();
                if (exists) Forget(s.Path);
                throw;
            }
            return s;
        }

        /// <summary>The staged copy's own path, for callers that inspect it. The staging is removed.</summary>
        internal static string StageCopy()
        {
            // Disposing releases the handles only; the copied file itself stays on disk.
            using (var staged = Stage()) return staged.Path;
        }

        static IOException Unusable(string what)
        {
            return new IOException(L.F("ui.startCopyFailed", what));
        }

        // Retries briefly while the new copy is still locked.
        static System.IO.FileStream OpenCopy(string staged)
        {
            // At most 21 attempts, 40 ms apart (about 800 ms of waiting). A failure on the last
            // attempt propagates.
            for (int attempt = 0; ; attempt++)
            {
                try { return new FileStream(staged, FileMode.Open, FileAccess.Read, FileShare.Read); }
                catch (IOException) when (attempt < 20) { System.Threading.Thread.Sleep(40); }
                catch (UnauthorizedAccessException) when (attempt < 20) { System.Threading.Thread.Sleep(40); }
            }
        }

        /// <summary>
        /// Creates the folder when needed and returns it held, or null when after three attempts
        /// the path is still not a plain folder.
        /// </summary>
        static SafeFileHandle RealFolder(string dir, byte[] security)
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // A file or reparse point at the name is removed before creating.
                if (Exists(dir) && !IsRealFolder(dir)) Remove(dir);
                int error;
                // The creation result is not used; the open and the check below decide.
                if (security != null) NativeMethods.CreateFolder(dir, security, out error);
                else {
                    try { Directory.CreateDirectory(dir); }
                    catch (Exception) { }
                }
                var held = NativeMethods.OpenHeld(dir, out error);
                if (held != null)
                {
                    // One handle for both questions: the folder handed back is the object checked.
                    if (IsRealFolder(held)) return held;
                    held.Dispose();
                    Remove(dir);
                }
            }
            return null;
        }

        /// <summary>
        /// The folder above ours, created when needed and held. Null when it cannot be opened or
        /// is not a plain folder.
        /// </summary>
        static SafeFileHandle CheckedFolder(string dir)
        {
            // A creation failure is ignored; the open below decides.
            try { Directory.CreateDirectory(dir); }
            catch (Exception) { }
            int error;
            var held = NativeMethods.OpenHeld(dir, out error);
            // Same single-handle contract as RealFolder.
            if (held == null) return null;
            if (IsRealFolder(held)) return held;
            held.Dispose();
            return null;
        }

        /// <summary>
        /// A protected ACL owned by the current user, granting full control only to that user,
        /// SYSTEM and Administrators.
        /// </summary>
        static byte[] OwnSecurity()
        {
            var user = WindowsIdentity.GetCurrent().User;
            var ownership = new DirectorySecurity();
            // Without a user SID, the owner is left unset and only SYSTEM and Administrators get
            // rules.
            if (user != null) ownership.SetOwner(user);
            // Protected, and inherited rules are not kept, so the parent's ACL adds nothing.
            ownership.SetAccessRuleProtection(true, false);
            foreach (var sid in new[] {
                user,
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null) })
                if (sid != null) ownership.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            return ownership.GetSecurityDescriptorBinaryForm();
        }

        /// <summary>
        /// Why the staging folder is not usable, or null when it is. When the ACL cannot be read,
        /// the error message is the reason.
        /// </summary>
        static string Why(SafeFileHandle folder)
        {
            try
            {
                var descriptor = new DirectorySecurity();
                descriptor.SetSecurityDescriptorBinaryForm(NativeMethods.SecurityOf(folder));
                var admins = new HashSet<SecurityIdentifier> {
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null) };
                var mine = WindowsIdentity.GetCurrent().User;
                if (mine != null) admins.Add(mine);                 // the running user's own folder
                return TrustedFile.WhyUntrusted(descriptor, admins, false);
            }
            catch (Exception e) { return e.Message; }
        }

        /// <summary>
        /// True only when the path is a plain folder: not a file and not a reparse point.
        /// </summary>
        static bool IsRealFolder(string path)
        {
            try
            {
                FileAttributes attrs = File.GetAttributes(path);
                return (attrs & FileAttributes.Directory) != 0 && (attrs & FileAttributes.ReparsePoint) == 0;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// The same question, judged from a held handle.
        /// </summary>
        static bool IsRealFolder(SafeFileHandle h)
        {
            uint attrs; string fileId; System.DateTime creation;
            return NativeMethods.GetInfo(h, out attrs, out fileId, out creation)
                && (attrs & (uint)FileAttributes.Directory) != 0 && (attrs & (uint)FileAttributes.ReparsePoint) == 0;
        }

        /// <summary>
        /// False only for a missing name. An unreadable one counts as existing.
        /// </summary>
        static bool Exists(string path)
        {
            try { File.GetAttributes(path); return true; }
            catch (System.IO.FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Removes whatever is at the path: an empty folder or a file.
        /// </summary>
        static void Remove(string path)
        {
            // A folder is deleted only when empty; every failure is ignored.
            try { if ((File.GetAttributes(path) & FileAttributes.Directory) != 0) Directory.Delete(path, false); else File.Delete(path); }
            catch (Exception) { }
        }

        /// <summary>
        /// Deletes the staged file, ignoring any failure.
        /// </summary>
        static void Forget(string staged) { try { File.Delete(staged); } catch (Exception) { } }

        /// <summary>
        /// Removes staged copies older than five minutes from this user's staging folder, and the
        /// folder itself once it is empty.
        /// </summary>
        public static void CleanStartCopies()
        {
            // An elevated process does not touch the per-user folder.
            if (SystemInfo.IsElevated()) return;         // per-user data only
            try
            {
                string dir = Path.Combine(UserDir, "start");
                if (!Directory.Exists(dir)) return;
                using (var held = RealFolder(dir, null))
                {
                    if (held == null) return;
                    foreach (string old in Directory.GetFiles(dir, "*AlriNor.PrivacyProtector.exe"))
                    {
                        // A creation time that cannot be read does not protect the file; it is
                        // deleted.
                        try { if (DateTime.UtcNow - File.GetCreationTimeUtc(old) < TimeSpan.FromMinutes(5)) continue; }
                        catch (Exception) { }
                        Forget(old);
                    }
                }
                // The folder is deleted only when empty. Any error ends the cleanup silently.
                if (!Enumerable.Any(Directory.EnumerateFileSystemEntries(dir)))
                    Directory.Delete(dir);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The path of the running copy of this program, for starting it again.
        /// </summary>
        public static string StartPath
        {
            get { using (var p = Process.GetCurrentProcess()) return p.MainModule.FileName; }
        }

        /// <summary>
        /// Opens a file for reading. The open is refused when the file is not the image of the
        /// running process.
        /// </summary>
        public static FileStream Open(string path, string messageKey = StartKey)
        {
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                // The running image's device-form name. Without it, every open is refused.
                string device = NativeMethods.RunningImageName();
                if (device == null)
                    throw new NotRunningFileException(path, messageKey);

                using (SafeFileHandle running = NativeMethods.OpenByDeviceName(device))
                {
                    // Compared by file id when both ids are usable, otherwise by device name.
                    uint attrs; System.DateTime creation;
                    string openedId, runningId = null;
                    bool openedUsable = NativeMethods.GetInfo(stream.SafeFileHandle, out attrs, out openedId, out creation)
                        && NativeMethods.IsUsableId(openedId);
                    bool runningUsable = running != null
                        && NativeMethods.GetInfo(running, out attrs, out runningId, out creation)
                        && NativeMethods.IsUsableId(runningId);
                    // File ids decide when both are usable. Otherwise the device names must match,
                    // ignoring case.
                    if (openedUsable && runningUsable)
                    {
                        if (runningId != openedId)
                            throw new NotRunningFileException(path, messageKey);
                        return stream;
                    }
                    string openedDevice = NativeMethods.DeviceName(stream.SafeFileHandle);
                    if (openedDevice == null || !string.Equals(device, openedDevice, StringComparison.OrdinalIgnoreCase))
                        throw new NotRunningFileException(path, messageKey);
                    return stream;
                }
            }
            catch
            {
                // The stream is closed on every refusal. On success it belongs to the caller.
                stream.Dispose();
                throw;
            }
        }

        /// <summary>Raised when a file is not the one that is running, with the sentence to show the user.</summary>
        public sealed class NotRunningFileException : IOException
        {
            public NotRunningFileException(string path, string messageKey)
                : base(L.F(messageKey, path)) { }
        }
    }
}
