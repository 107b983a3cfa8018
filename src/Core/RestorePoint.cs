using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading;
using Microsoft.Win32;

namespace WindowsPrivacy.Core
{
    // System restore point via WMI SystemRestore.
    // CreateRestorePoint returns success while the shadow copy can still fail, so the result is confirmed afterwards.
    public static class RestorePoint
    {
        /// <summary>
        /// The confirm loop polls about every 2 seconds, so 120 allows roughly 60 checks.
        /// </summary>
        public static int ConfirmTimeoutSeconds = 120;

        private class Point { public uint Sequence; public string Description; public DateTime Created; }

        private static List<Point> Points(ManagementScope scope) {
            try {
                var result = new List<Point>();
                var opts = new EnumerationOptions { Timeout = TimeSpan.FromSeconds(15), ReturnImmediately = false };
                using (var s = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT SequenceNumber, Description, CreationTime FROM SystemRestore"), opts))
                using (var col = s.Get())
                    foreach (ManagementObject o in col)
                        using (o) {
                            // A missing SequenceNumber counts as 0.
                            var p = new Point { Sequence = Convert.ToUInt32(o["SequenceNumber"] ?? 0u), Description = o["Description"] as string };
                            var c = o["CreationTime"] as string;
                            // A point without CreationTime keeps DateTime.MinValue, so it never
                            // counts as recent.
                            if (!string.IsNullOrEmpty(c)) p.Created = ManagementDateTimeConverter.ToDateTime(c);
                            result.Add(p);
                        }
                return result;
            } catch (Exception) { return null; }
        }

        private static double CreationFrequencyMinutes() {
            // "SystemRestorePointCreationFrequency" is read from the 64-bit view
            try {
                using (var view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = view.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore"))
                    if (key?.GetValue("SystemRestorePointCreationFrequency") is int v && v >= 0) return v;
            } catch { }
            // Negative or non-integer values also fall back to 1440.
            return 1440; // the default is 1440 minutes
        }

        /// <summary>Creates a restore point and confirms it by its effect. Returns false if Windows refused it.</summary>
        public static bool Create(string description, out string message, CancellationToken ct = default(CancellationToken)) {
            try {
                var scope = new ManagementScope(@"\\.\root\default");
                // An unreachable WMI namespace throws here and is reported as "rp.failed".
                scope.Connect();

                var before = Points(scope);
                // An empty list is a legitimate state (first run, fresh system) and also what every failed read looks like
                DateTime newest;
                // CreationTime converts to local time, matching DateTime.Now. A point inside the
                // frequency window is kept instead of requesting another one.
                if (before != null && before.Count > 0 && (newest = before.Max(p => p.Created)) > DateTime.Now - TimeSpan.FromMinutes(CreationFrequencyMinutes())) {
                    // Fresh enough, but report when, so the user can tell "created" from "kept"
                    message = L.F("rp.recent", L.FormatDateTime(newest));
                    return true;
                }

                // With an empty or unreadable list the floor is 0, so any point with the same
                // description confirms.
                var lastSeq = (before == null || before.Count == 0) ? 0u : before.Max(p => p.Sequence);

                using (var cls  = new ManagementClass(scope, new ManagementPath("SystemRestore"), null))
                using (var prms = cls.GetMethodParameters("CreateRestorePoint")) {
                    prms["Description"] = description;
                    prms["RestorePointType"] = 12;     // MODIFY_SETTINGS
                    prms["EventType"] = 100;           // BEGIN_SYSTEM_CHANGE
                    using (var ret = cls.InvokeMethod("CreateRestorePoint", prms, null)) {
                        var rv = Convert.ToUInt32(ret["ReturnValue"]);
                        if (rv != 0) {
                            // 1058 = ERROR_SERVICE_DISABLED: protection off on this volume
                            message = rv == 1058 ? L.T("rp.disabled") : L.F("rp.failed", rv);
                            return false;
                        }
                    }
                }

                // Confirm: a new point with a higher sequence number must actually exist
                var deadline = DateTime.UtcNow.AddSeconds(ConfirmTimeoutSeconds);
                // Matching both a higher sequence and the exact description keeps an unrelated new
                // point from confirming. A default token is never signalled, so its wait is a
                // plain 2-second pause.
                while (DateTime.UtcNow < deadline) {
                    var now = Points(scope);
                    if (now != null && now.Any(p => p.Sequence > lastSeq && string.Equals(p.Description, description, StringComparison.Ordinal))) {
                        message = L.T("rp.created");
                        return true;
                    }
                    // A cancel must never pose as "the point does not exist yet"
                    if (ct.WaitHandle.WaitOne(2000)) { message = L.T("ui.cancelled"); return false; }
                }
                // Never report success without proof
                message = L.F("rp.notConfirmed", ConfirmTimeoutSeconds);
                // A request the WMI call accepted but that produced no visible point ends here,
                // reported as unconfirmed.
                return false;
            } catch (Exception e) {
                message = L.F("rp.failed", e.Message);
                return false;
            }
        }
    }
}
