/*
 * Removes the services and drivers the caller names, but only those that the scan in
 * EnvironmentFindings reported as leftovers. For each accepted name, the whole service key is
 * first exported to a .reg file under the data folder, then the service is stopped if it runs,
 * then it is deleted through the Service Control Manager. A failed export throws before anything
 * is stopped or deleted. Each step is logged, and the results collapse into one exit code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;

namespace WindowsPrivacy.Core
{
    /// <summary>
    /// Exit code of a removal run; see Leftovers.Remove for how it is combined.
    /// </summary>
    public class LeftoverResult
    {
        /// <summary>0 = all removed or marked for removal at the next restart; 1 = one failed;
        /// 2 = a name is not a leftover the scan found.</summary>
        public int ExitCode { get; set; }
    }

    /// <summary>Removes services/drivers that uninstalled tuning tools left behind.</summary>
    public static class Leftovers
    {
        private const uint SC_MANAGER_CONNECT = 0x0001;
        private const uint DELETE = 0x00010000;
        private const int ERROR_SERVICE_MARKED_FOR_DELETE = 1072;

        /// <summary>
        /// names is checked against the scan result, so an unknown or running tool's name is
        /// rejected instead of removed.
        /// </summary>
        public static LeftoverResult Remove(EnvironmentFindings env, List<string> names, string dataDir, Logger log)
        {
            // Only what the scan itself reported as left behind may be touched.
            var listed = new HashSet<string>(env.Findings.Where(f => f.LeftoverNames != null)
                .SelectMany(f => f.LeftoverNames), StringComparer.OrdinalIgnoreCase);
            // Starts at 0. A rejected name sets 2, and a failure can only raise the code to 1. So
            // 2 wins whenever any name was rejected; for example, a rejected name followed by a
            // failure still gives 2.
            int code = 0;
            foreach (string name in names)
            {
                if (!listed.Contains(name))
                {
                    log?.Error(L.F("leftover.notListed", name));
                    code = 2;
                    continue;
                }
                try
                {
                    // The backup comes first on purpose: if SaveKey throws, the catch below skips
                    // Stop and Delete for this name.
                    log?.Info(L.F("leftover.saved", name, SaveKey(name, dataDir)));
                    Stop(name, log);
                    // Delete returns true when the key still exists afterwards, which selects the
                    // "pending" message.
                    log?.Ok(L.F(Delete(name) ? "leftover.deletePending" : "leftover.deleted", name));
                }
                catch (Exception e)
                {
                    log?.Error(L.F("leftover.removeFailed", name, e.Message));
                    code = Math.Max(code, 1);
                }
            }
            return new LeftoverResult { ExitCode = code };
        }

        // The service key (with its subkeys) as a .reg file that regedit can import again.
        private static string SaveKey(string name, string dataDir)
        {
            // Throws, so nothing is written or removed when the data folder is refused.
            if (DataFolder.Refuses(dataDir)) throw new IOException(DataFolder.UnsafeReason);
            var sb = new StringBuilder("Windows Registry Editor Version 5.00\r\n");
            using (var hklm = RegistryPath.OpenBase(RegistryHive.LocalMachine))
            using (var k = hklm.OpenSubKey(EnvironmentScan.ServicesKey + "\\" + name, false))
            {
                if (k == null) throw new IOException(L.F("leftover.keyMissing", name));
                Export(k, @"HKEY_LOCAL_MACHINE\" + EnvironmentScan.ServicesKey + "\\" + name, sb);
            }
            string dir = Path.Combine(dataDir, "leftovers");
            Directory.CreateDirectory(dir);
            // One file per name and second, as name_yyyyMMdd_HHmmss.reg. The same name saved twice
            // within one second overwrites the earlier file.
            string file = Path.Combine(dir, name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".reg");
            // UTF-16 with a byte order mark, matching the "Version 5.00" header that regedit
            // imports.
            File.WriteAllText(file, sb.ToString(), Encoding.Unicode);
            return file;
        }

        /// <summary>
        /// Writes one [path] section, then recurses depth-first into every subkey, appending to the
        /// same builder. Subkeys that cannot be opened are skipped.
        /// </summary>
        private static void Export(RegistryKey k, string path, StringBuilder sb)
        {
            sb.Append("\r\n[").Append(path).Append("]\r\n");
            foreach (string v in k.GetValueNames())
            {
                // Reads the raw text so %VAR% references are exported unexpanded, as they are
                // stored.
                object o = k.GetValue(v, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                sb.Append(v.Length == 0 ? "@" : Quote(v)).Append('=');
                switch (k.GetValueKind(v))
                {
                    case RegistryValueKind.String: sb.Append(Quote((string)o)); break;
                    // Formats the signed int as eight hex digits, so -1 becomes ffffffff.
                    case RegistryValueKind.DWord: sb.Append("dword:").Append(((int)o).ToString("x8")); break;
                    case RegistryValueKind.QWord: Hex(sb, "hex(b):", BitConverter.GetBytes((long)o)); break;
                    // The .reg hex(2) form is the UTF-16 bytes, including the terminating null.
                    case RegistryValueKind.ExpandString: Hex(sb, "hex(2):", Encoding.Unicode.GetBytes((string)o + "\0")); break;
                    case RegistryValueKind.MultiString:
                        // Each string is null-terminated and a final null ends the list; for
                        // example, {"a","b"} gives the bytes for a\0b\0\0.
                        Hex(sb, "hex(7):", Encoding.Unicode.GetBytes(string.Concat(((string[])o).Select(s => s + "\0")) + "\0")); break;
                    // Binary and any other kind are written as hex:. A value that is not a byte
                    // array is written as no bytes.
                    default: Hex(sb, "hex:", o as byte[] ?? new byte[0]); break;
                }
                sb.Append("\r\n");
            }
            foreach (string sub in k.GetSubKeyNames())
                using (var s = k.OpenSubKey(sub, false))
                    if (s != null) Export(s, path + "\\" + sub, sb);
        }

        private static string Quote(string s)
        {
            // Escapes backslashes before quotes, so C:\a"b becomes "C:\\a\"b".
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static void Hex(StringBuilder sb, string prefix, byte[] data)
        {
            // Turns BitConverter's "0A-FF" into "0a,ff".
            sb.Append(prefix).Append(BitConverter.ToString(data).Replace('-', ',').ToLowerInvariant());
        }

        // A leftover that still runs has to stop first, or the SCM only marks it for deletion.
        private static void Stop(string name, Logger log)
        {
            try
            {
                using (var sc = new ServiceController(name))
                {
                    // Returning early here also skips the "stopped" log line.
                    if (sc.Status == ServiceControllerStatus.Stopped) return;
                    sc.Stop();
                    // A service still running after 15 seconds throws, which lands in the warning
                    // below.
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
                    log?.Info(L.F("leftover.stopped", name));
                }
            }
            catch (Exception e)
            {
                // ServiceController wraps the Win32 error, so the inner message is the useful one.
                // A failed stop is only a warning, and deletion still goes ahead.
                log?.Warn(L.F("leftover.stopFailed", name, (e.InnerException ?? e).Message));
            }
        }

        /// <summary>Deletes the service through the SCM. True when it goes only at the next restart.</summary>
        private static bool Delete(string name)
        {
            IntPtr scm = NativeMethods.OpenSCManagerW(null, null, SC_MANAGER_CONNECT);
            if (scm == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                IntPtr svc = NativeMethods.OpenServiceW(scm, name, DELETE);
                if (svc == IntPtr.Zero)
                {
                    int err = Marshal.GetLastWin32Error();
                    // Another deletion already requested this, so it counts as pending rather than
                    // as a failure.
                    if (err == ERROR_SERVICE_MARKED_FOR_DELETE) return true;
                    throw new Win32Exception(err);
                }
                try
                {
                    if (!NativeMethods.DeleteService(svc))
                    {
                        int err = Marshal.GetLastWin32Error();
                        if (err == ERROR_SERVICE_MARKED_FOR_DELETE) return true;
                        throw new Win32Exception(err);
                    }
                }
                finally { NativeMethods.CloseServiceHandle(svc); }
            }
            finally { NativeMethods.CloseServiceHandle(scm); }
            // The SCM removes the key once the last handle is gone and the service has stopped.
            using (var hklm = RegistryPath.OpenBase(RegistryHive.LocalMachine))
            using (var k = hklm.OpenSubKey(EnvironmentScan.ServicesKey + "\\" + name, false))
                return k != null;
        }
    }
}
