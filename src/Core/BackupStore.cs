using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;

namespace WindowsPrivacy.Core
{
    // One remembered original value per action key. The first apply wins so
    // the file always holds the state the user actually had.
    public class BackupEntry
    {
        public bool   Existed { get; set; }
        public string Kind    { get; set; }   // actionType for the handler
        public string Value   { get; set; }   // handler specific original payload
        /// <summary>
        /// Defaults to local time. Precedes and ImportTaken order entries by this value.
        /// </summary>
        public DateTime Time  { get; set; } = DateTime.Now;
        // Written to the file only when set.
        public bool   Taken   { get; set; }
    }

    // backup.json: { "version": 1, "entries": { key: {existed, kind, value, time, taken} } }
    public class BackupStore
    {
        private readonly string _file;
        private readonly object _lock = new object();
        /// <summary>
        /// Keys are compared without regard to case, here and in every set below.
        /// </summary>
        private readonly Dictionary<string, BackupEntry> _entries = new Dictionary<string, BackupEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys removed since the last save, so that the merge in Save does not bring them back
        /// from disk.
        /// </summary>
        private readonly HashSet<string> _removed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys seen on disk at the last load or save. Save uses them to detect removals made by
        /// other processes and to let disk entries win for keys never seen.
        /// </summary>
        private readonly HashSet<string> _synced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// When null, the file is read directly without the ownership check.
        /// </summary>
        private readonly ICollection<SecurityIdentifier> _writers;

        public string FilePath { get { return _file; } }
        public string Directory { get; }
        public bool ReadOnly { get; private set; }

        public BackupStore(string dataDir) : this(dataDir, true, null) { }
        public BackupStore(string dataDir, ICollection<SecurityIdentifier> trustedWriters) : this(dataDir, true, trustedWriters) { }

        private BackupStore(string dataDir, bool load, ICollection<SecurityIdentifier> trustedWriters)
        {
            Directory = dataDir;
            _file = Path.Combine(dataDir, "backup.json");
            _writers = trustedWriters;
            if (!load) return;
            // A malformed file throws InvalidDataException here, which OpenSafe relies on. Other
            // read errors propagate unchanged.
            foreach (var kv in ReadFile(out _))
            {
                _entries[kv.Key] = kv.Value;
                _synced.Add(kv.Key);
            }
        }

        // A store that refuses Save(), so a read failure at the shared data
        // path can never turn into an overwrite.
        public static BackupStore Unavailable(string dataDir)
        {
            // Nothing is loaded, and RecordIfAbsent on this store always fails because Save
            // throws.
            return new BackupStore(dataDir, false, null) { ReadOnly = true };
        }

        // Opens the store, moving a structurally corrupt file aside as
        // backup.json.broken_<stamp> instead of refusing to start. If that
        // move fails, or the file cannot be read for any other reason, the
        // store is read-only and a warning is returned.
        public static BackupStore OpenSafe(string dataDir, out string warning,
            ICollection<SecurityIdentifier> trustedWriters = null)
        {
            warning = null;
            try
            {
                return new BackupStore(dataDir, trustedWriters);
            }
            catch (InvalidDataException ex)
            {
                string src = Path.Combine(dataDir, "backup.json");
                // The stamp has one-second resolution. A second failure within the same second
                // makes Move fail, and the store then opens read-only.
                string dst = src + ".broken_" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                try
                {
                    File.Move(src, dst);
                    warning = L.F("ui.backupBroken", ex.Message, dst);
                    // The corrupt file has been moved away, so this reload starts from an empty
                    // store.
                    return new BackupStore(dataDir, trustedWriters);
                }
                catch (Exception move)
                {
                    warning = L.F("ui.backupUnavailable", ex.Message + " / " + move.Message);
                    return Unavailable(dataDir);
                }
            }
            catch (Exception ex)
            {
                // Any other failure, such as access denied, leaves the file in place and the store
                // read-only.
                warning = L.F("ui.backupUnavailable", ex.Message);
                return Unavailable(dataDir);
            }
        }

        // All writers operate on the shared data path, so a second
        // concurrently running instance must not interleave its read/write
        // with ours.
        private IDisposable Lock()
        {
            // TryAcquire returns null after 5 seconds without the lock.
            var h = LockFile.TryAcquire(Path.Combine(Directory, "backup.lock"), TimeSpan.FromSeconds(5));
            if (h == null) throw new IOException(_file + ": in use by another process of the program", unchecked((int)0x80070020));
            return h;
        }

        // exists is false when the file is simply absent (first run). Any
        // read or parse failure throws, so callers can never mistake it for
        // "no backup".
        private Dictionary<string, BackupEntry> ReadFile(out bool exists)
        {
            string text;
            if (_writers != null)
                text = TrustedFile.ReadText(_file, _writers); // null when the file is not there
            else
                text = File.Exists(_file) ? File.ReadAllText(_file, Encoding.UTF8) : null;
            exists = text != null;
            return exists ? ParseEntries(text) : new Dictionary<string, BackupEntry>(StringComparer.OrdinalIgnoreCase);
        }

        // Exposed for the storage tests. A malformed file must surface as an
        // error, never as "no backup": RecordIfAbsent on an empty dictionary
        // would record the then-current state as the original and the next
        // restore would undo nothing.
        // Entries that are not objects are skipped.
        public static Dictionary<string, BackupEntry> ParseEntries(string text)
        {
            var result = new Dictionary<string, BackupEntry>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, object> root, entries;
            // Wrapping the error lets OpenSafe tell a corrupt file from an unreadable one.
            try { root = Json.ParseObject(text); }
            catch (Exception ex) { throw new InvalidDataException(ex.Message, ex); }
            entries = Json.Obj(root, "entries");
            // A file without "entries" parses as empty rather than as an error.
            if (entries == null) return result;
            foreach (var kv in entries)
            {
                var e = kv.Value as Dictionary<string, object>;
                if (e == null) continue;
                DateTime t;
                // A missing or unparsable time leaves t at DateTime.MinValue, so that entry counts
                // as the oldest.
                DateTime.TryParse(Json.Str(e, "time"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out t);
                result[kv.Key] = new BackupEntry
                {
                    Existed = Json.Bool(e, "existed", false),
                    Kind    = Json.Str(e, "kind"),
                    Value   = Json.Str(e, "value"),
                    Time    = t,
                    Taken   = Json.Bool(e, "taken", false)
                };
            }
            return result;
        }

        public BackupEntry Get(string key)
        {
            // Returns the stored instance itself, so changes to it change the store.
            lock (_lock) return _entries.TryGetValue(key, out var e) ? e : null;
        }

        public bool RecordIfAbsent(string key, BackupEntry entry)
        {
            // Returns whether our entry is the one kept after the save: another
            // process may have recorded the same key meanwhile, and Save merges
            // with what is on disk.
            lock (_lock)
            {
                // An existing key returns false without saving.
                if (_entries.ContainsKey(key)) return false;
                _entries[key] = entry;
                try { Save(); }
                catch (Exception ex)
                {
                    // The entry is removed only while it is still ours. The merge may already have
                    // replaced it with the disk entry.
                    if (_entries.TryGetValue(key, out var owner) && ReferenceEquals(owner, entry)) _entries.Remove(key);
                    throw new IOException(L.F("log.backupSaveFailed", ex.Message), ex);
                }
                // Example: if another process saved an older untaken entry for the same key, the
                // merge keeps that entry and this returns false.
                return _entries.TryGetValue(key, out var winner) && ReferenceEquals(winner, entry);
            }
        }

        // Imports the given entries, marked as taken, and saves when any
        // was imported. Returns the number imported.
        public int ImportTaken(IDictionary<string, BackupEntry> taken)
        {
            int n = 0;
            lock (_lock)
            {
                foreach (var kv in taken)
                {
                    if (kv.Value == null) continue;
                    BackupEntry own;
                    // Skips when the key exists, unless our entry is taken and newer. Example:
                    // ours is taken at 10:05 and the import is from 10:00, so it is replaced; an
                    // untaken entry of ours is never replaced.
                    if (_entries.TryGetValue(kv.Key, out own) && !(own.Taken && !(own.Time <= kv.Value.Time))) continue;
                    // This marks the caller's own object.
                    kv.Value.Taken = true;
                    _entries[kv.Key] = kv.Value;
                    // Un-removing the key lets the merge keep the imported entry.
                    _removed.Remove(kv.Key); n++;
                }
                // The imported entries stay in memory even if Save throws.
                if (n > 0) Save();
            }
            return n;
        }

        public void Forget(string key) { Remove(key); }
        public void Remove(string key)
        {
            // The removal happens only in memory. It reaches the file with the next Save.
            lock (_lock) { _entries.Remove(key); _removed.Add(key); }
        }
        public int Count { get { lock (_lock) return _entries.Count; } }
        public List<string> Keys() { lock (_lock) return _entries.Keys.ToList(); }

        public void Save()
        {
            // Checked before any IO, so a read-only store never touches the file.
            if (ReadOnly) throw new InvalidOperationException("backup.json could not be read earlier; refusing to overwrite it");
            // The directory must exist before the lock file inside it can be created.
            System.IO.Directory.CreateDirectory(Directory);
            lock (_lock)
            {
                // The order is always _lock first, then the file lock.
                using (Lock())
                {
                // Merge with what is on disk first. Other processes write the
                // same file, so this instance must not drop entries that
                // appeared meanwhile.
                bool diskExists;
                // Reading under the file lock keeps the merge and the write atomic against other
                // instances. A corrupt disk file throws here, so nothing is written.
                var disk = ReadFile(out diskExists);
                foreach (var kv in disk)
                {
                    // An entry this writer already removed stays removed.
                    if (_removed.Contains(kv.Key)) continue;
                    BackupEntry ours;
                    if (!_entries.TryGetValue(kv.Key, out ours) || Precedes(kv.Value, ours, kv.Key)) _entries[kv.Key] = kv.Value;
                }
                // An entry this writer saw on disk earlier but that is gone now
                // was removed by another process. Without the exists guard a
                // missing file would make every entry look removed.
                if (diskExists) foreach (var key in _synced.Where(k => !disk.ContainsKey(k)).ToList()) _entries.Remove(key);

                // Keys are sorted so the output is stable between saves.
                var entriesOut = new SortedDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in _entries)
                {
                    var one = new Dictionary<string, object>
                    {
                        { "existed", kv.Value.Existed },
                        { "kind",    kv.Value.Kind },
                        { "value",   kv.Value.Value },
                        { "time",    kv.Value.Time }
                    };
                    // "taken" is omitted when false, and ParseEntries defaults it to false.
                    if (kv.Value.Taken) one["taken"] = true;
                    entriesOut[kv.Key] = one;
                }
                var root = new Dictionary<string, object>
                {
                    { "version", 1 },
                    { "entries", entriesOut }
                };
                AtomicFile.WriteText(_file, Json.Write(root));
                // After a write, the pending removals are settled, and _synced mirrors exactly
                // what is now on disk.
                _removed.Clear();
                _synced.Clear();
                foreach (var key in _entries.Keys) _synced.Add(key);
                }
            }
        }

        // The disk entry wins when this writer never saw the key on disk.
        // Otherwise an entry not marked taken wins over a taken one, and
        // between equals the older one wins.
        private bool Precedes(BackupEntry disk, BackupEntry mine, string key)
        {
            if (!_synced.Contains(key)) return true;
            if (disk.Taken != mine.Taken) return !disk.Taken;
            // Example: both entries untaken, disk at 09:00 and ours at 09:30, so the disk entry is
            // kept.
            return disk.Time < mine.Time;
        }
    }
}
