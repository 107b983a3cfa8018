using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace WindowsPrivacy.Core
{
    // Where the program keeps its data, and how the copy left by the old name is taken over.
    public static class DataFolder
    {
        const string BackupName = "backup.json";
        public const string AsideSuffix = ".unsecured_";
        public const string TakenOverMark = "taken_over_";
        public const string ForeignMark = "foreign_folders.txt";
        const int ERROR_SHARING_VIOLATION = 32;
        const int ERROR_LOCK_VIOLATION = 33;

        static readonly SecurityIdentifier Admins =
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        static readonly SecurityIdentifier LocalSystem =
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        static readonly SecurityIdentifier Users =
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
        static readonly string[] Copied = { "profile.json", "watch_state.json" };
        /// <summary>
        /// Our own aside suffix: the 14 digits of the yyyyMMddHHmmss stamp, then optionally "_" and
        /// up to 8 lowercase hex digits. EnsureFolder appends six, taken from a Guid.
        /// </summary>
        static readonly Regex OwnStamp = new Regex(@"^\d{14}(_[0-9a-f]{1,8})?$",
            RegexOptions.CultureInvariant);
        static readonly List<string> Problems = new List<string>();
        static readonly List<string> Infos = new List<string>();

        // Folders already reported as foreign: they are named once, not at every start.
        static HashSet<string> ForeignSeen(string dataDir)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var path = Path.Combine(dataDir, ForeignMark);
                // A mark over 1 MiB (1048576 bytes), or one that cannot be read, is ignored, and
                // every foreign folder is named again.
                if (!File.Exists(path) || new FileInfo(path).Length > 1048576L) return seen;
                foreach (var line in File.ReadAllLines(path))
                    if (line.Length > 0) seen.Add(line);
            }
            catch (Exception) { }
            return seen;
        }

        // Problems found during the last preparation, in the language of the screen.
        public static IReadOnlyList<string> StartupNotes { get { lock (Problems) return Problems.Concat(Infos).ToList(); } }
        // Only the findings: what is borrowed has to be told even once the folder is safe again.
        public static IReadOnlyList<string> StartupProblems { get { lock (Problems) return Problems.ToList(); } }
        /// <summary>
        /// True until Prepare finds otherwise, so before it runs Refuses never refuses.
        /// </summary>
        public static bool Secured { get; private set; } = true;
        public static string UnsafeReason { get; private set; }
        static readonly List<SafeFileHandle> Held = new List<SafeFileHandle>();

        // It is always about our own name. A call with another argument says "no" rather than
        // wiping out whatever sits at that path.
        public static bool Refuses(string dataDir)
        {
            if (Secured || string.IsNullOrEmpty(dataDir)) return false;
            try
            {
                // Paths are compared fully qualified, without a trailing backslash and in any
                // case. One that cannot be qualified is refused.
                return string.Equals(Path.GetFullPath(dataDir).TrimEnd('\\'),
                    Path.GetFullPath(Brand.DataDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return true; }
        }

        public static string WriteDir(bool isAdmin)
        {
            // A non-administrator always gets their own folder. An administrator gets null while
            // the shared folder is unsafe, and LogDir passes that null on.
            if (!isAdmin) { return Brand.UserDataDir; }
            return Secured ? Brand.DataDir : null;
        }

        public static string LogDir(bool isAdmin)
        {
            var dir = WriteDir(isAdmin);
            return dir == null ? null : Path.Combine(dir, "logs");
        }

        // An administrator may only ever have one folder: the old one was taken over, and after
        // that a copied backup could be applied again. With the folder unsafe, nothing is taken
        // over; a user's own folder still works.
        public static void Prepare(bool isAdmin)
        {
            if (!isAdmin) { return; }
            var problems = new List<string>();
            var infos = new List<string>();
            // Failing to set the default owner does not stop preparation.
            try { NativeMethods.SetDefaultOwner(Admins); } catch (Exception) { }
            try
            {
                // The same set serves as trusted owners and as writers.
                var writers = TrustedFile.Writers();
                Secured = Secure(Brand.DataDir, Admins,
                    new[] { LocalSystem, Admins }, Users,
                    writers, writers, problems, infos, Brand.LegacyDataDir, Held);
            }
            catch (Exception ex)
            {
                Secured = false;
                problems.Add(Unsafe(new FolderException(Brand.DataDir, ex)));
            }
            if (!Secured)
            {
                // The reason preferably names the data folder or its parent. A message is built
                // even when no problem was recorded.
                UnsafeReason = problems.LastOrDefault(p => p.Contains(Brand.DataDir) || p.Contains(Path.GetDirectoryName(Brand.DataDir)))
                    ?? problems.LastOrDefault() ?? Unsafe(new FolderException(Brand.DataDir, new IOException("")));
            }
            // Both lists grow with every call. StartupNotes shows problems before infos.
            lock (Problems) { Problems.AddRange(problems); Infos.AddRange(infos); }
        }

        public static ICollection<SecurityIdentifier> WritersFor(bool isAdmin)
        {
            return isAdmin ? TrustedFile.Writers() : null;
        }

        internal static string OwnerOf(string path)
        {
            var sid = NativeMethods.OwnerOf(path);
            if (sid == null) { return null; }
            // An account that cannot be translated falls back to the SID string.
            try { return sid.Translate(typeof(NTAccount)).Value; }
            catch (Exception) { return sid.Value; }
        }

        // A backup that anything on its own route ever touched is treated as none: it neither
        // previews nor restores, neither per entry nor all at once.
        public static BackupStore OpenBackup(string dataDir, bool isAdmin, out string warning)
        {
            // A user's own folder is opened without a writer check.
            if (!isAdmin) { return BackupStore.OpenSafe(dataDir, out warning, null); }
            // An administrator on an unsafe folder gets no backup at all, with UnsafeReason as the
            // warning.
            if (Refuses(dataDir)) { warning = UnsafeReason; return BackupStore.Unavailable(dataDir); }
            return BackupStore.OpenSafe(dataDir, out warning, TrustedFile.Writers());
        }

        // The same rule for the levels: what the service reads as administrator may not come from
        // a folder and a route that we do not trust ourselves.
        public static Profile LoadProfile(string path, bool isAdmin)
        {
            if (!isAdmin) { return Profile.Load(path, null); }
            if (Refuses(Path.GetDirectoryName(path))) { return null; }
            return Profile.Load(path, TrustedFile.Writers());
        }

        // Gets the folder into shape: secure it, move it out of the way if need be, take what is
        // left behind over. "record" is for tests — it must not touch the live registry.
        public static bool Secure(string dataDir, SecurityIdentifier owner,
            IEnumerable<SecurityIdentifier> full, SecurityIdentifier read,
            ICollection<SecurityIdentifier> trustedOwners, ICollection<SecurityIdentifier> writers,
            List<string> problems, List<string> infos = null,
            string legacyDir = null, List<SafeFileHandle> keep = null,
            IAsideRecord record = null)
        {
            // Materialised once, because the list is used for creating and for checking several
            // times.
            var fullList = full.ToList();
            // Without a test record, folder renames go to the registry record and TakeOver uses a
            // DoubleAsideRecord for dataDir. A test record serves both.
            var asides = record ?? new RegistryAsideRecord();
            var store = record ?? new DoubleAsideRecord(dataDir);
            var opened = new List<SafeFileHandle>();
            try
            {
                var parent = Path.GetDirectoryName(dataDir);
                // One stamp for both folders of this call, so their asides carry the same time.
                var stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss",
                    System.Globalization.CultureInfo.InvariantCulture);
                // The parent folder first: the aside has to go there, and the old container may be
                // right above it.
                try { opened.Add(EnsureFolder(parent, stamp, owner, fullList, read, trustedOwners, infos, asides)); }
                catch (FolderException ex) { problems.Add(Unsafe(ex)); return false; }
                IDisposable guard = null;
                // The lock file sits in the parent as "." + leaf + ".lock", with at most 3 seconds
                // of waiting. Without the lock the work goes on unlocked.
                try { guard = LockFile.TryAcquire(Path.Combine(parent, "." + Path.GetFileName(dataDir) + ".lock"), TimeSpan.FromSeconds(3)); }
                catch (Exception) { }
                try
                {
                    try { opened.Add(EnsureFolder(dataDir, stamp, owner, fullList, read, trustedOwners, infos, asides)); }
                    catch (FolderException ex) { problems.Add(Unsafe(ex)); return false; }
                    // A failed takeover is only reported; the folder still counts as secured.
                    try { TakeOver(dataDir, writers, legacyDir, store, problems); }
                    catch (Exception ex) { problems.Add(L.F("diag.generic", ex.Message)); }
                }
                finally { if (guard != null) guard.Dispose(); }
                // These two are kept open as the caller's seat: until the service has dealt with
                // two names, nobody can move either of them away under it.
                if (keep != null) { keep.AddRange(opened); opened.Clear(); }
            }
            finally { foreach (var h in opened) h.Dispose(); }
            // Reached only when both folders were found or created secured.
            return true;
        }

        static string Unsafe(FolderException ex)
        {
            var reason = ex.InnerException?.Message ?? ex.Message;
            var owner = OwnerOf(ex.Path);
            if (owner != null) return L.F("ui.dataUnsafe", ex.Path, reason, owner);
            return L.F("ui.dataUnsafeOwner", ex.Path, reason);
        }

        // Three cases: the folder is usable; it belongs to someone we do not trust; or another
        // process is holding it right now. Only the second one may be moved out of the way — a folder with
        // that much behind it may be the user's, and the safe choice is to do nothing with it.
        // A folder in the way that has everything right and is ours (for instance: an aside from a
        // lost data directory, carrying our taken_over marks) is found again, not replaced.
        sealed class NameTakenException : IOException { public NameTakenException(string path) : base(path + ": the name is taken") { } }
        sealed class FolderException : IOException
        {
            public string Path { get; }
            public FolderException(string path, Exception inner) : base(path + ": " + inner.Message, inner) { Path = path; }
        }

        sealed class Source
        {
            public string Dir;
            public string Mark;
            public string Anchor;
            public string Stamp;
            public string Foreign;
            public bool Missing;
            public string RecordKey;
            public bool ParentAside;
            public bool Unreadable;
            public string Id;
        }

        /// <summary>
        /// Nothing: the name is free. Secured: our folder, now held. Other: something exists but is
        /// not a plain directory with our owner and ACL. Busy: held by another process.
        /// </summary>
        enum Kind { Nothing, Secured, Other, Busy }

        // The folder is created as a whole, or found again as a whole — never as a folder that
        // only looks right. The holder it comes back with goes to the caller: as long as it lives,
        // nobody can move the folder away under it.
        static SafeFileHandle EnsureFolder(string path, string stamp, SecurityIdentifier owner,
            List<SecurityIdentifier> full, SecurityIdentifier read, ICollection<SecurityIdentifier> trustedOwners,
            List<string> infos, IAsideRecord record)
        {
            var movedAside = new List<string>();
            string ours = null;   // the id of the folder as it was built in here
            try
            {
                // Each pass starts by opening. After a create the loop continues, so the new
                // folder is checked and held just like a found one.
                for (int attempt = 0; ; attempt++)
                {
                    Kind kind;
                    string id;
                    var held = OpenSecured(path, trustedOwners, full, out kind, out id);
                    if (held != null)
                    {
                        if (movedAside.Count > 0) infos?.Add(L.F("ui.dataMoved", movedAside[0]));
                        return held;
                    }
                    if (kind == Kind.Busy)
                        throw new IOException(path + ": " + new Win32Exception(ERROR_SHARING_VIOLATION).Message);
                    if (kind == Kind.Other)
                    {
                        // The folder this call just created does not pass the check. Renaming it
                        // would only repeat the same failure, so give up.
                        if (ours != null && id == ours)
                            throw new IOException("a folder with the right owner and permissions cannot be created");
                        // The name is freed only by renaming what sits on it now — never by opening
                        // it as administrator and taking it apart, and never by deleting it.
                        var aside = path + AsideSuffix + stamp + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
                        try
                        {
                            // False means the name vanished meanwhile, and the create below takes
                            // it.
                            if (MoveAside(path, aside, record)) movedAside.Add(aside);
                        }
                        catch (NameTakenException taken)
                        {
                            // Another service holds this very stamp and still has the name passed
                            // on to it. Look again instead of giving up on a folder that it is about
                            // to create anyway.
                            if (attempt >= 5) throw new IOException(taken.Message);
                            continue;
                        }
                    }
                    // At most six passes (attempts 0 to 5).
                    if (attempt >= 5) throw new IOException("a folder with the right owner and permissions cannot be created");
                    int err;
                    // Owner and protected DACL are set as the folder is created, so it never
                    // exists with inherited permissions.
                    if (NativeMethods.CreateFolder(path, NewSecurity(owner, full, read).GetSecurityDescriptorBinaryForm(), out err))
                    {
                        ours = IdOf(path);
                        continue;   // opened above — so that nothing can get in between
                    }
                    // 183 means the name was created by someone else first; the next pass looks at
                    // that folder.
                    if (err != 183)
                        throw new IOException(path + ": " + new Win32Exception(err).Message);
                }
            }
            catch (Exception ex)
            {
                // Dismantle only what is still ours and empty, and put the old folder back.
                if (ours != null)
                {
                    Kind kind; string id;
                    // Deleted only when the folder at the name no longer passes as secured, still
                    // has our id, and is empty.
                    using (var held = OpenSecured(path, trustedOwners, full, out kind, out id))
                        if (held == null) NativeMethods.DeleteEmptyFolderIfSame(path, ours);
                }
                // Only the first aside is the original and is moved back; its record stays if that
                // fails. Later asides keep their new names and only leave the record.
                if (movedAside.Count > 0 && Back(movedAside[0], path)) record.Forget(movedAside[0]);
                for (int i = 1; i < movedAside.Count; i++) record.Forget(movedAside[i]);
                throw new FolderException(path, ex);
            }
        }

        // The other process may still be closing its handle; rather give up for now than take the
        // folder apart.
        static bool Back(string aside, string path)
        {
            // Up to 10 tries 50 ms apart. 183 and 5 are retried; anything else gives up at once.
            for (int i = 0; i < 10; i++)
            {
                var r = NativeMethods.Rename(aside, path);
                if (r == 0) return true;
                if (r != 183 && r != 5) return false;
                System.Threading.Thread.Sleep(50);
            }
            return false;
        }

        static SafeFileHandle OpenSecured(string path, ICollection<SecurityIdentifier> trustedOwners,
            ICollection<SecurityIdentifier> full, out Kind kind, out string id)
        {
            id = null;
            SafeFileHandle s = null;
            int err = 0;
            // Up to 40 tries 50 ms apart, about 2 seconds, while sharing or lock violations last.
            for (int attempt = 0; attempt < 40; attempt++)
            {
                s = NativeMethods.OpenHeld(path, out err);
                if (s != null || (err != ERROR_SHARING_VIOLATION && err != ERROR_LOCK_VIOLATION)) break;
                System.Threading.Thread.Sleep(50);
            }
            // Error 2 or 3 from the open means nothing is there.
            if (s == null)
            {
                // FILE_SHARE_NONE is about the name, not the object: a finished service holds its
                // folder exactly like that. Telling this apart from "belongs to someone else" is
                // what keeps an unsafe op from being pinned forever by the aside it just made.
                kind = err == 2 || err == 3 ? Kind.Nothing
                    : (err == ERROR_SHARING_VIOLATION || err == ERROR_LOCK_VIOLATION) ? Kind.Busy
                    : Kind.Other;
                return null;
            }
            kind = Kind.Other;
            try
            {
                uint attr;
                DateTime created;
                // A file or a reparse point never counts as secured, whatever its ACL.
                if (NativeMethods.GetInfo(s, out attr, out id, out created) &&
                    (attr & (uint)FileAttributes.Directory) != 0 &&
                    (attr & (uint)FileAttributes.ReparsePoint) == 0)
                {
                    var sec = new DirectorySecurity();
                    sec.SetSecurityDescriptorBinaryForm(NativeMethods.SecurityOf(s));
                    if (IsSecured(sec, trustedOwners, full)) { kind = Kind.Secured; return s; }
                }
            }
            catch (Exception) { }
            // A failure while checking counts as Other and closes the handle.
            s.Dispose();
            return null;
        }

        static string IdOf(string path)
        {
            int err;
            using (var s = NativeMethods.OpenHeld(path, out err))
            {
                if (s == null) return null;
                string id;
                uint attr;
                DateTime created;
                return NativeMethods.GetInfo(s, out attr, out id, out created) ? id : null;
            }
        }

        // Renames the folder by what answers to the name at that moment; keeps the record (by id)
        // only if the rename itself succeeded — a record without a rename cannot return.
        static bool MoveAside(string from, string to, IAsideRecord record)
        {
            int retry = 0;
            while (true)
            {
                int err;
                using (var s = NativeMethods.OpenForDelete(from, out err))
                {
                    if (s != null)
                    {
                        string id; uint attr; DateTime created;
                        // Without a usable id no record can be made, and nothing is renamed.
                        if (!NativeMethods.GetInfo(s, out attr, out id, out created) || !NativeMethods.IsUsableId(id))
                            throw new IOException(L.F("ui.asideRecordFailed", from));
                        // Recorded before the rename, so no renamed folder is ever without a
                        // record; the record is dropped again when the rename fails.
                        record.Add(to, id);
                        err = NativeMethods.RenameByHandle(s, to);
                        if (err == 0) return true;
                        record.Forget(to);
                    }
                }
                if (err == 2 || err == 3) return false;    // the name is already gone
                if (err == 183) throw new NameTakenException(to);
                // A holder may only have had read access, in which case the rename keeps coming
                // back as access denied for a while even when the object itself is ours.
                bool busy = err == ERROR_SHARING_VIOLATION || err == 5 || err == ERROR_LOCK_VIOLATION;
                // Busy errors, access denied included, are retried 10 times 300 ms apart, about 3
                // seconds.
                if (!busy || retry >= 9) throw new IOException(from + ": " + new Win32Exception(err).Message);
                System.Threading.Thread.Sleep(300);
                retry++;
            }
        }

        static DirectorySecurity NewSecurity(SecurityIdentifier owner, IEnumerable<SecurityIdentifier> full, SecurityIdentifier read)
        {
            var sec = new DirectorySecurity();
            sec.SetOwner(owner);
            // Inheritance is cut and nothing inherited is copied, so only the rules added here
            // apply.
            sec.SetAccessRuleProtection(true, false);
            foreach (var id in full)
                sec.AddAccessRule(new FileSystemAccessRule(id, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            // The read principal gets ReadAndExecute, inherited by subfolders and files.
            sec.AddAccessRule(new FileSystemAccessRule(read, FileSystemRights.ReadAndExecute,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            return sec;
        }

        static bool IsSecured(DirectorySecurity sec, ICollection<SecurityIdentifier> trustedOwners, ICollection<SecurityIdentifier> full)
        {
            // A folder that inherits permissions is never ours.
            if (!sec.AreAccessRulesProtected) return false;
            var owner = sec.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            if (owner == null || !trustedOwners.Contains(owner)) return false;
            // Same yardstick as for a foreign data folder: the owner and our full-access principals
            // may write, everybody else may only read. The indicator is not enough here — a security
            // descriptor that someone slipped a write ACE into would otherwise be found again as
            // ours. The trusted owners are allowed as well: a folder saved by an older version stays
            // usable even after the indicator was wiped out.
            return TrustedFile.WhyUntrusted(sec,
                new HashSet<SecurityIdentifier>(full.Concat(trustedOwners)), false) == null;
        }

        static List<Source> Sources(string dataDir, string legacyDir, IAsideRecord record)
        {
            // Example: for "P\C\D" the container is "P\C", the parent "P", the leaf "D" and
            // parentName "C". Data-folder asides are "P\C\D.unsecured_<stamp>"; container asides
            // are "P\C.unsecured_<stamp>" with "D" inside.
            var container = Path.GetDirectoryName(dataDir);
            var parent = Path.GetDirectoryName(container);
            var leaf = Path.GetFileName(dataDir);
            var parentName = Path.GetFileName(container);
            var found = new List<Source>();

            // The folder's own taken_over_<stamp>.txt, or the parent's taken_over_parent_<stamp>.txt
            // when the parent folder was renamed aside.
            foreach (var dir in Asides(container, leaf))
                found.Add(new Source { Dir = dir.Key, Stamp = dir.Value, Mark = TakenOverMark + dir.Value + ".txt", Anchor = parent, RecordKey = dir.Key });
            foreach (var dir in Asides(parent, parentName))
                found.Add(new Source { Dir = Path.Combine(dir.Key, leaf), Stamp = dir.Value, Mark = "taken_over_parent_" + dir.Value + ".txt", Anchor = parent, RecordKey = dir.Key, ParentAside = true });

            var seen = ForeignSeen(dataDir);
            // Sources already marked, and those on the foreign list, are skipped. The rest run
            // newest stamp first, since 14-digit stamps sort by time ordinally.
            var sources = found.Where(s => !File.Exists(Path.Combine(dataDir, s.Mark)) && !seen.Contains(s.RecordKey ?? "")).OrderByDescending(s => s.Stamp, StringComparer.Ordinal).ToList();
            foreach (var s in sources) if (s.ParentAside) {
                // A parent aside whose id the record does not know is foreign.
                s.Id = IdOf(s.RecordKey);
                if (!NativeMethods.IsUsableId(s.Id)) s.Unreadable = true;
                else if (!record.Knows(s.RecordKey, s.Id)) s.Foreign = s.RecordKey;   // a record from the parent's own life: never ours
            }
            // A parent aside with an unreadable id is skipped this start and looked at again next
            // time.
            sources.RemoveAll(s => s.Unreadable);

            // The old local %LOCALAPPDATA% folder, once.
            if (!string.IsNullOrEmpty(legacyDir) && !File.Exists(Path.Combine(dataDir, "taken_over_legacy.txt")))
                sources.Add(new Source { Dir = legacyDir, Mark = "taken_over_legacy.txt",
                    Anchor = Path.GetDirectoryName(legacyDir), Missing = !Directory.Exists(legacyDir) });
            // The legacy source, when present, comes last. When its folder is gone it is marked at
            // once and never looked for again.
            return sources;
        }

        // Only asides that carry a 14-digit stamp: that is our own rename format. Another product's
        // "WindowsPrivacy.unsecured_*" folder matches the prefix too and gets left alone.
        static IEnumerable<KeyValuePair<string, string>> Asides(string dir, string name)
        {
            string[] all;
            // An unreadable directory yields no asides.
            try { all = Directory.GetDirectories(dir, name + AsideSuffix + "*"); } catch (Exception) { yield break; }
            foreach (var d in all)
            {
                var stamp = Path.GetFileName(d).Substring(name.Length + AsideSuffix.Length);
                if (OwnStamp.IsMatch(stamp)) yield return new KeyValuePair<string, string>(d, stamp);
            }
        }

        static void TakeOver(string dataDir, ICollection<SecurityIdentifier> writers, string legacyDir, IAsideRecord asides, List<string> problems)
        {
            var foreign = new List<string>();
            foreach (var src in Sources(dataDir, legacyDir, asides))
            {
                var record = new List<string> { "Older data folder: " + src.Dir };
                bool retry = false;   // held while another program writes: try again at the next start
                if (src.Missing || src.Foreign != null)
                {
                    // A foreign folder gets no mark of its own, only a line in the foreign list,
                    // which keeps it from being named again.
                    if (src.Foreign != null) foreign.Add(src.Foreign);
                    else { record.Add("no such folder"); Mark(dataDir, src.Mark, record); }
                }
                else
                {
                    // Registered so that a completed takeover can forget it; failing to add it
                    // does not stop the copy.
                    if (src.ParentAside && src.Id != null) try { asides.Add(src.RecordKey, src.Id); } catch (Exception) { }
                    var path = Path.Combine(src.Dir, BackupName);
                    try
                    {
                        // When nothing comes back, nothing is imported and the source can still be
                        // marked.
                        var text = TrustedFile.ReadText(path, writers, src.Anchor);
                        if (text != null)
                        {
                            var entries = BackupStore.ParseEntries(text);
                            var taken = new BackupStore(dataDir, writers).ImportTaken(entries);
                            record.Add("backup.json: " + taken + " of " + entries.Count + " entries taken over");
                        }
                    }
                    catch (Exception ex) { retry |= Report(ex, BackupName, path, problems, record); }
                    foreach (var name in Copied)
                    {
                        var sourcePath = Path.Combine(src.Dir, name);
                        var target = Path.Combine(dataDir, name);
                        try
                        {
                            // An existing file is never overwritten.
                            if (File.Exists(target)) continue;
                            var bytes = TrustedFile.Read(sourcePath, writers, src.Anchor);
                            if (bytes == null) continue;
                            Json.ParseObject(TrustedFile.Text(bytes));   // whoever looks unreadable stays behind
                            AtomicFile.WriteBytes(target, bytes, null);
                            record.Add(name + ": taken over");
                        }
                        catch (Exception ex) { retry |= Report(ex, name, sourcePath, problems, record); }
                    }
                    // The source is marked and its record forgotten only when nothing was busy. An
                    // untrusted file does not hold this back, so it is not retried.
                    if (!retry) { Mark(dataDir, src.Mark, record); if (src.RecordKey != null) asides.Forget(src.RecordKey); }
                }
             }
            // Appended, so the names from earlier starts stay.
            if (foreign.Count > 0)
                Mark(dataDir, ForeignMark, foreign, true);
            if (foreign.Count == 1) problems.Add(L.F("ui.dataAsideForeign", foreign[0]));
            else if (foreign.Count > 1) problems.Add(L.F("ui.dataAsideForeignN", foreign[0], foreign.Count));
        }

        static void Mark(string dataDir, string name, List<string> lines, bool append = false)
        {
            try
            {
                var path = Path.Combine(dataDir, name);
                // UTF-8 without BOM. A mark that fails to write only means the source is looked at
                // again at the next start.
                if (append) File.AppendAllLines(path, lines, new System.Text.UTF8Encoding(false));
                else File.WriteAllLines(path, lines, new System.Text.UTF8Encoding(false));
            }
            catch (Exception) { }
        }

        // Someone else's file is never touched, destroyed or moved away. Returns whether the
        // read is to be retried at the next start: only sharing and lock violations are temporary.
        static bool Report(Exception ex, string name, string source, List<string> problems, List<string> record)
        {
            var u = ex as UntrustedFileException;
            if (u != null)
            {
                // An untrusted file is reported and recorded but not retried.
                var text = L.F("ui.dataUntrusted", name, source) + " (" + u.Why + ")";
                problems.Add(text);
                record.Add(name + ": not taken over, " + u.Why);
                return false;
            }
            // An IOException message is used as it is; other messages get the source path in
            // front.
            problems.Add(L.F("diag.generic", ex is IOException ? ex.Message : source + ": " + ex.Message));
            // A lock violation is an editor holding the file; sharing violation is what the writer
            // itself holds. Access denied is a real refusal and is never retried.
            if (TrustedFile.IsBusy(ex)) return true;
            record.Add(name + ": not taken over, " + ex.Message);
            return false;
        }
    }
}
