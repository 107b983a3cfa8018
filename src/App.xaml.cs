using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using WindowsPrivacy.Core;

namespace WindowsPrivacy
{
    public partial class App : System.Windows.Application
    {
    }

    /// <summary>
    /// Shared state of one GUI session, so all windows see the
    /// same data (current profile, last detection results, languages).
    /// </summary>
    public class AppSession
    {
        public Catalog Catalog { get; private set; }
        public SystemInfo Sys { get; private set; }
        public EngineContext Ctx { get; private set; }
        public PrivacyEngine Engine { get; private set; }
        public Logger Log { get; private set; }
        public Profile Profile { get; private set; }
        public string ProfilePath { get; private set; }
        public bool ProfileExisted { get; private set; }
        public bool Detected { get; set; }
        public List<string> ExpertSelection { get; set; }
        public string ExpertPreset { get; set; }

        // Reason the data store cannot be used when elevated (refused data
        // folder or read-only backup), or null.
        public string RefusalReason
        {
            get
            {
                // Only an elevated session writes the shared store, so an unelevated one has
                // nothing to refuse.
                if (!Sys.IsAdmin) return null;
                if (DataFolder.Refuses(Ctx.DataDir)) return DataFolder.UnsafeReason;
                if (Ctx.Backup.ReadOnly)
                    return L.F("ui.backupUnavailable", Ctx.Backup.FilePath);
                return null;
            }
        }

        // An existing profile could not be read (locked or denied): the file
        // must never be overwritten, or the settings are lost for good.
        public bool ProfileUnreadable { get; private set; }

        // Current state of the self-repair watch store: items with repeated self-reverts.
        // Reads the data folder; an unelevated session without that file
        // falls back to the per-user data folder.
        public void ReloadWatchState()
        {
            // A refused folder is not read at all, and the list is emptied rather than kept with
            // stale ids.
            if (Sys.IsAdmin && DataFolder.Refuses(Ctx.DataDir))
                UnstableIds = new List<string>();
            else
            {
                var path = WatchState.DefaultPath(Ctx.DataDir);
                // The per-user fallback applies only when unelevated and the shared file is
                // absent. An elevated session always reads the data folder.
                if (!Sys.IsAdmin && !System.IO.File.Exists(path))
                    path = WatchState.DefaultPath(Brand.UserDataDir);
                string note;
                var ws = WatchState.Load(path, out note, DataFolder.WritersFor(Sys.IsAdmin));
                if (note != null) Log.Warn(note);
                UnstableIds = ws.UnstableIds();
            }
        }

        // Resets all recorded repair passes after a successful re-apply, so the
        // counter starts again at 0.
        public void MarkReapplied(IEnumerable<ActionOutcome> outcomes)
        {
            // An item counts as re-applied only when every one of its outcomes is Applied,
            // AlreadyOk or Skipped. Any other outcome keeps its repair count. Outcomes without an
            // item are ignored.
            var ids = outcomes
                .Where(o => o.Item != null)
                .GroupBy(o => o.Item.Id)
                .Where(g => g.All(o => o.Kind == OutcomeKind.Applied || o.Kind == OutcomeKind.AlreadyOk ||
                                       o.Kind == OutcomeKind.Skipped))
                .Select(g => g.Key)
                .ToList();
            WatchState.ReappliedInFile(Ctx.DataDir, ids, Log, DataFolder.WritersFor(Sys.IsAdmin));
            // Ids match case-insensitively here, as everywhere else, so "X" and "x" are the same
            // item.
            UnstableIds.RemoveAll(id => ids.Contains(id, StringComparer.OrdinalIgnoreCase));
        }

        // Items with repeated self-repair reverts.
        public List<string> UnstableIds { get; private set; } = new List<string>();

        /// <summary>
        /// Order matters. The log comes first so startup notes land in it. The installed copy is
        /// refreshed before the backup and profile are opened. The profile is loaded before the
        /// language steps, because those write into it.
        /// </summary>
        public static AppSession Create(Catalog catalog, SystemInfo sys, string langOverride, bool langChosen = false)
        {
            var s = new AppSession { Catalog = catalog, Sys = sys };
            // data folder for backup, log and profile
            string dataDir = EngineContext.DefaultDataDir;
            s.Log = new Logger(DataFolder.LogDir(sys.IsAdmin));
            foreach (var note in DataFolder.StartupNotes) s.Log.Warn(note);
            // refresh the installed copy before anything else
            if (sys.IsAdmin && !DataFolder.Refuses(dataDir))
            {
                bool persistent;
                var updateNote = WatchTask.UpdateInstalledCopy(RunningFile.StartPath, out persistent);
                // A persistent update problem is a warning; any other note is only info.
                if (updateNote != null) { if (persistent) s.Log.Warn(updateNote); else s.Log.Info(updateNote); }
            }
            string backupProblem;
            BackupStore backup = DataFolder.OpenBackup(dataDir, sys.IsAdmin, out backupProblem);
            if (backupProblem != null) s.Log.Error(backupProblem);
            s.Ctx = new EngineContext {
                Sys = sys, DataDir = dataDir, Log = s.Log, Backup = backup
            };
            s.Engine = new PrivacyEngine(catalog, s.Ctx);
            s.ProfilePath = Profile.DefaultPath(dataDir);
            Profile prof = null;
            try { prof = DataFolder.LoadProfile(s.ProfilePath, sys.IsAdmin); }
            catch (Exception ex)
            {
                s.Log.Warn(L.F("diag.generic",
                    ex is System.IO.IOException ? ex.Message : s.ProfilePath + ": " + ex.Message));
                // Only IO and access errors mark the profile unreadable. Any other load failure
                // leaves a fresh profile that a later SaveProfile will write over the file.
                s.ProfileUnreadable = ex is System.IO.IOException || ex is UnauthorizedAccessException; // locked or denied: do not overwrite
            }
            s.ProfileExisted = prof != null;
            s.Profile = prof ?? new Profile();
            // Without a readable profile the engine gets the versions of an empty one.
            s.Engine.AppliedVersions = s.Profile.AppliedVersions;

            // language: the per-user preference wins over the profile setting
            string prefLang = L.Resolve(UserPrefs.GetLang(sys)); // invalid/unsupported value -> ignored
            // This changes the profile's language in memory only; it reaches the file with the
            // next SaveProfile.
            if (prefLang != null)
                s.Profile.Lang = prefLang;
            // explicit override (?lang / --lang) applies for this session
            var effective = L.Resolve(langOverride) ?? L.Resolve(s.Profile.Lang);
            if (effective != null) L.Lang = effective;

            // an explicitly chosen language is kept in the profile
            // ('qps-ploc' itself is never one to save)
            var langArg = L.Resolve(langOverride);
            // Without langChosen, an override lasts for this session only and the profile keeps
            // its language.
            if (langChosen && langArg != null && langArg != L.PseudoTag) s.Profile.Lang = langArg;
            return s;
        }

        // remember language choice across elevation re-launches (per user)
        public void ChooseLanguage(string lang)
        {
            Profile.Lang = lang;
            // A failure to store the preference is only logged; the in-memory choice still holds.
            if (!UserPrefs.SetLang(Sys, lang))
                Log.Warn(L.F("ui.profileSaveFailed", Brand.UserRegistryKey));
        }

        // profile write with the state recorded by the last pass
        // (never replaces an existing but unreadable profile)
        public bool SaveProfile()
        {
            // Unelevated sessions and refused folders return false without a log line.
            if (!Sys.IsAdmin || DataFolder.Refuses(Ctx.DataDir)) return false;
            if (ProfileUnreadable)
            {
                Log.Warn(L.F("ui.profileSaveFailed", ProfilePath));
                return false;
            }
            try
            {
                // A null StorableLang (the pseudo-language) keeps the last stored value.
                Profile.LastLang = L.StorableLang ?? Profile.LastLang; // never record the pseudo-language
                Profile.Save(ProfilePath, true);
                // The file now exists, so later logic treats the profile as present.
                ProfileExisted = true;
                return true;
            }
            catch (Exception ex) { Log.Warn(L.F("ui.profileSaveFailed", ex.Message)); return false; }
        }

        public Dictionary<string, ItemState> States { get; } =
            new Dictionary<string, ItemState>(StringComparer.OrdinalIgnoreCase);

        // remembered problem statements per item, so the problem list survives
        // tab switches and a later detect run instead of being wiped
        public Dictionary<string, List<ActionOutcome>> LastProblems { get; } =
            new Dictionary<string, List<ActionOutcome>>(StringComparer.OrdinalIgnoreCase);

        public void SetStates(IEnumerable<ItemState> states)
        {
            // States are keyed by id, case-insensitively. A later state replaces an earlier one,
            // and items not in this batch keep theirs.
            foreach (var st in states) States[st.Item.Id] = st;
        }

        public List<ItemState> DetectAll(Action<int, int> progress = null)
        {
            var list = Engine.Detect(Catalog.Items, Profile.Applied, progress);
            SetStates(list);
            // Reloaded after each detection so the unstable list matches the fresh states.
            ReloadWatchState();
            Detected = true;
            return list;
        }

        // Rebuild a remembered problem list from watchdog/re-apply outcomes:
        // the item's previous statements leave first, then the new round, so
        // a problem reads as fixed again when the next pass succeeds cleanly.
        public void RecordProblems(IEnumerable<CatalogItem> items, IEnumerable<ActionOutcome> outcomes)
        {
            // Every given item is cleared, even one with no new problem, so a clean pass removes
            // its entry.
            foreach (var ci in items) LastProblems.Remove(ci.Id);
            foreach (var g in outcomes.Where(o => o.IsProblem && o.Item != null).GroupBy(o => o.Item.Id))
                LastProblems[g.Key] = g.ToList();
        }

        // An item counts as changed by this program when the engine still
        // holds an original value for one of its actions.
        public bool ChangedByProgram(CatalogItem item)
        {
            foreach (var a in item.Actions)
                if (Engine.HasOriginal(a)) return true;
            return false;
        }
    }
}
