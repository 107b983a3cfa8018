/*
 * Records what probes and applies found, and remembers which id was last recorded for a path.
 * Probes fill ActionState objects, ItemState.Aggregate folds an item's action states into one
 * ItemStatus, and ActionOutcome with its Findings reports one apply. The aside records map a path,
 * with trailing backslashes trimmed, to one id. They keep it in the registry, in an append-only
 * text file or in memory. DoubleAsideRecord writes the registry record first and the file record
 * second, and its Knows is true when either holds the pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WindowsPrivacy.Core
{
    /// <summary>
    /// The state of one action, measured fresh from the machine right now. This is what a probe
    /// returns.
    /// </summary>
    public class ActionState
    {
        public ActionDef Action { get; set; }
        public ActionStatus Status { get; set; }

        /// <summary>Human-readable observed value, e.g. "Disabled", "Hosts" or "Present".</summary>
        public string Current { get; set; }
        /// <summary>What the catalogue wants, e.g. "Disabled" or "Absent".</summary>
        public string Expected { get; set; }
        public string Detail { get; set; }

        public bool IsOk { get { return Status == ActionStatus.Ok; } }
        public bool IsApplicable { get { return Status != ActionStatus.NotApplicable; } }
        /// <summary>
        /// Different and Missing count as needing a change; Error and every other status do not.
        /// </summary>
        public bool NeedsChange { get { return Status == ActionStatus.Different || Status == ActionStatus.Missing; } }
    }

    /// <summary>
    /// An item's state, derived from the states of its actions by <see cref="Aggregate"/>.
    /// </summary>
    public class ItemState
    {
        public CatalogItem Item { get; set; }
        public ItemStatus Status { get; set; }
        public List<ActionState> Actions { get; set; } = new List<ActionState>();

        /// <summary>
        /// The item's status from its actions. <paramref name="wasAppliedBefore"/> says the item was
        /// applied before; <paramref name="appliedAction"/> (optional) narrows that to single actions.
        /// </summary>
        public static ItemStatus Aggregate(IEnumerable<ActionState> states, bool wasAppliedBefore,
                                           Func<ActionDef, bool> appliedAction = null)
        {
            // Not-applicable actions are dropped, so they never block Applied. The checks then run
            // in order and the first match wins, so Error outranks Reverted, NotApplied and
            // Partial.
            var list = states.Where(s => s.IsApplicable).ToList();
            if (list.Count == 0) return ItemStatus.NotApplicable;
            if (list.All(s => s.IsOk)) return ItemStatus.Applied;
            if (list.Any(s => s.Status == ActionStatus.Error)) return ItemStatus.Error;

            bool anyOk = list.Any(s => s.IsOk);
            // Reached when every non-Ok action has a status other than Error, Different or
            // Missing.
            if (!list.Any(s => s.NeedsChange)) return ItemStatus.Unknown; // nothing probe-visible changed
            // With appliedAction given, only drifted actions it accepts count, and an action
            // without a definition always counts. Example with no filter: Ok plus Different gives
            // Reverted when the item was applied before, and Partial otherwise.
            if (wasAppliedBefore && list.Any(s => s.NeedsChange && (appliedAction == null || s.Action == null
                    || appliedAction(s.Action)))) return ItemStatus.Reverted;
            if (!anyOk) return ItemStatus.NotApplied;
            return ItemStatus.Partial;
        }
    }

    /// <summary>
    /// What happened when one action was applied.
    /// </summary>
    public class ActionOutcome
    {
        public ActionDef Action { get; set; }
        public CatalogItem Item { get; set; }
        public OutcomeKind Kind { get; set; }
        /// <summary>One human-readable line.</summary>
        public string Message { get; set; }
        public Exception Error { get; set; }
        public int ErrorCode { get; set; }
        public string ValueAfter { get; set; }

        public List<Finding> Findings { get; set; } = new List<Finding>();

        public bool IsProblem
        {
            get { return Kind == OutcomeKind.Failed || Kind == OutcomeKind.NotPersisted || Kind == OutcomeKind.RevertedLater; }
        }
    }

    /// <summary>
    /// A finding about the machine, optionally with a fix.
    /// </summary>
    public class Finding
    {
        public FindingSeverity Severity { get; set; }
        public string Text { get; set; }
        public string FixLabel { get; set; }
        public Func<string> Fix { get; set; }
        /// <summary>The fix only takes effect after a restart.</summary>
        public bool FixNeedsRestart { get; set; }
        public List<string> LeftoverNames { get; set; }

        public override string ToString()
        {
            return "[" + Severity.ToString() + "] " + Text;
        }
    }

    /// <summary>
    /// Aside record kept in the registry.
    /// </summary>
    public sealed class RegistryAsideRecord : IAsideRecord
    {
        // Settable so tests can redirect the key.
        internal static string KeyPath { get; set; } = @"Software\AlriNor\PrivacyProtector\Aside";
        internal static Microsoft.Win32.RegistryHive Hive { get; set; } = Microsoft.Win32.RegistryHive.LocalMachine;

        public void Add(string path, string id)
        {
            try
            {
                using (var h = RegistryPath.OpenBase(Hive))
                using (var key = h.CreateSubKey(KeyPath))
                {
                    // Every failure, including a key that can't be created, is rethrown as one
                    // IOException with a localised message and the original as its inner
                    // exception. A null id is stored as empty, which Knows never matches.
                    if (key != null) key.SetValue(Name(path), id ?? "", Microsoft.Win32.RegistryValueKind.String);
                    else throw new System.IO.IOException(KeyPath + ": cannot be created");
                }
            }
            catch (Exception ex) { throw new System.IO.IOException(L.F("ui.asideRecordFailed", ex.Message), ex); }
        }

        public bool Knows(string path, string id)
        {
            // Registry errors read as unknown rather than throwing.
            if (string.IsNullOrEmpty(id)) return false;
            try
            {
                using (var h = RegistryPath.OpenBase(Hive))
                using (var key = h.OpenSubKey(KeyPath))
                {
                    var v = key?.GetValue(Name(path)) as string;
                    // Only a string value equal to id, compared case-sensitively, counts; a
                    // missing key or value, or non-string data, gives false.
                    return v != null && v == id;
                }
            }
            catch (Exception) { return false; }
        }

        public void Forget(string path)
        {
            try
            {
                // A missing key or value is ignored and other errors are swallowed, so Forget
                // never throws.
                using (var h = RegistryPath.OpenBase(Hive))
                using (var key = h.OpenSubKey(KeyPath, true))
                    key?.DeleteValue(Name(path), false);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Trims trailing backslashes so "A\B\" and "A\B" share one value name; null becomes empty.
        /// </summary>
        private static string Name(string path) { return (path ?? "").TrimEnd('\\'); }
    }

    public sealed class DoubleAsideRecord : IAsideRecord
    {
        private readonly IAsideRecord[] _both; // registry first, file second

        public DoubleAsideRecord(string dir)
        {
            _both = new IAsideRecord[] { new RegistryAsideRecord(), new FileAsideRecord(dir) };
        }

        public void Add(string path, string id)
        {
            // Only the registry write decides success: its exception reaches the caller before the
            // file is touched, while a file failure is swallowed, so the file may lag behind.
            _both[0].Add(path, id); // registry failure propagates
            try { _both[1].Add(path, id); } catch (Exception) { }
        }

        public bool Knows(string path, string id)
        {
            return Array.Exists(_both, r => r.Knows(path, id));
        }

        public void Forget(string path)
        {
            // Both Forget calls swallow their errors, so the second always runs.
            foreach (var r in _both) r.Forget(path);
        }
    }

    /// <summary>
    /// Aside record kept as an append-only text file of "{id}{TAB}{path}" lines; the last line
    /// per path wins.
    /// </summary>
    public sealed class FileAsideRecord : IAsideRecord
    {
        public const string FileName = "aside.txt";
        private readonly string _file;

        // Marks a path as forgotten.
        private const string Forgotten = "-";

        public FileAsideRecord(string dir)
        {
            // A null dir gives the relative name "aside.txt".
            _file = System.IO.Path.Combine(dir ?? "", FileName);
        }

        public void Add(string path, string id)
        {
            // Write errors propagate, unlike in Forget. A null or empty id writes a line that
            // Lines skips, so it records nothing.
            Append(Key(path), id ?? "");
        }

        public bool Knows(string path, string id)
        {
            string v;
            // Replays the whole file on each call; only the last surviving line for the path is
            // compared.
            return !string.IsNullOrEmpty(id) && Lines().TryGetValue(Key(path), out v) && v == id;
        }

        public void Forget(string path)
        {
            // Forgetting appends a "-" line instead of rewriting the file; replay then drops the
            // path.
            try { Append(Key(path), Forgotten); } catch (Exception) { }
        }

        private System.Collections.Generic.Dictionary<string, string> Lines()
        {
            var map = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!System.IO.File.Exists(_file)) return map;
                var fi = new System.IO.FileInfo(_file);
                // A file over 1 MiB reads as empty, making every path unknown.
                if (fi.Length > 1024 * 1024) return map; // an oversized file is ignored
                string text;
                using (var fs = new System.IO.FileStream(_file, System.IO.FileMode.Open,
                       System.IO.FileAccess.Read, System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete))
                using (var r = new System.IO.StreamReader(fs, new System.Text.UTF8Encoding(false)))
                    text = r.ReadToEnd();
                foreach (var raw in text.Split('\n'))
                {
                    // Trimming '\r' accepts both CRLF and LF lines; the empty piece after the
                    // final newline has no tab and is skipped.
                    var line = raw.TrimEnd('\r');
                    int tab = line.IndexOf('\t');
                    // A line with no tab, or with an empty id before it, is skipped; the id ends
                    // at the first tab, so the path may contain tabs.
                    if (tab <= 0) continue;
                    var path = line.Substring(tab + 1);
                    var id = line.Substring(0, tab);
                    // Example: "a<TAB>C:\X" then "-<TAB>C:\X" leaves C:\X absent; a later
                    // "b<TAB>c:\x" makes it b, as paths compare ignoring case.
                    if (id == Forgotten) map.Remove(path); else map[path] = id; // last line per path wins
                }
            }
            catch (Exception) { } // unreadable entries are absent
            return map;
        }

        private void Append(string key, string id)
        {
            var bytes = new System.Text.UTF8Encoding(false).GetBytes(id + "\t" + key + "\r\n");
            // AppendData-only rights make every write land at the end of the file; OpenOrCreate
            // lets the first write create it.
            using (var fs = new System.IO.FileStream(_file, System.IO.FileMode.OpenOrCreate,
                   System.Security.AccessControl.FileSystemRights.AppendData,
                   System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete,
                   1, System.IO.FileOptions.None))
                fs.Write(bytes, 0, bytes.Length);
        }

        private static string Key(string path) { return (path ?? "").TrimEnd('\\'); }
    }

    /// <summary>In-memory aside record for tests.</summary>
    public sealed class MemoryAsideRecord : IAsideRecord
    {
        private readonly System.Collections.Generic.Dictionary<string, string> _ids = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys are normalised and compared like the file record's.
        /// </summary>
        public void Add(string path, string id) { _ids[(path ?? "").TrimEnd('\\')] = id ?? ""; }

        public bool Knows(string path, string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                string v;
                if (_ids.TryGetValue((path ?? "").TrimEnd('\\'), out v)) return v == id;
            }
            return false;
        }

        public void Forget(string path) { _ids.Remove((path ?? "").TrimEnd('\\')); }
    }
}
