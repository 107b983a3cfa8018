/*
 * Dispatches an already-parsed command line to its verbs and maps each outcome to a process exit
 * code. All output goes through a ConsoleScope, which picks redirected stdout, the parent console
 * or a discarding writer. Run wraps RunCommand so that any exception becomes an "ERROR:" line with
 * code 2, and UsageError is the separate path for argument-parse failures. RunCommand settles
 * language, help and argument errors first, and dispatches removeleftover before the embedded
 * catalog loads. Next it handles the catalog-only verbs, and only then collects system info,
 * logging, backup and the saved profile for check, apply and revert. Apply and revert record
 * outcomes into the profile and save it, so the exit code also reflects whether that save
 * succeeded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using WindowsPrivacy.Core;

namespace WindowsPrivacy
{
    // Command-line interface: check | apply | revert | list | validate | about | removeleftover.
    public static class Cli
    {
        // Exit codes: 0 = success, 1 = action error, 2 = usage/input, 3 = not admin.
        // Runs a command with output written to the parent console or redirected stdout. Returns the exit code.
        // `watch` runs as a windowed process and must NOT attach a console (that would show a flash + close).
        public static int Run(Args a)
        {
            // watch returns before any ConsoleScope exists, so AttachConsole is never called on
            // this path.
            if (a.Command == "watch")
                return WatchRunner.Run(a.Get("mode"));

            // Disposing the scope flushes output and restores the console encoding, whether
            // RunCommand returns or throws.
            using (var scope = new ConsoleScope())
            {
                // Exceptions from Select land here, such as an unknown preset or an unreadable or
                // missing --profile file, and give exit code 2. The inner try ignores a failure to
                // write the message itself.
                try { return RunCommand(a, scope.Out); }
                catch (Exception ex) { try { scope.Out.WriteLine("ERROR: " + ex.Message); } catch (Exception) { } return 2; }
            }
        }

        // True if there is something to print to (console or redirected stdout).
        public static bool UsageError(Args a)
        {
            using (var scope = new ConsoleScope())
            {
                // With nothing to write to, this returns false before the language is touched,
                // leaving the caller to report the error some other way.
                if (!scope.HasOutput) return false;
                UseChosenLanguage(a);                  // the help shows in the user's language
                // A failure while writing is ignored, and true still means an output target
                // existed.
                try { WriteUsageError(a, scope.Out); } catch (Exception) { }
                return true;
            }
        }

        // Parse errors can predate RunCommand, so install the user's saved/system language before
        // anything is printed. --lang (already validated by then) still wins.
        static void UseChosenLanguage(Args a)
        {
            // When --lang is present, the saved or system language is not applied here at all.
            if (a.Has("lang")) return;
            // Resolve returns null for a tag it does not recognise, and a null leaves L.Lang as it
            // was.
            string chosen = L.Resolve(UserPrefs.GetLang(null));
            if (chosen != null) L.Lang = chosen;
        }

        static void WriteUsageError(Args a, TextWriter o)
        {
            // All parse errors are joined with spaces into one localized line, followed by a blank
            // line and the full help text.
            o.WriteLine(L.F("cli.badArgs", string.Join(" ", a.Errors.ToArray())));
            o.WriteLine();
            o.WriteLine(Help());
        }

        static int RunCommand(Args a, TextWriter o)
        {
            // A --lang value that Resolve rejects is reported with the supported tags and exit
            // code 2, before help or anything else runs.
            if (a.Has("lang") && L.Resolve(a.Get("lang")) == null)
            {
                o.WriteLine(L.F("cli.unknownLang", a.Get("lang"), LanguageList()));
                return 2;
            }
            UseChosenLanguage(a);

            // Help takes precedence over argument errors: "help", "?" or the --help/--? flags
            // print help and return 0 even when Errors is non-empty.
            if (a.Command == "help" || a.Command == "?" || a.Has("help") || a.Has("?"))
            {
                o.WriteLine(Help());
                return 0;
            }
            if (a.Errors.Count > 0)
            {
                WriteUsageError(a, o);
                return 2;
            }

            // removeleftover needs only admin – dispatched before the catalog and system scans.
            if (a.Command == "removeleftover")
                return RemoveLeftover(a, o);

            // Loaded only after removeleftover has been excluded, since every later verb reads the
            // catalog.
            Catalog catalog = CatalogLoader.LoadEmbedded();

            if (a.Command == "about")
            {
                o.Write(AboutInfo.CliText(catalog.Version));
                return 0;
            }
            if (a.Command == "validate")
            {
                List<string> validateErrors = CatalogValidator.Validate(catalog);
                // Czech and English are excluded from the check. Every other language must have
                // its own non-blank text for each UI key and each catalog text key. If "de" lacked
                // 7 keys, one error reads "lang de: 7 missing (…)" and names only the first five.
                foreach (LangInfo li in L.Languages.Where(l => l.Tag != "cs" && l.Tag != "en"))
                {
                    List<string> missingText = L.Keys.Concat(CatalogLoader.Texts(catalog).Select(t => t.Key))
                        .Where(k => string.IsNullOrWhiteSpace(L.Own(li.Tag, k)))
                        .ToList();
                    if (missingText.Count > 0)
                        validateErrors.Add("lang " + li.Tag + ": " + missingText.Count + " missing (" + string.Join(", ", missingText.Take(5)) + ")");
                }
                foreach (string e in validateErrors) o.WriteLine(e);
                o.WriteLine(validateErrors.Count == 0
                    ? "Catalog " + catalog.Version + ": OK, " + catalog.Items.Count + " items"
                    : validateErrors.Count + " error(s)");
                // Any structural or translation error gives 2, the same code as a usage error.
                return validateErrors.Count == 0 ? 0 : 2;
            }
            if (a.Command == "list")
            {
                // One line per item: the id padded to 26 characters (longer ids are not cut, so
                // the columns shift), then B, R and M or "-" for membership in the three presets.
                // Then comes E or a space for Expert, the risk padded to 13, and the name in the
                // current language.
                foreach (CatalogItem it in catalog.Items)
                    o.WriteLine(it.Id.PadRight(26)
                        + (it.InPreset("basic") ? "B" : "-") + (it.InPreset("recommended") ? "R" : "-") + (it.InPreset("maximum") ? "M" : "-")
                        + (it.Expert ? "E" : " ") + "  " + it.Risk.PadRight(13) + it.Name.Get(L.Lang));
                return 0;
            }

            // Ordinary commands: check / apply / revert.
            SystemInfo sys = SystemInfo.Collect(a.Get("targetsid"));
            string dataDir = EngineContext.DefaultDataDir;                  // markers are user-agnostic – the engine/watch reads this exact folder
            Logger log = new Logger(DataFolder.LogDir(sys.IsAdmin));        // under admin: system-wide locations; non-admin: per-user ones
            bool verbose = a.Has("verbose");
            // Detail-level log lines reach the console only with --verbose; all other levels are
            // always echoed.
            log.Line += (lvl, t) => { if (verbose || lvl != LogLevel.Detail) o.WriteLine(t); };
            foreach (string note in DataFolder.StartupNotes) log.Warn(note);
            // Problems are reported through the out string rather than thrown, so the run
            // continues; apply and revert check backup.ReadOnly later.
            BackupStore backup = DataFolder.OpenBackup(dataDir, sys.IsAdmin, out string backupProblem);
            if (backupProblem != null) log.Error(backupProblem);
            EngineContext ctx = new EngineContext { Sys = sys, DataDir = dataDir, Log = log, Backup = backup };
            PrivacyEngine engine = new PrivacyEngine(catalog, ctx);
            string profilePath = Profile.DefaultPath(dataDir);              // watch_state.json lives in that folder too
            // A load failure leaves saved null, so check still runs on the fallback selection;
            // only apply and revert refuse when the file was unreadable.
            Profile saved = TryLoad(profilePath, log, sys.IsAdmin, out bool profileUnreadable);   // scan works read-only
            if (saved != null) engine.AppliedVersions = saved.AppliedVersions;   // `apply` then prunes hardened knobs (e.g. the firewall rules) it re-adds

            // May throw for a bad --profile or --preset; Run turns that into exit code 2.
            List<CatalogItem> sel = Select(a, catalog, saved, out string selLabel, out List<string> unknown);

            o.WriteLine("AlriNor Privacy Protector " + Report.Version + " – " + sys.OsSummary + (sys.IsAdmin ? "" : " – " + L.T("ui.noAdmin")));
            o.WriteLine(L.F("cli.selection", selLabel, sel.Count));
            if (unknown.Count > 0) o.WriteLine(L.F("ui.profileUnknown", string.Join(", ", unknown.ToArray())));
            // An empty selection stops here with 2, before any detection. This happens, for
            // example, when every id in a profile is unknown to the catalog.
            if (sel.Count == 0)
            {
                o.WriteLine(L.T("cli.emptySelection"));
                return 2;
            }

            switch (a.Command)
            {
                case "check":
                {
                    List<ItemState> states = engine.Detect(sel, saved?.Applied, progress: null);
                    string report = Report.Build(catalog, sys, states, selected: null, env: engine.Diag.Environment.Findings);
                    o.WriteLine(report);
                    string savePath = a.Get("report");
                    if (savePath != null && savePath.Length > 0) { Report.Save(savePath, report); o.WriteLine(L.F("ui.reportSaved", savePath)); }
                    // Exit 0 requires each state to be Applied, NotApplicable, or Unknown while
                    // listed in the saved profile's Applied ids (case-insensitive). Without a
                    // saved profile, any Unknown item makes the result 1.
                    return states.All(s => s.Status == ItemStatus.Applied || s.Status == ItemStatus.NotApplicable
                        || (s.Status == ItemStatus.Unknown && saved != null
                            && saved.Applied.Contains(s.Item.Id, StringComparer.OrdinalIgnoreCase))) ? 0 : 1;
                }
                case "apply":
                case "revert":
                {
                    // The refusals come in a fixed order before anything changes: not admin (3),
                    // read-only backup (1), unreadable profile (1). The last one keeps the save at
                    // the end from replacing a profile that could not be read with a fresh one.
                    if (!sys.IsAdmin) { o.WriteLine(L.T("cli.needAdmin")); return 3; }
                    if (backup.ReadOnly)
                    {
                        // Printed only when no backup problem was already logged, so the cause is
                        // not shown twice.
                        if (backupProblem == null) o.WriteLine(L.F("ui.backupUnavailable", backup.FilePath));
                        return 1;
                    }
                    if (profileUnreadable)
                    {
                        o.WriteLine(L.F("ui.profileSaveFailed", profilePath));
                        return 1;
                    }
                    // Returns null when nothing is pending, otherwise a message that is printed.
                    string pendingRecovery = RegistryAuditWatcher.RecoverPending(dataDir);
                    if (pendingRecovery != null) o.WriteLine(pendingRecovery);   // leftovers of an interrupted revert_once found on startup

                    // A non-null report is always printed, and it is also logged as a warning only
                    // when updateRunningOld is set.
                    string updateReport = WatchTask.UpdateInstalledCopy(RunningFile.StartPath, out bool updateRunningOld);
                    if (updateReport != null)
                    {
                        if (updateRunningOld) log.Warn(updateReport);   // surfaces in the GUI Log page too
                        o.WriteLine(updateReport);
                    }
                    bool apply = a.Command == "apply";

                    // Under `apply`, items already in effect or not applicable are skipped.
                    List<ItemState> pre = engine.Detect(sel, saved?.Applied);
                    // With 10 selected items, 6 Applied and 1 NotApplicable, apply works on 3;
                    // revert always works on the whole selection.
                    List<CatalogItem> work = apply
                        ? pre.Where(s => s.Status != ItemStatus.Applied && s.Status != ItemStatus.NotApplicable).Select(s => s.Item).ToList()
                        : sel;

                    // A restore point is made only when there is work and --norestorepoint is
                    // absent. Its name uses local time in invariant "yyyy-MM-dd HH:mm" form.
                    if (work.Count > 0 && !a.Has("norestorepoint"))
                    {
                        RestorePoint.Create("AlriNor Privacy Protector " + a.Command + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                            out string rpInfo);
                        o.WriteLine(rpInfo);
                    }

                    // Without a saved profile, a new one starts as "custom"; the preset is
                    // recomputed from Selected further down either way.
                    Profile rec = saved ?? new Profile { Preset = "custom" };
                    List<string> batchIds = sel.Select(i => i.Id).ToList();
                    List<ActionOutcome> outcome;
                    if (apply)
                    {
                        // Only the filtered work list is applied, while the profile below is
                        // updated with the whole batch.
                        outcome = engine.Apply(work, null);
                        rec.RecordApplied(outcome, catalog.Version, byUser: true);
                        // Items already in effect, except irreversible ones.
                        rec.RecordHolding(pre.Where(s => s.Status == ItemStatus.Applied && s.Item.Risk != "irreversible").Select(s => s.Item.Id), catalog.Version);
                        // Everything chosen in this batch, including items already in effect (so profile.json describes what the machine has).
                        rec.Selected = rec.Selected.Union(batchIds, StringComparer.OrdinalIgnoreCase).ToList();
                        // A knob the user switched on whose work succeeded (or which was already fine
                        // before) is no longer "off by choice" – so watch_state.json stops naming it once it
                        // is in effect. ACL-failed / errored knobs keep it (they were not completed).
                        var reapplied = outcome.Where(x => x.Item != null)
                            .GroupBy(x => x.Item.Id)
                            .Where(g => g.All(x => !x.IsProblem))
                            .Select(g => g.Key)
                            .ToList();
                        // Outcomes without an Item are ignored, and an item with several outcomes
                        // counts only when none of them is a problem.
                        WatchState.ReappliedInFile(dataDir, reapplied, log, DataFolder.WritersFor(sys.IsAdmin));
                    }
                    else
                    {
                        // Revert runs on the whole selection, not on a detected subset.
                        outcome = engine.Revert(sel, null);
                        rec.RecordReverted(outcome);
                        var failed = new HashSet<string>(outcome.Where(x => x.IsProblem && x.Item != null).Select(x => x.Item.Id), StringComparer.OrdinalIgnoreCase);
                        // Ids outside this batch stay, and batch ids stay only when their revert
                        // had a problem. Selected {a,b,c} with batch {a,b} and b failing becomes
                        // {b,c}.
                        rec.Selected = rec.Selected.Where(id => !batchIds.Contains(id, StringComparer.OrdinalIgnoreCase) || failed.Contains(id)).ToList();
                    }
                    // Becomes a built-in preset name only when the applicable part of Selected
                    // exactly matches that preset.
                    rec.Preset = PresetOf(catalog, sys, rec.Selected);
                    // A null StorableLang keeps the language already stored in the profile.
                    rec.LastLang = L.StorableLang ?? rec.LastLang;
                    bool recorded = true;
                    // A save failure does not stop the report, but recorded=false makes the exit
                    // code 1 even if every action succeeded.
                    try { rec.Save(profilePath, includeApplied: true); }
                    catch (Exception ex) { o.WriteLine(L.F("ui.profileSaveFailed", ex.Message)); recorded = false; }

                    string per = Report.BuildOutcomes(outcome);
                    if (per.Length > 0) { o.WriteLine(); o.WriteLine(per); }
                    // Outcomes that are neither Done nor a problem count in neither total.
                    int ok = outcome.Count(x => x.Kind == OutcomeKind.Done);
                    int bad = outcome.Count(x => x.IsProblem);
                    o.WriteLine(bad == 0 ? L.F(apply ? "ui.applyDone" : "ui.revertDone", ok) : L.F("ui.applyProblems", ok, bad));
                    return bad > 0 || !recorded ? 1 : 0;
                }
                default:
                    // Any verb not handled above prints help and returns 2, after the catalog and
                    // system have already been loaded.
                    o.WriteLine(Help());
                    return 2;
            }
        }

        static string Help()
        {
            // Line endings are first normalized to \n and then to the platform newline, so
            // translated text with mixed CRLF/LF comes out uniform.
            return (L.T("cli.help") + "\n" + L.F("cli.languages", LanguageList()) + "\n" + L.F("cli.newVersions", Brand.WebPage(L.Lang, Brand.ProductPath))).Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
        }

        // Supported interface language tags, e.g. "cs (Česky), de (Deutsch), …".
        public static string LanguageList()
        {
            return string.Join(", ", L.Languages.Select(l => l.Tag + " (" + l.Name + ")"));
        }

        static int RemoveLeftover(Args a, TextWriter o)
        {
            // The value is split on commas, trimmed, and empty entries are dropped, so "a, ,b"
            // gives ["a","b"]. A missing or blank value prints help and returns 2.
            List<string> targets = (a.Get("removeleftover") ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            if (targets.Count == 0)
            {
                o.WriteLine(Help());
                return 2;
            }
            // Collected without a target SID. Because admin is verified right after, the log
            // always goes to the admin location.
            SystemInfo sys = SystemInfo.Collect(null);
            if (!sys.IsAdmin)
            {
                o.WriteLine(L.T("cli.needAdmin"));
                return 3;
            }
            string dataDir = EngineContext.DefaultDataDir;
            Logger log = new Logger(DataFolder.LogDir(true));
            // Unlike check/apply/revert, every log level is echoed here, with no --verbose filter.
            log.Line += (lvl, t) => o.WriteLine(t);
            foreach (string note in DataFolder.StartupNotes) log.Warn(note);
            EnvironmentFindings findings = EnvironmentScan.Scan(sys);
            // The exit code comes straight from the leftover removal result.
            return Leftovers.Remove(findings, targets, dataDir, log).ExitCode;
        }

        // The base built-in preset (Basic/Recommended/Maximum) whose item set exactly matches the selection, else "custom".
        internal static string PresetOf(Catalog c, SystemInfo sys, IEnumerable<string> selected)
        {
            // Selected ids that do not apply to this system are ignored. Each preset's applicable
            // items are compared in Presets.All order, case-insensitively, and the first exact
            // match wins. A recommended set plus one id not applicable on this OS still yields
            // "recommended".
            List<CatalogItem> applicable = c.Items.Where(sys.Applies).ToList();
            HashSet<string> picked = new HashSet<string>(selected.Where(id => applicable.Any(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase))), StringComparer.OrdinalIgnoreCase);
            foreach (string preset in Presets.All)
                if (picked.SetEquals(applicable.Where(i => i.InPreset(preset)).Select(i => i.Id))) return preset;
            return "custom";
        }

        static Profile TryLoad(string path, Logger log, bool isAdmin, out bool unreadable)
        {
            unreadable = false;
            // Any exception is logged and gives null. Only IOException and
            // UnauthorizedAccessException mark the file unreadable, so other load errors behave
            // like having no profile.
            try { return DataFolder.LoadProfile(path, isAdmin); }
            catch (Exception ex) { log.Warn(L.F("diag.generic", ex is IOException ? ex.Message : path + ": " + ex.Message)); unreadable = ex is IOException || ex is UnauthorizedAccessException; return null; }
        }

        // Selection source in CLI order: --all, --profile, --preset, saved selection, fall back to Recommended.
        static List<CatalogItem> Select(Args a, Catalog c, Profile saved, out string label, out List<string> unknown)
        {
            // Only the FromIds paths add to unknown; --all and --preset leave it empty.
            unknown = new List<string>();
            if (a.Has("all"))
            {
                label = L.T("cli.all");
                return c.Items.ToList();
            }
            string profilePath = a.Get("profile");
            if (profilePath != null && profilePath.Length > 0)
            {
                Profile fromFile;
                // Any load error is rewrapped as a FormatException carrying the path. A null
                // result becomes a FileNotFoundException built from the framework's default
                // message plus the path.
                try { fromFile = Profile.Load(profilePath); }
                catch (Exception ex) { throw new FormatException(profilePath + ": " + ex.Message, ex); }
                if (fromFile == null) throw new FileNotFoundException(new FileNotFoundException().Message + " " + profilePath, profilePath);
                label = profilePath;
                return FromIds(c, fromFile.Selected, unknown);
            }
            string preset = a.Get("preset");
            if (preset != null && preset.Length > 0)
            {
                // The preset name is matched case-insensitively, and the label takes the spelling
                // from Presets.All.
                string found = Presets.All.FirstOrDefault(x => string.Equals(x, preset, StringComparison.OrdinalIgnoreCase));
                if (found == null) throw new ArgumentException("Unknown preset: " + preset + " (basic | recommended | maximum)");
                label = found;
                return c.Items.Where(i => i.InPreset(found)).ToList();
            }
            // A saved profile with an empty Selected falls through to the recommended preset.
            if (saved != null && saved.Selected.Count > 0)
            {
                label = L.T("cli.savedProfile");
                return FromIds(c, saved.Selected, unknown);
            }
            label = "recommended";
            return c.Items.Where(i => i.InPreset("recommended")).ToList();
        }

        // Hydrates ids against the catalog and collects unknown ones (in the given order) for the "Not in current catalog: …" line.
        static List<CatalogItem> FromIds(Catalog c, IEnumerable<string> ids, List<string> unknown)
        {
            List<CatalogItem> result = new List<CatalogItem>();
            // Duplicates are removed case-insensitively, keeping the first spelling and the input
            // order, for both results and unknown ids.
            foreach (string id in ids.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                CatalogItem it = c.Find(id);
                if (it == null) { unknown.Add(id); continue; }
                result.Add(it);
            }
            return result;
        }

        // Writes to redirected stdout if there is one, otherwise attaches to the parent console; without either, output is discarded.
        sealed class ConsoleScope : IDisposable
        {
            public TextWriter Out { get; }
            public bool HasOutput { get; }
            readonly Encoding _oldEncoding;

            public ConsoleScope()
            {
                // A zero stdout handle means no output was inherited or redirected. Only then is
                // attaching to the parent console tried; a non-zero handle short-circuits the
                // attach.
                bool hasOut = NativeMethods.GetStdHandle(NativeMethods.STD_OUTPUT_HANDLE) != IntPtr.Zero;
                bool attached = !hasOut && NativeMethods.AttachConsole(NativeMethods.ATTACH_PARENT_PROCESS);
                HasOutput = hasOut || attached;

                if (attached)
                {
                    // The console encoding is switched to UTF-8 only when attached. If reading or
                    // setting it fails, _oldEncoding stays null and Dispose restores nothing.
                    try { _oldEncoding = Console.OutputEncoding; Console.OutputEncoding = Encoding.UTF8; }
                    catch { _oldEncoding = null; }
                    StreamWriter sw = new StreamWriter(Console.OpenStandardOutput(),
                                                       new UTF8Encoding(false)) { AutoFlush = true };
                    Out = sw;
                    // When attached, an empty line is written first.
                    Out.WriteLine();
                }
                else if (hasOut)
                {
                    // UTF8Encoding(false) writes no byte-order mark, so redirected files begin
                    // with the text itself.
                    Out = new StreamWriter(Console.OpenStandardOutput(),
                                           new UTF8Encoding(false)) { AutoFlush = true };
                }
                else
                {
                    // Writes to TextWriter.Null are discarded, so callers can write
                    // unconditionally.
                    Out = TextWriter.Null;
                }
            }

            public void Dispose()
            {
                // Out is only flushed, not disposed, and flush errors are ignored.
                try { Out.Flush(); } catch { }
                if (_oldEncoding != null) { try { Console.OutputEncoding = _oldEncoding; } catch { } }
            }
        }
    }
}
