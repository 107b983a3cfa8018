/*
 * Detects, applies and reverts privacy settings on Windows services and scheduled tasks. Each
 * handler first checks ctx.Sys.Applies and then reads the current state. Before changing anything
 * it records the original value in ctx.Backup under a "svc:" or "task:" key. That record is
 * forgotten when the change fails and removed once a revert succeeds. ServiceHandler reads start
 * types from the Services registry key, writes them through NativeMethods.SetServiceStart with a
 * registry fallback, and can stop the service with its per-user instances. TaskHandler toggles
 * Enabled through late-bound Task Scheduler COM and confirms the result with a fresh read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Win32;

namespace WindowsPrivacy.Core
{
    public class ServiceHandler : ActionHandler
    {
        /// <summary>
        /// SetStart takes the registry path only on ERROR_ACCESS_DENIED, and returns
        /// ERROR_SERVICE_DOES_NOT_EXIST when the fallback finds no Services key.
        /// </summary>
        const int ERROR_ACCESS_DENIED = 5;
        const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;

        public override string Type { get { return "service"; } }

        /// <summary>
        /// The service start type as an engine string, read from the Services registry key.
        /// </summary>
        public static string ReadStartType(string name)
        {
            using (var hklm = RegistryPath.OpenBase(RegistryHive.LocalMachine))
            using (var key = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name, false))
            {
                // A missing key yields null, which callers treat as "not installed" (NotApplicable
                // or Skipped); "Unknown" means the key exists but Start is not a DWORD.
                if (key == null) return null;
                object o = key.GetValue("Start");
                int start;
                if (o is int) start = (int)o;
                else return "Unknown";
                object d = key.GetValue("DelayedAutostart");
                // DelayedAutostart only changes the result for Start 2; Start=2 with
                // DelayedAutostart=1 gives "AutomaticDelayed", and with the value absent or 0
                // gives "Automatic".
                bool delayed = d is int && (int)d == 1;
                switch (start)
                {
                    case 0: return "Boot";
                    case 1: return "System";
                    case 2: return delayed ? "AutomaticDelayed" : "Automatic";
                    case 3: return "Manual";
                    case 4: return "Disabled";
                    // A value outside 0–4, e.g. Start=7, gives "Unknown(7)"; Revert refuses any
                    // target beginning with "Unknown".
                    default: return "Unknown(" + start + ")";
                }
            }
        }

        /// <summary>
        /// Inverse of ReadStartType's mapping, where both Automatic variants share code 2 and the
        /// delayed flag travels separately; any unlisted string, including null, maps to 4.
        /// </summary>
        static uint StartCode(string startType)
        {
            switch (startType)
            {
                case "Boot": return 0u;
                case "System": return 1u;
                case "Automatic":
                case "AutomaticDelayed": return 2u;
                case "Manual": return 3u;
                default: return 4u;
            }
        }

        /// <summary>
        /// Returns the ServiceControllerStatus name, such as "Running"; any exception yields null,
        /// so Detect then shows the start type alone.
        /// </summary>
        static string RunState(string name)
        {
            try
            {
                using (var sc = new ServiceController(name))
                {
                    return sc.Status.ToString();
                }
            }
            catch { return null; }
        }

        public override ActionState Detect(ActionDef a, EngineContext ctx)
        {
            if (!ctx.Sys.Applies(a)) return State(a, ActionStatus.NotApplicable, null, a.Start, L.T("na.os"));
            try
            {
                string current = ReadStartType(a.Name);
                if (current == null) return State(a, ActionStatus.NotApplicable, null, a.Start, L.T("na.service"));
                string run = RunState(a.Name);
                // Plain string equality, so with expected "Disabled" and current "Manual" the
                // state is Unsafe, shown as "Manual / Running"; "Automatic" and "AutomaticDelayed"
                // count as different.
                return State(a, current == a.Start ? ActionStatus.Ok : ActionStatus.Unsafe,
                    current + (run != null ? " / " + run : ""), a.Start, null);
            }
            catch (Exception ex) { return State(a, ActionStatus.Error, null, a.Start, ex.Message); }
        }

        public override ActionOutcome Apply(ActionDef a, EngineContext ctx)
        {
            if (!ctx.Sys.Applies(a)) return Outcome(a, OutcomeKind.Skipped, L.T("na.os"));
            string current = ReadStartType(a.Name);
            if (current == null) return Outcome(a, OutcomeKind.Skipped, L.T("na.service"));

            // When the start type already matches, nothing is recorded or written, but the stop
            // step and the re-detect below still run.
            bool already = current == a.Start;
            // Record the original start type before changing anything.
            bool recorded = !already && ctx.Backup.RecordIfAbsent("svc:" + a.Name, new BackupEntry
            {
                Existed = true, Kind = "StartType", Value = current
            });

            string note = null;
            if (!already)
            {
                int err = SetStart(a.Name, a.Start, out note);
                if (err != 0)
                {
                    // Only an entry this call recorded is forgotten, so a failed write leaves the
                    // backup as it was before Apply.
                    if (recorded) ctx.Backup.Forget("svc:" + a.Name);
                    var fail = Failure(a, new Win32Exception(err), err);
                    fail.Message = new Win32Exception(err).Message + (note != null ? " " + note : "");
                    return fail;
                }
            }

            // Runs even when the service was already Disabled, so a disabled but still running
            // service gets stopped on a repeat Apply.
            if (a.Stop && a.Start == "Disabled") StopServiceAndInstances(a.Name, ctx);

            // Detect re-reads the registry, so the outcome reflects what was actually stored,
            // including a registry-fallback write.
            ActionState after = Detect(a, ctx);
            // AlreadyOk needs both a match before and after; otherwise Changed or Failed is
            // reported with ValueAfter set to what Detect read.
            if (already && after.IsOk) return Outcome(a, OutcomeKind.AlreadyOk, null);
            var o = Outcome(a, after.IsOk ? OutcomeKind.Changed : OutcomeKind.Failed, note);
            o.ValueAfter = after.Current;
            return o;
        }

        /// <summary>
        /// Writes the start type through the SCM and falls back to the Services registry key
        /// when access is denied. Returns a Win32 error code.
        /// </summary>
        static int SetStart(string name, string startType, out string note)
        {
            note = null;
            // True for AutomaticDelayed, false for Automatic, and null for every other type, which
            // leaves DelayedAutostart untouched.
            bool? delayed = startType == "AutomaticDelayed" ? true : startType == "Automatic" ? false : (bool?)null;

            int err = NativeMethods.SetServiceStart(name, StartCode(startType), delayed);
            // Success (0) and every error other than access denied return as they are; only a
            // denial tries the registry.
            if (err != ERROR_ACCESS_DENIED) return err;

            // Registry fallback for when the SCM refuses access.
            try
            {
                // Any exception while opening or writing the key is reported as
                // ERROR_ACCESS_DENIED, the code the SCM gave.
                using (var hklm = RegistryPath.OpenBase(RegistryHive.LocalMachine))
                using (var key = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name, true))
                {
                    if (key == null) return ERROR_SERVICE_DOES_NOT_EXIST;

                    key.SetValue("Start", (int)StartCode(startType), RegistryValueKind.DWord);
                    if (delayed.HasValue)
                        key.SetValue("DelayedAutostart", delayed.Value ? 1 : 0, RegistryValueKind.DWord);
                }
                // The note tells Apply and Revert that the registry path was used, and they append
                // it to their messages.
                note = L.T("svc.viaRegistry");
                return 0;
            }
            catch (Exception) { return ERROR_ACCESS_DENIED; }
        }

        static void StopServiceAndInstances(string name, EngineContext ctx)
        {
            var all = ServiceController.GetServices();
            // Per-user service instances are named like name_suffix
            var related = all.Where(s => s.ServiceName.Equals(name, StringComparison.OrdinalIgnoreCase)
                                      || s.ServiceName.StartsWith(name + "_", StringComparison.OrdinalIgnoreCase)).ToList();
            // For name "Foo" this matches "Foo" and "Foo_1a2b" case-insensitively, but not
            // "FooBar".
            foreach (var sc in related)
            {
                try
                {
                    // Refresh fetches the live status, because the snapshot from GetServices may
                    // be stale by the time this instance is reached.
                    sc.Refresh();
                    if (sc.Status != ServiceControllerStatus.Stopped && sc.Status != ServiceControllerStatus.StopPending)
                    {
                        sc.Stop();
                        // On timeout WaitForStatus throws; the catch logs it and the loop
                        // continues with the next instance.
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
                    }
                }
                catch (Exception ex)
                {
                    // ServiceController.Stop wraps the Win32 error in an
                    // InvalidOperationException, so the inner message is logged when there is one.
                    ctx.Log?.Detail(L.F("svc.stopFailed", sc.ServiceName, (ex.InnerException ?? ex).Message));
                }
                finally { sc.Dispose(); }
            }
        }

        public override bool HasOriginal(ActionDef a, EngineContext ctx)
        {
            return ctx.Backup.Get("svc:" + a.Name) != null;
        }

        public override ActionOutcome Revert(ActionDef a, EngineContext ctx)
        {
            if (!ctx.Sys.Applies(a)) return Outcome(a, OutcomeKind.Skipped, L.T("na.os"));
            string current = ReadStartType(a.Name);
            if (current == null)
            {
                // With the service gone, its backup entry can never be applied, so it is dropped.
                ctx.Backup.Remove("svc:" + a.Name);
                return Outcome(a, OutcomeKind.Skipped, L.T("na.service"));
            }
            var entry = ctx.Backup.Get("svc:" + a.Name);
            // A backup value wins; otherwise a.Default is used only when it is a string, because
            // the as cast yields null for other types.
            string target = entry?.Value ?? (a.Default as string);
            // An "Unknown…" value would pass through StartCode as 4 (Disabled), so it is skipped
            // rather than written.
            if (string.IsNullOrEmpty(target) || target.StartsWith("Unknown"))
                return Outcome(a, OutcomeKind.Skipped, L.T("revert.unknownOriginal"));

            string note;
            int err = SetStart(a.Name, target, out note);
            // On failure the backup entry stays in place, so the original is kept for a later
            // revert.
            if (err != 0) return Failure(a, new Win32Exception(err), err);

            string after = ReadStartType(a.Name);
            bool ok = after == target;
            // The backup entry is removed only after the re-read matches the target.
            if (ok) ctx.Backup.Remove("svc:" + a.Name);
            var outc = Outcome(a, ok ? OutcomeKind.Changed : OutcomeKind.Failed,
                (entry != null ? L.T("revert.fromBackup") : L.T("revert.default")) + (note != null ? " " + note : ""));
            outc.ValueAfter = after;
            return outc;
        }
    }

    public class TaskHandler : ActionHandler
    {
        /// <summary>
        /// HRESULT forms of ERROR_FILE_NOT_FOUND and ERROR_PATH_NOT_FOUND, which the COM interop
        /// can raise for a missing task or folder.
        /// </summary>
        const int HR_FILE_NOT_FOUND = -2147024894; // 0x80070002
        const int HR_PATH_NOT_FOUND = -2147024893; // 0x80070003

        public override string Type { get { return "task"; } }

        // Uses the Task Scheduler 2.0 object model (Schedule.Service) via late binding.
        static void Split(string path, out string folder, out string name)
        {
            // "\A\B\Task" gives folder "\A\B" and name "Task"; "\Task" (i=0) and "Task" (i=-1)
            // both give folder "\" and name "Task".
            int i = path.LastIndexOf('\\');
            folder = i <= 0 ? "\\" : path.Substring(0, i);
            name = path.Substring(i + 1);
        }

        static dynamic GetTask(string path)
        {
            string folder, name;
            Split(path, out folder, out name);
            // A fresh scheduler connection on every call, where Connect() with no arguments binds
            // to the local machine as the current user.
            dynamic svc = Activator.CreateInstance(System.Type.GetTypeFromProgID("Schedule.Service"));
            svc.Connect();
            dynamic fld = svc.GetFolder(folder);
            return fld.GetTask(name);
        }

        static bool IsNotFound(Exception ex)
        {
            return ex is System.IO.FileNotFoundException
                || ex is System.IO.DirectoryNotFoundException
                || ex.HResult == HR_FILE_NOT_FOUND
                || ex.HResult == HR_PATH_NOT_FOUND;
        }

        static bool IsDenied(Exception ex)
        {
            // 0x80070005 is the HRESULT for E_ACCESSDENIED.
            return ex is UnauthorizedAccessException || ex.HResult == unchecked((int)0x80070005);
        }

        public override ActionState Detect(ActionDef a, EngineContext ctx)
        {
            // The expected value for tasks is "Disabled"; an enabled task is Unsafe.
            if (!ctx.Sys.Applies(a)) return State(a, ActionStatus.NotApplicable, null, "Disabled", L.T("na.os"));
            try
            {
                dynamic task = GetTask(a.Path);
                bool enabled = task.Enabled;
                return State(a, enabled ? ActionStatus.Unsafe : ActionStatus.Ok,
                    enabled ? "Enabled" : "Disabled", "Disabled", null);
            }
            catch (Exception ex) when (IsNotFound(ex))
            {
                return State(a, ActionStatus.NotApplicable, null, "Disabled", L.T("na.task"));
            }
            catch (Exception ex) when (IsDenied(ex))
            {
                // Access denied gives Unknown rather than Error, because the task may exist but
                // cannot be read.
                return State(a, ActionStatus.Unknown, null, "Disabled", L.T("detect.noAccess"));
            }
            catch (Exception ex) { return State(a, ActionStatus.Error, null, "Disabled", ex.Message); }
        }

        public override ActionOutcome Apply(ActionDef a, EngineContext ctx)
        {
            return SetEnabled(a, ctx, false);
        }

        public override bool HasOriginal(ActionDef a, EngineContext ctx)
        {
            return ctx.Backup.Get("task:" + a.Path) != null;
        }

        public override ActionOutcome Revert(ActionDef a, EngineContext ctx)
        {
            var entry = ctx.Backup.Get("task:" + a.Path);
            // Enables the task unless the backup shows it was originally disabled; with no entry,
            // the task is enabled.
            bool enable = entry == null || entry.Value != "Disabled";
            var outc = SetEnabled(a, ctx, enable);
            // Changed or AlreadyOk both mean the task now holds the target state, so the entry has
            // served its purpose.
            if (outc.Kind == OutcomeKind.Changed || outc.Kind == OutcomeKind.AlreadyOk) ctx.Backup.Remove("task:" + a.Path);
            return outc;
        }

        ActionOutcome SetEnabled(ActionDef a, EngineContext ctx, bool enabled)
        {
            if (!ctx.Sys.Applies(a)) return Outcome(a, OutcomeKind.Skipped, L.T("na.os"));
            bool recordedBefore = false;
            try
            {
                dynamic task = GetTask(a.Path);
                bool current = task.Enabled;
                // AlreadyOk returns before any backup is recorded.
                if (current == enabled) return Outcome(a, OutcomeKind.AlreadyOk, null);
                if (!enabled)
                {
                    // Only the disable direction records the original state.
                    recordedBefore = ctx.Backup.RecordIfAbsent("task:" + a.Path, new BackupEntry
                    {
                        Existed = true, Kind = "Task", Value = current ? "Enabled" : "Disabled"
                    });
                }
                task.Enabled = enabled;

                // Verify through a fresh read.
                dynamic verify = GetTask(a.Path);
                // Reads back through a new connection rather than the object just written.
                bool after = verify.Enabled;
                // On a mismatch, the original is forgotten only if this call created it.
                if (after != enabled && recordedBefore) ctx.Backup.Forget("task:" + a.Path);

                var o = Outcome(a, after == enabled ? OutcomeKind.Changed : OutcomeKind.Failed, null);
                o.ValueAfter = after ? "Enabled" : "Disabled";
                return o;
            }
            catch (Exception ex) when (IsNotFound(ex))
            {
                return Outcome(a, OutcomeKind.Skipped, L.T("na.task"));
            }
            catch (Exception ex)
            {
                // The exception may have come after the write took effect, so ForgetIfUnchanged
                // checks before dropping the entry.
                if (recordedBefore) ForgetIfUnchanged(a, ctx);
                var c = ex as System.Runtime.InteropServices.COMException;
                // A COMException's ErrorCode becomes the failure code; other exceptions report 0.
                return c != null ? Failure(a, ex, c.ErrorCode) : Failure(a, ex, 0);
            }
        }

        // A disable reported as failed may still have applied; drop the recorded original
        // only if the task is still enabled.
        static void ForgetIfUnchanged(ActionDef a, EngineContext ctx)
        {
            try
            {
                dynamic task = GetTask(a.Path);
                // Still enabled means the disable never took effect; any error here is swallowed,
                // and the recorded original stays.
                if ((bool)task.Enabled) ctx.Backup.Forget("task:" + a.Path);
            }
            catch { }
        }
    }
}
