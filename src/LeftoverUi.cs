/*
 * Removes the leftover items named by a finding after the user confirms. An administrator session
 * removes them in-process; otherwise the running executable is relaunched elevated with a
 * /removeleftover argument, and its exit code is awaited. Either way the diagnoser environment is
 * then rebuilt and checked for named services or drivers still present, which selects a removed,
 * pending or failed message. Returns null when there is nothing to do or the user declined or
 * cancelled; otherwise it returns the shown message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using WindowsPrivacy.Core;

namespace WindowsPrivacy
{
    internal static class LeftoverUi
    {
        public static async Task<string> RunAsync(Window owner, AppSession s, Finding f, Action<bool> busy)
        {
            // A null finding and an empty list both end here, before any dialog.
            List<string> names = f?.LeftoverNames;
            if (names == null || names.Count == 0)
                return null;

            bool isAdmin = s.Sys.IsAdmin;
            // Only an exact "yes" answer proceeds.
            string ok = SimpleDialogs.BuildLeftover(owner, names, needsUac: !isAdmin).Ask();
            if (ok != "yes")
                return null;

            Diagnoser diag = s.Engine.Diag;
            busy(true);
            int code;
            try
            {
                if (isAdmin)
                {
                    // Resetting first makes the removal work against a freshly built environment.
                    code = await Task.Run(() =>
                    {
                        diag.ResetEnvironment();
                        return Leftovers.Remove(diag.Environment, names, s.Ctx.DataDir, s.Log).ExitCode;
                    });
                }
                else
                {
                    System.Diagnostics.Process p;
                    try
                    {
                        // All names go in one quoted, comma-joined argument, together with the
                        // current language.
                        string arg = "/removeleftover \"" + String.Join(",", names) + "\" /lang " + L.Lang;
                        p = RunningFile.StartAgain(arg, "runas");
                    }
                    catch (Win32Exception e) when (e.NativeErrorCode == 1223)
                    {
                        busy(false);
                        s.Log.Warn(L.T("ui.elevationCancelled"));
                        SimpleDialogs.Info(owner, L.T("simple.uacCancelled"), null);
                        return null;
                    }
                    catch (RunningFile.NotRunningFileException e)
                    {
                        busy(false);
                        s.Log.Warn(e.Message);
                        SimpleDialogs.Info(owner, e.Message, null);
                        return null;
                    }
                    code = await Task.Run(() =>
                    {
                        // No process, or no exit within 120000 ms, yields -1.
                        if (p == null) return -1;
                        using (p) { return p.WaitForExit(120000) ? p.ExitCode : -1; }
                    });
                }

                // Reading Environment right after the reset keeps the rebuild on the worker
                // thread, not the UI thread.
                await Task.Run(() =>
                {
                    diag.ResetEnvironment();
                    var _ = diag.Environment;
                });
            }
            catch (Exception ex)
            {
                busy(false);
                s.Log.Error(ex.Message);
                string msg = L.F("leftover.error", ex.Message);
                SimpleDialogs.Info(owner, msg, null);
                return msg;
            }
            busy(false);

            // Names match case-insensitively, and only service or driver kinds count.
            bool stuck = diag.Environment.Interference.Any(i =>
                names.Contains(i.Name, StringComparer.OrdinalIgnoreCase) &&
                (i.Kind == "service" || i.Kind == "driver"));

            // Not stuck gives removed whatever the code is; stuck with code 0 gives pending; stuck
            // with -1 gives failed plus the logs path.
            string outcome = !stuck ? L.T("leftover.removed")
                : code == 0 ? L.T("leftover.pending")
                : L.F("leftover.failed", System.IO.Path.Combine(s.Ctx.DataDir, "logs"));

            s.Log.Write(stuck && code != 0 ? LogLevel.Warn : LogLevel.Info,
                        outcome + " (exit " + code + ")");
            SimpleDialogs.Info(owner, outcome, null);
            return outcome;
        }
    }
}
