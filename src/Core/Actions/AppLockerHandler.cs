/*
 * Manages one Appx block rule in the local AppLocker policy. Detect reads the rule and the
 * enforcement mode directly from the SrpV2\Appx registry area. Apply and Revert instead export the
 * local policy through PowerShell into temporary XML files, edit it with AppLockerPolicyXml and
 * write it back with Set-AppLockerPolicy. Before writing, both keep a timestamped copy of the
 * exported policy; after writing, they poll Detect for about ten seconds until the change shows in
 * the registry. A backup entry keyed by package carries the original enforcement mode from Apply
 * to Revert, and Revert drops it only once the block is confirmed gone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Xml;
using Microsoft.Win32;

namespace WindowsPrivacy.Core
{
    /// <summary>
    /// Lokální AppLocker politika — blokace Appx balíčků.
    ///
    /// Stav se čte z registru <c>HKLM\SOFTWARE\Policies\Microsoft\Windows\SrpV2\Appx</c>,
    /// zapisuje se přes PowerShell <c>Set-AppLockerPolicy</c> s XML z
    /// <c>Get-AppLockerPolicy -Local</c>. Pravidla prosazuje služba AppIDSvc.
    /// </summary>
    public class AppLockerHandler : ActionHandler
    {
        public override string Type { get { return "applocker"; } }

        /// <summary>Od tohoto buildu je politika podporovaná ve všech edicích.</summary>
        public const int MinBuildAllEditions = 19041;
        /// <summary>
        /// Relative to HKLM. ReadState opens it read-only and looks for one subkey per rule, named
        /// by the rule GUID taken from the action's Name.
        /// </summary>
        public const string SrpAppxKey =
            @"SOFTWARE\Policies\Microsoft\Windows\SrpV2\Appx";

        /// <summary>
        /// Rule IDs handed to AppLockerPolicyXml.RemoveBlock on revert; compared
        /// case-insensitively.
        /// </summary>
        private readonly HashSet<string> _ownRuleIds;

        public AppLockerHandler(IEnumerable<string> ownRuleIds = null)
        {
            // A null argument yields an empty set, so RemoveBlock always receives a non-null
            // collection.
            _ownRuleIds = new HashSet<string>(ownRuleIds ?? Enumerable.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The key uses the package, not the rule name, so action definitions naming the same
        /// package share one backup entry.
        /// </summary>
        private static string BackupKey(ActionDef a)
        {
            return "applocker:" + a.Package;
        }

        /// <summary>
        /// Example: build 18363, not Windows 11, with a Professional edition fails all four tests
        /// and is reported unsupported; the same build with an EditionId containing Enterprise
        /// passes. A null EditionId is treated as empty.
        /// </summary>
        private bool Supported(SystemInfo sys)
        {
            // Mimo Windows 11 a buildy od MinBuildAllEditions jen edice Enterprise/Education.
            return sys.IsWin11 || sys.Build >= MinBuildAllEditions
                || (sys.EditionId ?? "").IndexOf("Enterprise", StringComparison.OrdinalIgnoreCase) >= 0
                || (sys.EditionId ?? "").IndexOf("Education", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ------------------------------------------------------------------
        // Detekce — čte stav z registru (SrpV2\Appx).
        // ------------------------------------------------------------------
        public override ActionState Detect(ActionDef a, EngineContext ctx)
        {
            // OS applicability is checked before edition support, so an action outside its OS
            // range reports na.os rather than the unsupported note.
            if (!ctx.Sys.Applies(a))
                return State(a, ActionStatus.NotApplicable, null, L.T("applocker.blocked"),
                    L.T("na.os"));
            if (!Supported(ctx.Sys))
                return State(a, ActionStatus.NotApplicable, null, L.T("applocker.blocked"),
                    L.T("applocker.unsupported"));

            bool enforced, auditOnly, present;
            // Detect uses registry reads only, with no PowerShell, and this is what WaitFor polls
            // after each write.
            ReadState(a, out enforced, out auditOnly, out present);

            // Only an enforced mode together with the rule counts as blocked. A rule under
            // audit-only mode, or enforcement without the rule, is Different, and only the former
            // gets the audit-only label.
            if (enforced && present)
                return State(a, ActionStatus.Ok, L.T("applocker.blocked"), L.T("applocker.blocked"), null);

            return State(a, ActionStatus.Different,
                auditOnly && present ? L.T("applocker.auditOnly") : L.T("applocker.notBlocked"),
                L.T("applocker.blocked"), null);
        }

        private static void ReadState(ActionDef a, out bool enforced, out bool auditOnly, out bool hasRule)
        {
            using (var root = RegistryPath.OpenBase(RegistryHive.LocalMachine))
            using (var srp = root.OpenSubKey(SrpAppxKey, false))
            {
                // EnforcementMode is passed as the raw registry object, possibly null;
                // interpreting it is left to ReadRegistryState.
                object mode = (srp == null) ? null : srp.GetValue("EnforcementMode");
                // Podklíč pravidla může být se složenými závorkami i bez nich.
                string val = null;
                if (srp != null)
                {
                    // A Name of "{X}" or "X" both become "X". The bare subkey name is tried first,
                    // then the braced one.
                    string guid = a.Name.Trim('{', '}');
                    using (var ruleKey = srp.OpenSubKey(guid, false) ?? srp.OpenSubKey("{" + guid + "}", false))
                        val = (ruleKey == null) ? null : ruleKey.GetValue("Value") as string;
                }
                // The three flags come entirely from this call. When the Appx key or the rule
                // subkey is missing, mode or val is null.
                AppLockerPolicyXml.ReadRegistryState(mode, val, a.Package,
                    out enforced, out auditOnly, out hasRule);
            }
        }

        // ------------------------------------------------------------------
        // PowerShell přes dočasné soubory
        // ------------------------------------------------------------------

        /// <summary>Běží služba Application Identity (AppIDSvc), bez které AppLocker
        /// pravidla neprosazuje?</summary>
        private static bool ServiceRunning()
        {
            try
            {
                // Any failure, such as a service that does not exist or denied access, is reported
                // as not running.
                using (var svc = new ServiceController("AppIDSvc"))
                    return svc.Status == ServiceControllerStatus.Running;
            }
            catch { return false; }
        }

        /// <summary>Dočasný adresář; cesta s ne-ASCII znaky nebo apostrofem se odmítne.</summary>
        private static string TempDir(EngineContext ctx, out string error)
        {
            error = null;
            string dir = Path.Combine(ctx.DataDir ?? Brand.DataDir, "tmp");
            // The directory is embedded in PowerShell command text, so a folder name with accented
            // letters or an apostrophe is rejected before anything is created.
            if (dir.Any(ch => ch > 127 || ch == '\''))
            {
                error = L.F("applocker.badPath", dir);
                return null;
            }
            // CreateDirectory does nothing when the folder already exists, so repeated calls are
            // harmless.
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Export lokální politiky, volitelně i efektivní.</summary>
        private static bool Export(string dir, bool effective, out string localXml, out string effectiveXml, out string error)
        {
            localXml = effectiveXml = null;
            error = null;
            // A millisecond timestamp makes name clashes between consecutive exports in the same
            // folder unlikely.
            string stamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            string loc = Path.Combine(dir, "applocker_local_" + stamp + ".xml");
            string eff = Path.Combine(dir, "applocker_effective_" + stamp + ".xml");
            // The script prints DONE only after every requested export was written. Any exception
            // becomes an ERR: line, which Errors turns into the returned message.
            try
            {
                // UTF-8 bez BOM.
                string err = Errors(PowerShellRunner.Run(
                    "$ErrorActionPreference='Stop';try { $enc = New-Object System.Text.UTF8Encoding $false;" +
                    "[System.IO.File]::WriteAllText(" + PowerShellRunner.Q(loc) + ", (Get-AppLockerPolicy -Local -Xml), $enc);" +
                    (effective ? "[System.IO.File]::WriteAllText(" + PowerShellRunner.Q(eff) +
                          ", (Get-AppLockerPolicy -Effective -Xml), $enc);" : "") +
                    "'DONE' } catch { 'ERR:' + $_.Exception.Message }", 120000));
                if (err != null)
                {
                    error = err;
                    return false;
                }
                // The files are read back only after Errors reports success; the effective file is
                // read only when it was requested.
                localXml = File.ReadAllText(loc, Encoding.UTF8);
                if (effective) effectiveXml = File.ReadAllText(eff, Encoding.UTF8);
                return true;
            }
            finally
            {
                // Both files are deleted whether the export succeeded, failed or threw. TryDelete
                // skips the effective file when it was never written.
                TryDelete(loc);
                TryDelete(eff);
            }
        }

        /// <summary>Chyba, nebo <c>null</c> při úspěchu. Chyby PowerShell vypisuje na
        /// stdout jako <c>ERR:zpráva</c>.</summary>
        private static string Errors(PsResult r)
        {
            // ERR: lines win: each non-empty one loses its prefix and they are joined with spaces,
            // so output "ERR:a\r\nERR:b" returns "a b" even if DONE also appears.
            var lines = r.Out.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0);
            var err = lines.Where(l => l.StartsWith("ERR:")).Select(l => l.Substring(4)).ToList();
            if (err.Count > 0) return string.Join(" ", err);
            // With no ERR: line, a missing DONE line means the script did not finish. A timeout is
            // reported first, then non-empty stderr, then the exit code.
            if (!Array.Exists(r.Out.Split('\n'), l => l.Trim('\r', '\n') == "DONE"))
                return r.TimedOut ? "PowerShell timeout"
                    : (r.Err.Trim().Length > 0 ? r.Err.Trim() : "PowerShell exit " + r.ExitCode);
            return null;
        }

        /// <summary>Zapíše politiku přes <c>Set-AppLockerPolicy</c>, volitelně spustí AppIDSvc.</summary>
        private static string Write(string dir, string xml, bool startService)
        {
            string f = Path.Combine(dir, "applocker_new_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".xml");
            try
            {
                File.WriteAllText(f, xml, Encoding.ASCII);
                // Only ERR: lines and a missing DONE count as failure. A failed Start-Service
                // prints an SVC: line that Errors ignores, so callers check the service
                // themselves, as Apply does with ServiceRunning.
                return Errors(PowerShellRunner.Run("$ErrorActionPreference='Stop';try { " +
                    "Set-AppLockerPolicy -XmlPolicy " + PowerShellRunner.Q(f) + ";" +
                    (startService ? "try { Start-Service -Name AppIDSvc } catch { 'SVC:' + $_.Exception.Message };" : "") +
                    "'DONE' } catch { 'ERR:' + $_.Exception.Message }", 120000));
            }
            finally { TryDelete(f); }
        }

        private static void TryDelete(string f)
        {
            // Cleanup errors are swallowed so they never replace the result of the export or
            // write.
            try { if (File.Exists(f)) File.Delete(f); } catch { /* nevadí */ }
        }

        /// <summary>
        /// Failures are only logged, so a missing copy never stops Apply or Revert.
        /// </summary>
        private static void KeepCopy(EngineContext ctx, string xml)
        {
            // Kopie původní politiky vedle záloh pro ruční návrat.
            try
            {
                string dir = Path.Combine(ctx.DataDir ?? Brand.DataDir, "backup");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir,
                        "applocker_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xml"),
                    xml, new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                if (ctx.Log != null) ctx.Log.Warn("AppLocker: " + e.Message);
            }
        }

        // ---- Aplikace -------------------------------------------------

        /// <summary>Počká až 10 s, než se změna projeví ve stavu.</summary>
        private ActionState WaitFor(ActionDef a, EngineContext ctx, bool wantBlocked)
        {
            // Reads once, then up to ten more times one second apart: at most eleven reads and
            // about ten seconds of waiting. Cancellation stops early and returns the latest state.
            ActionState last = Detect(a, ctx);
            for (int i = 0; i < 10 && last.IsOk != wantBlocked; i++)
            {
                if (ctx.Cancel.WaitHandle.WaitOne(1000)) break;
                last = Detect(a, ctx);
            }
            return last;
        }

        public override ActionOutcome Apply(ActionDef a, EngineContext ctx)
        {
            if (!ctx.Sys.Applies(a))
                return Outcome(a, OutcomeKind.Skipped, L.T("na.os"));
            if (!Supported(ctx.Sys))
                return Outcome(a, OutcomeKind.Skipped, L.T("applocker.unsupported"));
            // Already blocked, so nothing is written. Without a running AppIDSvc the rule is not
            // enforced, so that case is reported as NotPersisted instead of AlreadyOk.
            if (Detect(a, ctx).IsOk)
                return ServiceRunning()
                    ? Outcome(a, OutcomeKind.AlreadyOk, null)
                    : Outcome(a, OutcomeKind.NotPersisted, L.T("applocker.serviceNotStarted"));

            string dir, error;
            if ((dir = TempDir(ctx, out error)) == null)
                return Outcome(a, OutcomeKind.Failed, error);

            string local, effective;
            // The effective policy is exported too, so IsManagedElsewhere sees both before
            // anything changes; when it reports true, the action is skipped without writing.
            if (!Export(dir, true, out local, out effective, out error))
                return Outcome(a, OutcomeKind.Failed, error);
            if (AppLockerPolicyXml.IsManagedElsewhere(local, effective))
                return Outcome(a, OutcomeKind.Skipped, L.T("applocker.managed"));

            string xml;
            AppLockerBlockInfo info;
            // A FormatException from the exported XML ends the apply as Failed before any backup
            // or copy is made.
            try { xml = AppLockerPolicyXml.AddBlock(local, a.Name, a.Package, a.Publisher,
                out info); }
            catch (FormatException fx) { return Outcome(a, OutcomeKind.Failed, fx.Message); }

            // Zálohu jen když jsme něco opravdu změnili.
            if (!info.AlreadyPresent || info.OriginalMode != AppLockerPolicyXml.Enabled)
                ctx.Backup.RecordIfAbsent(BackupKey(a), new BackupEntry
                {
                    Existed = info.HadRules, Kind = "AppLocker", Value = info.OriginalMode,
                });

            // The copy is taken from the exported policy before the write, so it holds the state
            // prior to this change.
            KeepCopy(ctx, local);
            // startService true makes the script also try to start AppIDSvc after setting the
            // policy.
            if ((error = Write(dir, xml, true)) != null)
                return Outcome(a, OutcomeKind.Failed, error);

            // Polls until the registry shows the block. If it never does, the outcome is
            // NotPersisted with the last observed state, and the backup recorded above stays.
            var after = WaitFor(a, ctx, true);
            if (!after.IsOk) { var o = Outcome(a, OutcomeKind.NotPersisted, null); o.ValueAfter = after.Current; return o; }
            if (!ServiceRunning())
            {
                // Pravidlo je zapsané, ale bez služby AppIDSvc se neprosazuje.
                var o = Outcome(a, OutcomeKind.NotPersisted, L.T("applocker.serviceNotStarted"));
                o.ValueAfter = after.Current;
                return o;
            }
            return Outcome(a, OutcomeKind.Done, null);
        }

        // ---- Vrácení --------------------------------------------------

        public override bool HasOriginal(ActionDef a, EngineContext ctx)
        {
            return ctx.Backup.Get(BackupKey(a)) != null;
        }

        public override ActionOutcome Revert(ActionDef a, EngineContext ctx)
        {
            if (!ctx.Sys.Applies(a))
                return Outcome(a, OutcomeKind.Skipped, L.T("na.os"));

            // With no backup, the registry decides: if the rule is absent, there is nothing to
            // undo and no export happens.
            var backup = ctx.Backup.Get(BackupKey(a));
            // Bez zálohy pokračujeme jen tehdy, když pravidlo v registru existuje.
            if (backup == null)
            {
                bool enforced, auditOnly, present;
                ReadState(a, out enforced, out auditOnly, out present);
                if (!present)
                    return Outcome(a, OutcomeKind.AlreadyOk, L.T("revert.default"));
            }

            string dir, error;
            if ((dir = TempDir(ctx, out error)) == null)
                return Outcome(a, OutcomeKind.Failed, error);

            string local, unused;
            // Removal needs only the local policy, so the effective export is skipped.
            if (!Export(dir, false, out local, out unused, out error))
                return Outcome(a, OutcomeKind.Failed, error);

            string xml;
            // backup?.Value passes the recorded original enforcement mode, or null without a
            // backup, together with the own rule IDs.
            try { xml = AppLockerPolicyXml.RemoveBlock(local, a.Name, _ownRuleIds,
                backup?.Value); }
            catch (FormatException fx) { return Outcome(a, OutcomeKind.Failed, fx.Message); }

            string what = (backup != null) ? L.T("revert.fromBackup") : L.T("revert.default");
            // RemoveBlock runs before this check, so malformed XML fails even here. If the
            // exported policy already lacks the block, the backup is dropped and nothing is
            // written.
            if (!AppLockerPolicyXml.HasBlock(local, a.Name, a.Package, out unused))
            {
                ctx.Backup.Remove(BackupKey(a));
                return Outcome(a, OutcomeKind.AlreadyOk, what);
            }

            // As in Apply, a copy of the pre-change policy is kept; AppIDSvc is not started on
            // revert.
            KeepCopy(ctx, local);
            if ((error = Write(dir, xml, false)) != null)
                return Outcome(a, OutcomeKind.Failed, error);

            // Záloha se odstraní, až když blokace opravdu zmizí.
            var after = WaitFor(a, ctx, false);
            // Still detected as blocked after the wait: report NotPersisted and keep the backup so
            // a later revert can retry.
            if (after.IsOk)
            {
                var o = Outcome(a, OutcomeKind.NotPersisted, what);
                o.ValueAfter = after.Current;
                return o;
            }
            ctx.Backup.Remove(BackupKey(a));
            {
                var o = Outcome(a, OutcomeKind.Done, what);
                o.ValueAfter = after.Current;
                return o;
            }
        }
    }
}
