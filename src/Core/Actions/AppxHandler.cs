/*
 * Removes Appx packages and toggles Windows optional features, reporting detected state and apply
 * or revert outcomes. AppxHandler reads installed packages from the target user's registry
 * repository and, for administrators, the machine-wide provisioned list. BeginSession caches both
 * for the session; single entries are refreshed on cache misses and after each removal. A removal
 * runs one PowerShell script and is confirmed by re-reading the registry. FeatureHandler reads
 * feature state through DismApi, falling back to PowerShell only in apply or revert. It records a
 * backup when disabling an enabled feature and removes it once the feature is enabled again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Security;

using Microsoft.Win32;

namespace WindowsPrivacy.Core
{
    /// <summary>
    /// Uninstalls an Appx package for all users, including its provisioned copy.
    /// An ambiguous state is reported as <see cref="ActionStatus.Unknown"/>.
    /// Revert is not possible; it is <see cref="OutcomeKind.Skipped"/>.
    /// </summary>
    public class AppxHandler : ActionHandler
    {
        public override string Type { get { return "appx"; } }

        private class PkgState
        {
            public bool Installed;
            public bool Provisioned;
        }

        /// <summary>
        /// Per-session state by package name, case-insensitive. It is null before BeginSession or
        /// after a failed session query, and Detect then queries per package.
        /// </summary>
        private Dictionary<string, PkgState> _cache;

        /// <summary>
        /// Error from the last session-wide query. Detect shows it when the per-package query
        /// returns no error of its own.
        /// </summary>
        private string _cacheError;

        /// <summary>
        /// Opened below the user's Classes hive by UserRepository; each subkey is a package full
        /// name.
        /// </summary>
        private const string RepositoryKey =
            @"Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";
        /// <summary>
        /// Under HKLM. Its subkeys are read the same way as the user repository to get provisioned
        /// package names.
        /// </summary>
        private const string ProvisionedKey =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Appx\AppxAllUserStore\Applications";

        /// <summary>Detection is done once per session for all Appx actions.</summary>
        public override void BeginSession(EngineContext ctx, IList<ActionDef> actions)
        {
            // Only appx actions count, and duplicate package names are dropped so one registry
            // pass covers them all.
            var names = actions.Where(a => a.Type == "appx").Select(a => a.Package).Distinct().ToList();
            // Reset first, so a session with no appx actions does not reuse the previous session's
            // cache or error.
            _cache = null; _cacheError = null;
            if (names.Count == 0) return;
            _cache = Query(names, ctx.Sys, out _cacheError);
        }

        /// <summary>Installed and provisioned state, read from the registry only.</summary>
        private static Dictionary<string, PkgState> Query(List<string> names, SystemInfo sys, out string error)
        {
            error = null;
            try
            {
                // A missing user repository fails the whole query with appx.noRepository, so no
                // package is reported as not installed on missing data.
                var installed = PackageNames(UserRepository(sys), out error);
                if (installed == null) return null;

                // The Provisioned key is visible only to the administrator.
                var provisioned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // For non-administrators, and for an administrator whose key is missing, the
                // provisioned set stays empty, so only the installed flag can mark a package
                // present.
                if (sys.IsAdmin)
                {
                    using (var root = RegistryPath.OpenBase(RegistryHive.LocalMachine))
                    {
                        provisioned = PackageNames(root.OpenSubKey(ProvisionedKey, false), out _)
                                      ?? provisioned;
                    }
                }

                // Duplicates are removed case-insensitively because ToDictionary with this
                // comparer would throw on "Foo" and "foo"; callers' Distinct is case-sensitive.
                return names.Distinct(StringComparer.OrdinalIgnoreCase).ToDictionary(
                    n => n, n => new PkgState
                    {
                        Installed = installed.Contains(n),
                        Provisioned = provisioned.Contains(n),
                    },
                    StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception e) when (e is SecurityException || e is UnauthorizedAccessException
                                      || e is IOException)
            {
                // Only security, access and I/O errors become an error message; any other
                // exception propagates to the caller.
                error = e.Message;
                return null;
            }
        }

        /// <summary>The target user's package repository: under HKCU for the current user,
        /// otherwise under <c>HKU\&lt;SID&gt;_Classes</c>.</summary>
        private static RegistryKey UserRepository(SystemInfo sys)
        {
            // A missing target SID is treated like the current user, and the same test picks the
            // subkey path below.
            using (var root = sys.TargetIsCurrentUser || string.IsNullOrEmpty(sys.TargetUserSid)
                ? RegistryPath.OpenBase(RegistryHive.CurrentUser)
                : RegistryPath.OpenBase(RegistryHive.Users))
            {
                if (sys.TargetIsCurrentUser || string.IsNullOrEmpty(sys.TargetUserSid))
                    return root.OpenSubKey(@"Software\Classes\" + RepositoryKey, false);
                return root.OpenSubKey(sys.TargetUserSid + @"_Classes\" + RepositoryKey, false);
            }
        }

        /// <summary>Package names from the subkeys: the full name up to the first underscore.</summary>
        private static HashSet<string> PackageNames(RegistryKey key, out string error)
        {
            error = null;
            // A null key means the repository could not be opened. Query treats that as fatal for
            // installed packages but not for provisioned ones.
            if (key == null) { error = L.T("appx.noRepository"); return null; }
            using (key)
            {
                var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string full in key.GetSubKeyNames())
                {
                    // Example: "Microsoft.BingNews_4.2.27001.0_x64__8wekyb3d8bbwe" yields
                    // "Microsoft.BingNews"; a name with no underscore, or starting with one, is
                    // kept whole.
                    int cut = full.IndexOf('_');
                    result.Add(cut > 0 ? full.Substring(0, cut) : full);
                }
                return result;
            }
        }

        public override ActionState Detect(ActionDef a, EngineContext ctx)
        {
            if (!ctx.Sys.Applies(a)) return State(a, ActionStatus.NotApplicable, null, L.T("appx.notInstalled"),
                L.T("na.os"));

            // Detect() from UI can come before BeginSession
            PkgState pkg;
            // On a cache miss the package is queried alone and added, creating the cache if
            // needed. A failed query yields Unknown rather than a guess.
            if (_cache == null || !_cache.TryGetValue(a.Package, out pkg))
            {
                string err;
                var single = Query(new List<string> { a.Package }, ctx.Sys, out err);
                if (single == null || !single.TryGetValue(a.Package, out pkg))
                    return State(a, ActionStatus.Unknown, null, L.T("appx.notInstalled"),
                        err ?? _cacheError);
                if (_cache == null) _cache = new Dictionary<string, PkgState>(StringComparer.OrdinalIgnoreCase);
                _cache[a.Package] = pkg;
            }

            // Without admin rights provisioned copies are never read, so the result covers only
            // the target user.
            var note = ctx.Sys.IsAdmin ? null : L.T("appx.currentUserOnly");

            // An installed or only provisioned package both count as present.
            if (pkg.Installed)
                return State(a, ActionStatus.Different, L.T("appx.installed"), L.T("appx.notInstalled"), note);
            if (pkg.Provisioned)
                return State(a, ActionStatus.Different, L.T("appx.provisioned"), L.T("appx.notInstalled"), note);
            return State(a, ActionStatus.Ok, L.T("appx.notInstalled"), L.T("appx.notInstalled"), note);
        }

        /// <summary>Removes the package for all users and its provisioned copy.</summary>
        public override ActionOutcome Apply(ActionDef a, EngineContext ctx)
        {
            if (!ctx.Sys.Applies(a)) return Outcome(a, OutcomeKind.Skipped, L.T("na.os"));

            string q = PowerShellRunner.Q(a.Package);
            // Each package found for all users is removed with -AllUsers, retrying without it when
            // that parameter cannot be bound; every failure prints ERR: and the loop continues.
            // Provisioned copies are matched by DisplayName and removed in their own try. Timeout
            // is 300 s.
            var r = PowerShellRunner.Run(
                "$ErrorActionPreference='Stop';" +
                "$p = @(Get-AppxPackage -AllUsers -Name " + q + ");" +
                "foreach ($x in $p) { try { Remove-AppxPackage -Package $x.PackageFullName -AllUsers } " +
                "catch [System.Management.Automation.ParameterBindingException] " +
                "{ try { Remove-AppxPackage -Package $x.PackageFullName } catch { 'ERR:' + $_.Exception.Message } } " +
                "catch { 'ERR:' + $_.Exception.Message } };" +
                "try { Get-AppxProvisionedPackage -Online | Where-Object { $_.DisplayName -eq " + q +
                " } | ForEach-Object { Remove-AppxProvisionedPackage -Online -PackageName $_.PackageName | Out-Null } } " +
                "catch { 'ERR:' + $_.Exception.Message };" +
                "'DONE'", 300000);

            // The DONE marker is not checked here; only ERR: lines count as script errors.
            var errors = r.Out.Split('\n')
                .Select(l => l.TrimEnd('\r'))
                .Where(l => l.StartsWith("ERR:"))
                .Select(l => l.Substring(4)).ToList();

            // Detect again after removal.
            string afterErr;
            // The registry, not the script output, decides success: a successful query must report
            // the package neither installed nor provisioned.
            var after = Query(new List<string> { a.Package }, ctx.Sys, out afterErr);
            PkgState st;
            bool gone = after != null && after.TryGetValue(a.Package, out st)
                        && !st.Installed && !st.Provisioned;
            PkgState refreshed;
            // The session cache is updated only when it exists, so a later Detect sees the
            // post-removal state.
            if (_cache != null && after != null && after.TryGetValue(a.Package, out refreshed))
                _cache[a.Package] = refreshed;

            // Removed despite errors: Done, with the errors attached as a note.
            if (gone)
                return Outcome(a, OutcomeKind.Done, errors.Count > 0
                    ? L.F("appx.removedWithNote", string.Join(" ", errors)) : null);

            // Still present: Failed when the script reported errors or r.Ok is false, otherwise
            // NotPersisted. The message prefers ERR: text, then stderr, then the follow-up query's
            // error.
            var failed = Outcome(a, errors.Count > 0 || !r.Ok
                ? OutcomeKind.Failed : OutcomeKind.NotPersisted,
                errors.Count > 0 ? string.Join(" ", errors)
                : r.Err.Trim().Length > 0 ? r.Err.Trim()
                : afterErr);
            PkgState now;   // unknown when the query after removal failed
            // Installed wins over provisioned. Both cannot be false here, since that case already
            // returned Done.
            failed.ValueAfter = after == null || !after.TryGetValue(a.Package, out now) ? null
                : now.Installed ? L.T("appx.installed") : L.T("appx.provisioned");
            return failed;
        }

        /// <summary>
        /// No backup is kept for removed packages, so there is never an original to restore.
        /// </summary>
        public override bool HasOriginal(ActionDef a, EngineContext ctx) { return false; }

        public override ActionOutcome Revert(ActionDef a, EngineContext ctx)
        {
            return Outcome(a, OutcomeKind.Skipped, L.T("appx.revertStore"));
        }
    }

    /// <summary>Windows optional feature: disabled on apply, enabled again on revert.
    /// The state is read through <see cref="DismApi"/>, with PowerShell as a fallback.</summary>
    public class FeatureHandler : ActionHandler
    {
        public override string Type { get { return "feature"; } }

        private static string QueryStatePs(string name, out string error)
        {
            error = null;
            // Prints one STATE: or ERR: line. A lookup failing with the given HResult or a
            // not-found style message is reported as NotPresent rather than as an error.
            var r = PowerShellRunner.Run(
                "$ErrorActionPreference='Stop';" +
                "try { $f = Get-WindowsOptionalFeature -Online -FeatureName " + PowerShellRunner.Q(name) +
                "; if ($f) { 'STATE:' + $f.State } else { 'STATE:NotPresent' } } " +
                "catch { if ($_.Exception.HResult -eq -2146498548 -or $_.Exception.Message -match " +
                "'not found|unknown|nebyl') { 'STATE:NotPresent' } else { 'ERR:' + $_.Exception.Message } }", 180000);
            // Only the first marker line counts, so "STATE:Enabled" returns "Enabled". With no
            // marker, stderr and stdout together become the error.
            var marker = r.Out.Split('\n').Select(l => l.TrimEnd('\r')).FirstOrDefault(
                l => l.StartsWith("STATE:") || l.StartsWith("ERR:"));
            if (marker == null) { error = (r.Err + " " + r.Out).Trim(); return null; }
            if (marker.StartsWith("ERR:")) { error = marker.Substring(4); return null; }
            return marker.Substring(6);
        }

        /// <summary>Feature state, <c>NotPresent</c> when the feature does not exist,
        /// or <c>null</c> on error.</summary>
        private static string QueryState(string name, bool allowPowerShell, out string error)
        {
            // DismApi is always tried first. PowerShell runs only when allowed and DISM returned
            // null, and its error then replaces DISM's.
            string state = DismApi.FeatureState(name, out error);
            if (state != null || !allowPowerShell) return state;
            return QueryStatePs(name, out error);
        }

        public override ActionState Detect(ActionDef a, EngineContext ctx)
        {
            if (!ctx.Sys.Applies(a)) return State(a, ActionStatus.NotApplicable, null, "Disabled",
                L.T("na.os"));
            // Detection requires administrator rights and never falls back to PowerShell, so a
            // DISM failure shows as Unknown.
            if (!ctx.Sys.IsAdmin)
                return State(a, ActionStatus.Unknown, null, "Disabled", L.T("detect.needsAdmin"));

            string err;
            var state = QueryState(a.Name, false, out err);
            if (state == null) return State(a, ActionStatus.Unknown, null, "Disabled", err);
            if (state == "NotPresent")
                return State(a, ActionStatus.NotApplicable, null, "Disabled", L.T("na.feature"));
            // Off includes a pending disable, so Ok with the restart note is possible; an
            // enable-pending state is Different with the note.
            return State(a, IsOff(state) ? ActionStatus.Ok : ActionStatus.Different, state, "Disabled",
                IsPending(state) ? L.T("msg.restartNeeded") : null);
        }

        internal static bool IsOff(string state)
        {
            // Matches "Disabled", "DisablePending" and "DisabledWithPayloadRemoved"; any other
            // state counts as on.
            return state.StartsWith("Disable", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsPending(string state)
        {
            return state.IndexOf("Pending", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Keyed by feature name and shared by Set and HasOriginal.
        /// </summary>
        public static string BackupKey(ActionDef a) { return "feature:" + a.Name; }

        public override bool HasOriginal(ActionDef a, EngineContext ctx)
        {
            return ctx.Backup.Get(BackupKey(a)) != null;
        }

        public override ActionOutcome Apply(ActionDef a, EngineContext ctx)
        {
            return Set(a, ctx, false);
        }

        public override ActionOutcome Revert(ActionDef a, EngineContext ctx)
        {
            return Set(a, ctx, true);
        }

        /// <summary>Enables or disables the feature. The state is read before and after;
        /// a pending state counts by its direction and reports that a restart is needed.</summary>
        private ActionOutcome Set(ActionDef a, EngineContext ctx, bool enable)
        {
            if (!ctx.Sys.Applies(a)) return Outcome(a, OutcomeKind.Skipped, L.T("na.os"));

            string err;
            // Unlike Detect, the PowerShell fallback is allowed here.
            var state = QueryState(a.Name, true, out err);
            if (state == null) return Outcome(a, OutcomeKind.Failed, err);
            if (state == "NotPresent") return Outcome(a, OutcomeKind.Skipped, L.T("na.feature"));

            // Already in the requested direction: disabling a "Disabled" feature or enabling an
            // "Enabled" one returns AlreadyOk. On enable this also drops a leftover backup.
            if (IsOff(state) == !enable)
            {
                if (enable) ctx.Backup.Remove(BackupKey(a));
                return Outcome(a, OutcomeKind.AlreadyOk, IsPending(state) ? L.T("msg.restartNeeded") : null);
            }

            // A backup is written only when disabling a feature found on, always recording Enabled
            // as the original.
            if (!enable)
                ctx.Backup.RecordIfAbsent(BackupKey(a), new BackupEntry
                {
                    Existed = true, Kind = "Feature", Value = "Enabled",
                });

            // -NoRestart: the need for a restart is reported in RestartNeeded.
            string cmd = (enable ? "Enable" : "Disable") + "-WindowsOptionalFeature -Online -FeatureName " + PowerShellRunner.Q(a.Name) +
                " -NoRestart";
            // RestartNeeded is printed as RESTART:True or RESTART:False. Any exception becomes
            // ERR: and ends as Failed without re-reading state. Timeout is 600 s.
            var r = PowerShellRunner.Run(
                "$ErrorActionPreference='Stop'; try { $x = " + cmd + "; 'RESTART:' + $x.RestartNeeded }" +
                " catch { 'ERR:' + $_.Exception.Message }", 600000);
            var fail = r.Out.Split('\n').Select(l => l.TrimEnd('\r')).FirstOrDefault(l => l.StartsWith("ERR:"));
            if (fail != null)
                return Outcome(a, OutcomeKind.Failed, fail.Substring(4));
            // A plain substring test, so the marker may appear anywhere in stdout.
            bool restart = r.Out.Contains("RESTART:True");
            string after = QueryState(a.Name, true, out err);
            // Success is judged from a fresh state read; a failed read counts as not done and
            // gives NotPersisted.
            bool done = after != null && IsOff(after) == !enable;
            // The backup is dropped only once the feature is enabled again.
            if (done && enable) ctx.Backup.Remove(BackupKey(a));
            // && binds tighter than ||, so the note appears when PowerShell asked for a restart or
            // the new state is pending.
            var o = Outcome(a, done ? OutcomeKind.Done : OutcomeKind.NotPersisted,
                restart || after != null && IsPending(after) ? L.T("msg.restartNeeded") : null);
            o.ValueAfter = after;
            return o;
        }
    }
}
