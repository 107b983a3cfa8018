using System;
using System.Globalization;
using Microsoft.Win32;

namespace WindowsPrivacy.Core
{
    public static class RegistryPath
    {
        /// <summary>
        /// The hive prefix is case-insensitive. On failure hive is left as LocalMachine, so callers
        /// must check the result.
        /// </summary>
        public static bool TryParse(string path, out RegistryHive hive, out string subKey) {
            hive = RegistryHive.LocalMachine; subKey = null;
            if (string.IsNullOrEmpty(path)) return false;
            var sep = path.IndexOf('\\');
            var h = sep < 0 ? path : path.Substring(0, sep);
            subKey = sep < 0 ? "" : path.Substring(sep + 1);
            switch (h.ToUpperInvariant()) {
                // A hive with no subkey, such as "HKLM" or "HKLM\", is refused.
                case "HKLM": case "HKEY_LOCAL_MACHINE": hive = RegistryHive.LocalMachine; return subKey.Length > 0;
                case "HKCU": case "HKEY_CURRENT_USER":  hive = RegistryHive.CurrentUser;  return subKey.Length > 0;
                case "HKU":  case "HKEY_USERS":         hive = RegistryHive.Users;        return subKey.Length > 0;
                default: return false;
            }
        }

        public static RegistryKey OpenBase(RegistryHive hive) {
            // The 64-bit view keeps a 32-bit process on a 64-bit OS from being redirected to
            // WOW6432Node.
            var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default;
            return RegistryKey.OpenBaseKey(hive, view);
        }
    }

    /// <summary>
    /// The one place that decides how a catalog path is resolved for a given target user.
    /// </summary>
    public class ResolvedRegPath
    {
        public RegistryHive Hive { get; private set; }
        public string SubKey { get; private set; }
        public bool IsUserHive { get; private set; }
        /// <summary>
        /// Any hive other than LocalMachine and Users is printed as HKCU.
        /// </summary>
        public string Full { get { return (Hive == RegistryHive.LocalMachine ? "HKLM" : Hive == RegistryHive.Users ? "HKU" : "HKCU") + "\\" + SubKey; } }

        /// <summary>Stored under the REAL user's SID when that SID is known (HKCU and literal HKU alike),
        /// so backups from different users cannot collide in state.json.</summary>
        public string BackupPath { get; private set; }
        /// <summary>The pre-SID key for a CurrentUser catalogue target: only this user's own backup was ever
        /// written under the bare name, and only this user's own snapshot may be read as it.</summary>
        public string LegacyBackupPath { get; private set; }
        public string UserSid { get; private set; }

        /// <summary>The subkey as \Registry\ names it - what the Windows NT native API speaks. Always the
        /// REAL loaded hive: HKLM exposes CurrentControlSet only as a symbolic link.</summary>
        public string KernelName(string currentUserSid) {
            if (Hive == RegistryHive.LocalMachine) return "\\REGISTRY\\MACHINE\\" + RealControlSet(SubKey);
            if (Hive == RegistryHive.Users)        return "\\REGISTRY\\USER\\" + SubKey;
            // The caller must supply the SID, because HKCU has no \REGISTRY name of its own.
            return "\\REGISTRY\\USER\\" + currentUserSid + "\\" + SubKey;
        }

        /// <summary>Kernel object paths cannot resolve a symlink that only the registry API knows about:
        /// name the real ControlSet. Keyed on Select\Current - the boot-time choice, which only a
        /// reboot changes.</summary>
        public static string RealControlSet(string subKey) {
            if (subKey == null || !subKey.StartsWith("SYSTEM\\CurrentControlSet", StringComparison.OrdinalIgnoreCase)) return subKey;
            // a whole path component and nothing else: "SYSTEM\CurrentControlSetter" is left as it is
            if (subKey.Length > "SYSTEM\\CurrentControlSet".Length && subKey["SYSTEM\\CurrentControlSet".Length] != '\\') return subKey;
            // For example, Current = 1 turns "SYSTEM\CurrentControlSet\Services\X" into
            // "SYSTEM\ControlSet001\Services\X".
            try {
                using (var hklm = RegistryPath.OpenBase(RegistryHive.LocalMachine))
                using (var select = hklm.OpenSubKey("SYSTEM\\Select", false))
                    if (select?.GetValue("Current") is int cur && cur > 0)
                        return "SYSTEM\\ControlSet" + cur.ToString("000", CultureInfo.InvariantCulture) + subKey.Substring("SYSTEM\\CurrentControlSet".Length);
            } catch (Exception) { }
            // A missing or non-positive Current value, or any registry error, leaves the
            // symbolic-link name unchanged.
            return subKey;
        }

        /// <summary>The name of this target as a registry security object (MACHINE\, USERS\ or CURRENT_USER\).</summary>
        public string SecurityObjectName {
            get {
                if (Hive == RegistryHive.LocalMachine) return "MACHINE\\" + SubKey;
                if (Hive == RegistryHive.Users) return "USERS\\" + SubKey; // already carries SID\path (see Resolve)
                return "CURRENT_USER\\" + SubKey;
            }
        }

        /// <summary>Root base key for this target (HKLM / HKU / HKCU or the redirected Users\SID).</summary>
        public RegistryKey OpenBase() {
            return RegistryPath.OpenBase(Hive);
        }

        public static ResolvedRegPath Resolve(string catalogPath, SystemInfo sys) {
            RegistryHive hive; string sub;
            if (!RegistryPath.TryParse(catalogPath, out hive, out sub))
                throw new ArgumentException("Bad registry path: " + catalogPath);

            // IsUserHive reflects the parsed hive. It stays true after the CurrentUser-to-Users
            // redirect below.
            var r = new ResolvedRegPath { Hive = hive, SubKey = sub, IsUserHive = hive != RegistryHive.LocalMachine };

            // Another user's HKCU is not the process's HKCU, so it is reached as HKU\<sid>\<sub>.
            if (hive == RegistryHive.CurrentUser && sys != null && !sys.TargetIsCurrentUser && !string.IsNullOrEmpty(sys.TargetUserSid)) {
                r.Hive = RegistryHive.Users;
                r.SubKey = sys.TargetUserSid + "\\" + sub;
            }

            r.BackupPath = r.Full;
            // A CurrentUser target is backed up under the current user's SID when it is known
            if (r.Hive == RegistryHive.CurrentUser && !string.IsNullOrEmpty(sys == null ? null : sys.CurrentUserSid)) {
                // For example, HKCU\Software\X becomes "HKU\<sid>\Software\X", while
                // "HKCU\Software\X" remains readable as the legacy key.
                r.UserSid = sys.CurrentUserSid;
                r.LegacyBackupPath = r.Full;
                r.BackupPath = "HKU\\" + sys.CurrentUserSid + "\\" + sub;
            } else if (r.Hive == RegistryHive.Users) {
                var cut = r.SubKey.IndexOf('\\');
                // UserSid is the first component of the subkey, so a literal "HKU\.DEFAULT\..."
                // yields ".DEFAULT".
                r.UserSid = cut < 0 ? r.SubKey : r.SubKey.Substring(0, cut);
            }
            return r;
        }
    }
}
