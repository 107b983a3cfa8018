/*
 * Runs an unattended check that the settings recorded in a saved profile are still in place,
 * optionally re-applies those that were changed back, writes a report and shows a tray balloon.
 * The public Run sets up logging and passes control to the private Run. That method loads the
 * profile, catalog, backup and watch state, detects each item's status, asks the watch state for a
 * plan, applies fixes when allowed, saves state and report, then notifies. The helpers compose the
 * balloon text and the command line a click on the balloon starts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using WindowsPrivacy.Core;

namespace WindowsPrivacy {

public static class WatchRunner
{
    /// <summary>
    /// Exit code 2 means the run failed, 1 means something was reported or found reverted, and 0
    /// means nothing to report.
    /// </summary>
    public static int Run(string mode)
    {
        Logger log = null;
        try
        {
            var sys = SystemInfo.Collect();
            log = new Logger(DataFolder.LogDir(sys.IsAdmin));
            foreach (var note in DataFolder.StartupNotes)
            {
                log.Warn(note);
            }
            return Run(mode, sys, log);
        }
        catch (Exception e)
        {
            // The logger may not exist yet if SystemInfo.Collect or the first logger failed, so a
            // fresh one is built here; a failure while logging is swallowed so that 2 is still
            // returned.
            try
            {
                (log ?? new Logger(DataFolder.LogDir(SystemInfo.IsElevated()))).Error("watch: " + e);
            }
            catch (Exception) { }
            return 2;
        }
    }

    private static int Run(string mode, SystemInfo sys, Logger log)
    {
        var dataDir = EngineContext.DefaultDataDir;
        // An administrator whose data folder is refused stops here with 2 and nothing logged.
        if (sys.IsAdmin && DataFolder.Refuses(dataDir)) return 2;
        Profile profile;
        try
        {
            profile = DataFolder.LoadProfile(Profile.DefaultPath(dataDir), sys.IsAdmin);
        }
        catch (Exception e)
        {
            log.Error("watch: " + L.F("diag.generic", Profile.DefaultPath(dataDir) + ": " + e.Message));
            return 2;
        }
        // A missing profile or an empty selection means there is nothing to watch, so the run ends
        // with 0 and no notice.
        if (profile == null || profile.Selected.Count == 0) return 0;
        // UserPrefs first, else the utility's own language is lost every time
        // the scheduled task passes /lang none.
        var resolved = L.Resolve(UserPrefs.GetLang(sys)) ?? L.Resolve(profile.Lang);
        if (resolved != null) L.Lang = resolved;
        // An empty mode argument falls back to the profile's own watch mode.
        mode = string.IsNullOrEmpty(mode) ? profile.WatchMode : mode;

        var catalog = CatalogLoader.LoadEmbedded();

        var writeDir = DataFolder.WriteDir(sys.IsAdmin);
        // Only an administrator with an accepted data folder may write the profile; otherwise
        // profile changes are kept in the watch state's Holding list.
        var writable = sys.IsAdmin && !DataFolder.Refuses(dataDir);
        string backupProblem;
        var bak = DataFolder.OpenBackup(dataDir, sys.IsAdmin, out backupProblem);
        if (backupProblem != null) log.Error(backupProblem);
        var ctx = new EngineContext { Sys = sys, DataDir = dataDir, Log = log, Backup = bak };
        var engine = new PrivacyEngine(catalog, ctx) { AppliedVersions = profile.AppliedVersions };
        // Selected ids unknown to the catalog are dropped and duplicate items removed.
        var items = profile.Selected.Select(catalog.Find).Where(x => x != null).Distinct().ToList();
        log.Info("watch: " + items.Count + " items, mode " + mode);

        var statePath = WatchState.DefaultPath(writeDir);
        string stateProblem;
        var state = WatchState.Load(statePath, out stateProblem, DataFolder.WritersFor(sys.IsAdmin));
        if (stateProblem != null) log.Warn(stateProblem);
        // Reconcile runs before the holding list is merged back, so the state matches the current
        // profile first.
        state.Reconcile(profile);

        // When the profile cannot be written, the holding list is kept in the
        // watch state instead and merged back into the profile on each run.
        if (!writable) profile.RecordHolding(state.Holding, catalog.Version);

        var states = engine.Detect(items, profile.Applied);
        var reverted = states.Where(s => s.Status == ItemStatus.Reverted).Select(s => s.Item.Id).ToList();
        var appliedNow = states.Where(s => s.Status == ItemStatus.Applied).Select(s => s.Item.Id).ToList();
        // Irreversible items are never recorded as holding. RecordHolding returns how many entries
        // it added, so any positive count marks the profile as changed.
        var fixable = states.Where(s => s.Status == ItemStatus.Applied && s.Item.Risk != "irreversible")
                            .Select(s => s.Item.Id).ToList();
        bool profileChanged = profile.RecordHolding(fixable, catalog.Version) > 0;
        if (profileChanged)
        {
            // A writable profile is saved at once, and a save failure is only warned. Otherwise
            // the newly holding ids are added case-insensitively to the state's Holding list.
            if (writable)
            {
                try { profile.Save(Profile.DefaultPath(dataDir), true); }
                catch (Exception e) { log.Warn(L.F("ui.profileSaveFailed", e.Message)); }
            }
            else state.Holding = state.Holding.Union(fixable, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // Fixing needs fix mode, administrator rights and a backup that is not read-only;
        // otherwise the run only notifies.
        var fix = mode == Profile.WatchFix && sys.IsAdmin && !bak.ReadOnly;
        // The plan splits the reverted ids into those to fix, those to notify about, and those
        // considered unstable, with the current time passed as the run's timestamp.
        var plan = state.BeginRun(reverted, appliedNow, DateTime.Now);
        List<string> unstableLines;
        var messages = BuildMessages(catalog, plan, fix, out unstableLines);

        List<ActionOutcome> outcomes = null;
        string fixedLine = null;
        // Irreversible items in ToFix are never re-applied. Because BuildMessages omits the
        // changed count when fixing, their count among ToNotify is added here instead.
        var byHand = plan.ToFix.Where(id => catalog.Find(id)?.Risk == "irreversible").ToList();
        if (fix && byHand.Count > 0)
        {
            var n = plan.ToNotify.Count(id => byHand.Contains(id, StringComparer.OrdinalIgnoreCase));
            if (n > 0) messages.Add(L.F("watch.changedN", n));
        }
        // ToFix being longer than byHand means at least one reversible item is left to apply.
        if (fix && plan.ToFix.Count > byHand.Count)
        {
            var fixItems = plan.ToFix.Select(catalog.Find)
                                     .Where(x => x != null && x.Risk != "irreversible").ToList();
            outcomes = engine.Apply(fixItems, null, true);
            // The profile is saved after applying even when it is not otherwise writable; a
            // failure is only warned.
            profile.RecordApplied(outcomes, null, false);
            try { profile.Save(Profile.DefaultPath(dataDir), true); }
            catch (Exception e) { log.Warn(L.F("ui.profileSaveFailed", e.Message)); }
            var unstable = state.AfterFix(outcomes);

            // Count problems rather than touched items: the saved outcomes keep a
            // line for every changed file and registry value, so Count() is in
            // the hundreds on a busy machine and would print "fixed 321".
            var stillWrong = outcomes.Where(o => o.IsProblem && o.Item != null)
                                     .Select(o => o.Item.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            // Example: 5 items applied, with problem outcomes on 2 distinct items, gives fixed 3
            // and 2 still wrong.
            fixedLine = L.F("watch.fixed", fixItems.Count - stillWrong, stillWrong);
            // Inserted first so the fix result leads the balloon text.
            messages.Insert(0, fixedLine);
            if (unstable.Count > 0) messages.Add(UnstableMessage(catalog, unstable, true));
            // Detecting again lets the report and the click target reflect the state after the
            // fix; if that fails, the states from before the fix are kept.
            try { states = engine.Detect(items, profile.Applied); }
            catch (Exception re) { log.Warn(re.Message); }
        }

        var report = Report.Build(catalog, sys, states, null, null);
        if (outcomes != null) report += Environment.NewLine + fixedLine + Environment.NewLine + Report.BuildOutcomes(outcomes);
        foreach (var line in unstableLines) report += Environment.NewLine + line;
        // State and report are saved on every run that gets this far, whether or not a balloon
        // follows.
        state.TrySave(statePath, log);
        SaveReport(writeDir, report);

        // With no messages no balloon is shown, but the exit code still tells whether anything was
        // found reverted.
        if (messages.Count == 0) return reverted.Count > 0 ? 1 : 0;

        var text = string.Join(" ", messages);
        log.Warn("watch: " + text);
        Notify(FitBalloon(text),
               OpenArguments(catalog, sys, profile, StillReverted(states, reverted, outcomes != null)));
        return 1;
    }

    /// How things stood when the balloon was composed, not when the scan ran.
    internal static List<string> StillReverted(IEnumerable<ItemState> statesNow,
                                               List<string> revertedBefore,
                                               bool fixedMeanwhile)
    {
        // Without a fix the scan's list is returned as it is.
        if (!fixedMeanwhile) return revertedBefore;
        // An id stays reverted only if it is now neither Applied nor NotApplicable. Example:
        // reverted [a, b] with a applied again gives [b].
        var notApplied = new HashSet<string>(
            statesNow.Where(s => s.Status != ItemStatus.Applied && s.Status != ItemStatus.NotApplicable)
                     .Select(s => s.Item.Id),
            StringComparer.OrdinalIgnoreCase);
        return revertedBefore.Where(notApplied.Contains).ToList();
    }

    internal static string OpenArguments(Catalog catalog, SystemInfo sys, Profile profile,
                                         List<string> show)
    {
        // Without a valid simple level the list is empty, so any id to show falls outside it. Any
        // id outside the level opens the expert view limited to those ids; an empty list opens the
        // simple view.
        var level = SimpleLevels.IsLevel(profile.SimpleLevel)
            ? SimpleLevels.ApplicableItems(catalog, sys, profile.SimpleLevel)
                          .Select(i => i.Id).ToList()
            : new List<string>();
        var complement = show.Any(id => !level.Contains(id, StringComparer.OrdinalIgnoreCase));
        return complement ? "/ui expert /only " + string.Join(",", show) : "/ui simple";
    }

    internal static List<string> BuildMessages(Catalog catalog, WatchRunPlan plan, bool fix,
                                               out List<string> reportLines)
    {
        var messages = new List<string>();
        reportLines = new List<string>();
        // Item names go only into the report lines; the balloon messages carry counts or a single
        // name.
        if (plan.ToFix.Count > 0)
            reportLines.Add(L.F("watch.changedList", Names(catalog, plan.ToFix)));
        if (plan.Unstable.Count > 0)
            reportLines.Add(L.F("watch.reportUnstable", Names(catalog, plan.Unstable)));
        if (!fix && plan.ToNotify.Count > 0) messages.Add(L.F("watch.changedN", plan.ToNotify.Count));
        if (plan.NewlyUnstable.Count > 0)
            messages.Add(UnstableMessage(catalog, plan.NewlyUnstable, fix));
        return messages;
    }

    private static string Names(Catalog catalog, IEnumerable<string> ids)
    {
        // An id the catalog does not know is shown as the raw id.
        return string.Join(", ", ids.Select(id => catalog.Find(id)?.Name.Get(L.Lang) ?? id));
    }

    internal static string UnstableMessage(Catalog catalog, IList<string> ids, bool fix)
    {
        var verb = L.T(fix ? "watch.verbFix" : "watch.verbNotify");
        // Any count other than one, zero included, uses the plural form.
        if (ids.Count != 1) return L.F("watch.unstableN", ids.Count, verb);
        var item = catalog.Find(ids[0]);
        return L.F("watch.unstable1", item?.Name.Get(L.Lang) ?? ids[0], verb);
    }

    /// Toast text is clipped at a fixed width and has no wrapping; long clipped
    /// text looks like a rendering bug.
    internal static string FitBalloon(string text)
    {
        // Result is at most 250 characters. Example: for a 300-character text whose last space at
        // or before index 248 is at 200, the first 200 characters are kept plus " …". If that
        // space is at 125 or earlier, or missing, the text is cut at 248.
        if (text == null || text.Length <= 250) return text;
        var cut = text.LastIndexOf(' ', 248);
        return text.Substring(0, cut > 125 ? cut : 248).TrimEnd() + " …";
    }

    /// Keep the last 30 reports, drop the rest.
    private static void SaveReport(string dataDir, string text)
    {
        // Any failure while saving or pruning is ignored, so report trouble never changes the
        // watch result.
        try
        {
            var dir = System.IO.Path.Combine(dataDir, "reports");
            Report.Save(System.IO.Path.Combine(dir,
                "watch_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".txt"), text);
            // The timestamp in the name sorts in time order, so descending by name keeps the
            // newest 30 files.
            foreach (var old in new System.IO.DirectoryInfo(dir).GetFiles("watch_*.txt")
                                       .OrderByDescending(f => f.Name).Skip(30))
            {
                try { old.Delete(); } catch (Exception) { }
            }
        }
        catch { }
    }

    private static void Notify(string text, string openArguments)
    {
        // Own message loop, bounded by its own timer, so the process never
        // lingers in the user's session after the notice has gone.
        var exe = RunningFile.StartPath;
        // Application.Run with no form runs until ExitThread is called, either by a click or by
        // the timer.
        Application.EnableVisualStyles();
        using (var icon = new NotifyIcon())
        using (var timer = new System.Windows.Forms.Timer { Interval = 45000 })
        {
            // If the running file's icon cannot be extracted, the system shield icon is used.
            try { icon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(exe); }
            catch { icon.Icon = System.Drawing.SystemIcons.Shield; }
            icon.Text = "AlriNor Privacy Protector";
            icon.BalloonTipTitle = "AlriNor Privacy Protector";
            icon.BalloonTipText = text;
            icon.BalloonTipIcon = ToolTipIcon.Warning;
            // Starts the program again with the open arguments, releases the process handle, logs
            // any failure to a fresh logger, and always ends the message loop.
            Action open = () =>
            {
                try
                {
                    var p = RunningFile.StartAgain(openArguments, null);
                    if (p != null) p.Dispose();
                }
                catch (Exception e)
                {
                    try { new Logger(DataFolder.LogDir(SystemInfo.IsElevated())).Warn(e.Message); }
                    catch (Exception) { }
                }
                Application.ExitThread();
            };
            // Clicking either the balloon or the icon opens the window.
            icon.BalloonTipClicked += (s, e) => open();
            icon.MouseClick += (s, e) => open();
            timer.Tick += (s, e) => Application.ExitThread();
            icon.Visible = true;
            // The icon stays until the 45 s timer ends the message loop.
            icon.ShowBalloonTip(30000);
            timer.Start();
            Application.Run();
            // Hidden before disposal so no stale icon is left in the tray.
            icon.Visible = false;
        }
    }
}
}
