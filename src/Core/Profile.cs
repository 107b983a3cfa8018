using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace WindowsPrivacy.Core
{
    // Selection + what's currently applied, saved as profile.json
    public class Profile
    {
        public string Preset { get; set; } = "recommended";                     // preset name
        public List<string> Selected { get; set; } = new List<string>();       // item ids
        public List<string> Applied { get; set; } = new List<string>();         // item ids that we successfully applied on this PC
        /// <summary>
        /// Keys compare case-insensitively, like the id checks against Applied. Save writes only
        /// the entries whose id is still in Applied, so entries for other ids are dropped on the
        /// next save.
        /// </summary>
        public Dictionary<string, string> AppliedVersions { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // id -> catalog version it was applied under

        // id -> when the user applied it
        public Dictionary<string, DateTime> AppliedAt { get; set; } = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        public string WatchMode { get; set; } = Profile.WatchNotify;            // "notify" | "fix"
        public const string WatchNotify = "notify", WatchFix = "fix";

        public string UiMode { get; set; } = Profile.UiSimple;                  // "simple" | "advanced"
        public const string UiSimple = "simple", UiAdvanced = "advanced";
        public static string NormalizeUiMode(string s) { return s == UiAdvanced ? UiAdvanced : UiSimple; }

        public string Lang { get; set; }                                        // explicit language override (null = follow Windows)
        public string LastLang { get; set; }                                    // last language used
        public bool CreateRestorePoint { get; set; } = true;
        public string SimpleLevel { get; set; }                                 // level picked in Simple mode (null = level not chosen yet)

        public const string LegacyCatalogVersion = "2026.11.3";

        public static string DefaultPath(string dataDir) { return Path.Combine(dataDir, "profile.json"); }

        /// <summary>
        /// With trustedWriters the read goes through TrustedFile and any refusal comes back as
        /// null. Without them only a missing file gives null, and read errors propagate to the
        /// caller.
        /// </summary>
        public static Profile Load(string path, ICollection<SecurityIdentifier> trustedWriters = null) {
            string txt;
            if (trustedWriters != null) {
                txt = TrustedFile.ReadText(path, trustedWriters, null);
                if (txt == null) return null;
            } else {
                if (!File.Exists(path)) return null;
                txt = File.ReadAllText(path, Encoding.UTF8);
            }
            return Parse(txt);
        }

        // Loads the user's OWN selection, or null: a foreign or unreadable file
        // must not decide what lands on the desktop - it is reported, and declined.
        public static Profile LoadOwn(string path, SecurityIdentifier owner = null, Logger log = null) {
            try {
                // With no owner given, the file must belong to the account this process runs as.
                // Any exception, including an untrusted file, ends in a logged warning and null,
                // never in a partial profile.
                var txt = TrustedFile.ReadOwn(path, owner ?? WindowsIdentity.GetCurrent().User);
                return txt == null ? null : Parse(TrustedFile.Text(txt));
            }
            catch (UntrustedFileException e) { if (log != null) log.Warn(L.F("ui.selectionUntrusted", path, e.Why)); return null; }
            catch (Exception e) { if (log != null) log.Warn(L.F("diag.generic", e.Message)); return null; }
        }

        // Refuses a valid SID shape that resolves to no account (a deleted user):
        // there is then no account to verify an owner against, so the target cannot be
        // trusted
        public static SecurityIdentifier ExpectedOwner(SystemInfo sys) { return ExpectedOwner(sys == null ? null : sys.TargetUserSid); }

        /// <summary>
        /// SidKind 1 is accepted as is. Kind 0 needs an account SID with a relative id of at least
        /// 1000, or an S-1-12-1- SID. Any other kind, or an exception, yields null rather than a
        /// guessed owner.
        /// </summary>
        internal static SecurityIdentifier ExpectedOwner(string targetSid) {
            try {
                if (string.IsNullOrEmpty(targetSid)) return null;
                var sid = new SecurityIdentifier(targetSid);
                switch (NativeMethods.SidKind(sid)) {
                    case 1:  return sid;
                    case 0:
                        // a real account only: a well-known user SID (e.g. LocalSystem)
                        // resolves too, yet no interactive account can be it
                        if (sid.Value.StartsWith("S-1-12-1-", StringComparison.Ordinal)) return sid; // Entra ID user - a genuine account, though not an account SID
                        if (!sid.IsAccountSid()) return null;
                        var val = sid.Value;
                        var dash = val.LastIndexOf('-');
                        // The relative id is the last dash-separated part, so "...-1001" passes
                        // and "...-500" is refused. A non-numeric tail is refused too.
                        if (dash < 0 || !long.TryParse(val.Substring(dash + 1), out var rid) || rid < 1000) return null;
                        return sid;
                    default: return null;             // deleted, or a mapping failure - never a guessed owner
                }
            } catch (Exception) { return null; }
        }

        /// <summary>
        /// A null text gives null. Fields that are absent or badly typed fall back to defaults, so
        /// a partial file still loads.
        /// </summary>
        public static Profile Parse(string text) {
            if (text == null) return null;
            var p = new Profile();
            var d = Json.ParseObject(text);
            // A file without "preset" reads as "custom", not the constructor's "recommended".
            p.Preset = Json.Str(d, "preset") ?? "custom";
            p.Selected = Json.StrList(d, "selected") ?? new List<string>();
            p.Applied  = Json.StrList(d, "applied") ?? new List<string>();
            var av = Json.Obj(d, "appliedVersions");
            if (av != null) foreach (var kv in av) { var s = kv.Value as string; if (s != null) p.AppliedVersions[kv.Key] = s; }
            var at = Json.Obj(d, "appliedAt");
            if (at != null) foreach (var kv in at) {
                var s = kv.Value as string; DateTime when;
                // Dates that fail to parse are dropped silently. Save writes the "s" format, which
                // has no offset, so reloaded values come back with DateTimeKind.Unspecified.
                if (s != null && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out when)) p.AppliedAt[kv.Key] = when;
            }
            p.Lang = Json.Str(d, "lang");
            p.LastLang = Json.Str(d, "lastLang");
            p.WatchMode = Json.Str(d, "watchMode") ?? WatchNotify;
            p.CreateRestorePoint = Json.Bool(d, "createRestorePoint", true);
            var lvl = Json.Str(d, "simpleLevel");
            p.SimpleLevel = SimpleLevels.IsLevel(lvl) ? lvl : null;
            p.UiMode = NormalizeUiMode(Json.Str(d, "uiMode"));
            return p;
        }

        // The same record, handed across a privilege boundary: `applied` stays behind,
        // because an elevated process cannot honestly attest it for the user
        public void SaveForHandOver(string path) { Save(path, false, TrustedFile.OwnOnly()); }
        public void Save(string path, bool includeApplied = true) { Save(path, includeApplied, null); }

        /// <summary>
        /// Ids are de-duplicated case-insensitively and sorted ordinally, so saving the same
        /// selection twice writes the same file.
        /// </summary>
        private void Save(string path, bool includeApplied, FileSecurity security) {
            var o = new Dictionary<string, object> {
                { "version", 1 },
                { "preset", Preset },
                { "selected", Selected.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s=>s, StringComparer.Ordinal).ToList() },
                { "lang", Lang },
                { "lastLang", LastLang },
                { "watchMode", WatchMode },
                { "createRestorePoint", CreateRestorePoint },
                { "simpleLevel", SimpleLevel },
                { "uiMode", NormalizeUiMode(UiMode) }
            };
            // With includeApplied false, "applied", "appliedVersions" and "appliedAt" are all left
            // out. Parsing such a file yields empty collections for them.
            if (includeApplied) {
                o["applied"] = Applied.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s=>s, StringComparer.Ordinal).ToList();
                o["appliedVersions"] = new SortedDictionary<string, object>(
                    AppliedVersions.Where(kv => Applied.Contains(kv.Key, StringComparer.OrdinalIgnoreCase)).ToDictionary(kv => kv.Key, kv => (object)kv.Value),
                    StringComparer.Ordinal);
                // The "s" format drops fractional seconds.
                o["appliedAt"] = new SortedDictionary<string, object>(
                    AppliedAt.Where(kv => Applied.Contains(kv.Key, StringComparer.OrdinalIgnoreCase))
                             .ToDictionary(kv => kv.Key, kv => (object)kv.Value.ToString("s", CultureInfo.InvariantCulture)),
                    StringComparer.Ordinal);
            }
            // A bare file name has no directory part, so nothing is created for it.
            var dir = Path.GetDirectoryName(path); if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // by replacement, so a full disk can no longer truncate the record of what was applied
            AtomicFile.WriteText(path, Json.Write(o), security);
        }

        public void RecordApplied(IEnumerable<ActionOutcome> outcomes, string catalogVersion = null, bool byUser = true) {
            foreach (var grp in outcomes.Where(o => o.Item != null).GroupBy(o => o.Item.Id)) {
                // An item counts only if every outcome in its group succeeded. A group made only
                // of Skipped outcomes counts as well. A failed group leaves any earlier record
                // untouched instead of removing it.
                var ok = grp.All(o => o.Kind == OutcomeKind.Applied || o.Kind == OutcomeKind.AlreadyOk || o.Kind == OutcomeKind.Skipped);
                if (ok) {
                    if (!Applied.Contains(grp.Key, StringComparer.OrdinalIgnoreCase)) Applied.Add(grp.Key);
                    // With byUser false an existing date is kept and a new id gets no date at all.
                    if (!string.IsNullOrEmpty(catalogVersion)) AppliedVersions[grp.Key] = catalogVersion;
                    // only a choice of the user's is dated to "now"
                    if (byUser) AppliedAt[grp.Key] = DateTime.Now;
                }
            }
        }

        // Records held ids as applied.
        // Returns how many of the held items were not already recorded
        public int RecordHolding(IEnumerable<string> ids, string catalogVersion) {
            int added = 0;
            // A null sequence is treated as empty. Ids already recorded keep their stored version,
            // and no AppliedAt date is ever set here.
            foreach (var id in ids ?? Enumerable.Empty<string>())
                if (!Applied.Contains(id, StringComparer.OrdinalIgnoreCase)) {
                    Applied.Add(id);
                    if (!string.IsNullOrEmpty(catalogVersion)) AppliedVersions[id] = catalogVersion;
                    added++;
                }
            return added;
        }

        public void RecordReverted(IEnumerable<ActionOutcome> outcomes) {
            foreach (var grp in outcomes.Where(o => o.Item != null).GroupBy(o => o.Item.Id)) {
                // A group whose outcomes are only Skipped and are not appx actions stays recorded
                // as applied. Any problem outcome keeps the whole item recorded.
                if (grp.All(o => !o.IsProblem) && grp.Any(o => o.Kind == OutcomeKind.Applied || o.Kind == OutcomeKind.AlreadyOk || o.Action?.Type == "appx")) {
                    Applied.RemoveAll(s => string.Equals(s, grp.Key, StringComparison.OrdinalIgnoreCase));
                    AppliedVersions.Remove(grp.Key);
                    AppliedAt.Remove(grp.Key);
                }
            }
        }
    }
}
