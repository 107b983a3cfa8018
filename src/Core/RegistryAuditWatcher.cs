/*
 * Runs a timed watch on one registry value and reports which processes wrote it. It also reads and
 * writes Group Policy Registry.pol files. Watch turns on success auditing for the registry
 * subcategory if it is off, adds a SetValue/Delete audit rule for Everyone to the key's SACL and
 * polls the value every two seconds. It then undoes both changes and reads matching 4657 events
 * from the Security log into a text report. Before either change it writes a state file to the
 * data folder, which RecoverPending uses to undo leftovers after an interrupted run. RegistryPol
 * parses and builds the bracketed UTF-16 entry format and finds the last entry for a value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Xml.Linq;

using Microsoft.Win32;

namespace WindowsPrivacy.Core
{
    // ---------------------------------------------------------------
    // Watch a registry value and report which process wrote to it
    //   • enables "Audit Registry" (4656/4657) for the duration
    //   • puts a SACL on the exact key so logging is limited to this value
    //   • reads Security 4657 events for that object between the start
    //     time and now
    // ---------------------------------------------------------------
    public static class RegistryAuditWatcher
    {
        // {0CCE921E-69AE-11D9-BED3-505054503030}
        private static readonly Guid   RegistryAuditSubcategory =
            new Guid("0CCE921E-69AE-11D9-BED3-505054503030");
        /// <summary>
        /// SID of the world group. Both the added audit rule and the check for an already present
        /// rule are keyed on it.
        /// </summary>
        private static readonly SecurityIdentifier Everyone =
            new SecurityIdentifier(WellKnownSidType.WorldSid, null);

        /// <summary>
        /// Layout must match the native audit policy record, because QueryPolicy copies it out of
        /// unmanaged memory and SetPolicy passes it as an array; the field order matters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct AUDIT_POLICY_INFORMATION
        {
            public Guid AuditSubCategoryGuid;
            /// <summary>
            /// Bit flags for the subcategory; only the success bit is tested and set in this class.
            /// </summary>
            public uint AuditingInformation;
            public Guid AuditCategoryGuid;
        }

        /// <summary>
        /// When this success bit is clear, Watch sets it for the watch and later writes the
        /// original flags back.
        /// </summary>
        private const uint POLICY_AUDIT_EVENT_SUCCESS = 0x00000001;
        private const uint POLICY_AUDIT_EVENT_NONE    = 0x00000004;

        /// <summary>
        /// The native call allocates the result buffer itself, so it must be released with
        /// AuditFree, which QueryPolicy does in a finally block.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool AuditQuerySystemPolicy(
            [In] Guid[] subCategoryGuids, uint policyCount, out IntPtr auditPolicy);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool AuditSetSystemPolicy(
            [In] AUDIT_POLICY_INFORMATION[] auditPolicy, uint policyCount);

        [DllImport("advapi32.dll")]
        private static extern void AuditFree(IntPtr buffer);

        // Key must be opened with ACCESS_SYSTEM_SECURITY to read/write SACL.
        [DllImport("advapi32.dll", EntryPoint = "RegOpenKeyExW", CharSet = CharSet.Unicode)]
        private static extern int RegOpenKeyEx(UIntPtr hKey, string subKey,
                                               int options, int samDesired, out IntPtr result);
        private const int KEY_READ             = 0x20019;
        private const int ACCESS_SYSTEM_SECURITY = 0x01000000;
        /// <summary>
        /// KEY_WOW64_64KEY opens the 64-bit view, which matches the RegistryView.Registry64 passed
        /// to FromHandle.
        /// </summary>
        private const int KEY_WOW64_64KEY      = 0x00000100;

        /// <summary>
        /// Reads the current auditing flags for the registry subcategory and throws Win32Exception
        /// with the last error when the query fails.
        /// </summary>
        private static uint QueryPolicy()
        {
            IntPtr p;
            if (!AuditQuerySystemPolicy(new[] { RegistryAuditSubcategory }, 1, out p))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                // Only one record is read because only one GUID was queried.
                var info = (AUDIT_POLICY_INFORMATION)Marshal.PtrToStructure(
                    p, typeof(AUDIT_POLICY_INFORMATION));
                return info.AuditingInformation;
            }
            finally { AuditFree(p); }
        }

        /// <summary>
        /// A value of zero is sent as POLICY_AUDIT_EVENT_NONE, because zero in this API means leave
        /// the setting unchanged. Restoring an original 0 therefore clears auditing for the
        /// subcategory.
        /// </summary>
        private static void SetPolicy(uint value)
        {
            var info = new AUDIT_POLICY_INFORMATION
            {
                AuditSubCategoryGuid = RegistryAuditSubcategory,
                AuditingInformation  = value == 0 ? POLICY_AUDIT_EVENT_NONE : value,
            };
            if (!AuditSetSystemPolicy(new[] { info }, 1))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        // Open the key and return a managed RegistryKey so SACL can be read/written.
        private static RegistryKey OpenForSacl(ResolvedRegPath rp)
        {
            // Maps the hive to predefined root handles: 0x80000002 is HKEY_LOCAL_MACHINE and
            // 0x80000003 is HKEY_USERS. Any other hive falls back to HKEY_CURRENT_USER,
            // 0x80000001.
            UIntPtr parent = rp.Hive == RegistryHive.LocalMachine ? (UIntPtr)0x80000002 :
                             rp.Hive == RegistryHive.Users        ? (UIntPtr)0x80000003 :
                                                                    (UIntPtr)0x80000001;
            IntPtr h;
            // ACCESS_SYSTEM_SECURITY needs SeSecurityPrivilege enabled. Watch and RecoverPending
            // enable it before reaching this call.
            int rc = RegOpenKeyEx(parent, rp.SubKey, 0, KEY_READ | ACCESS_SYSTEM_SECURITY | KEY_WOW64_64KEY, out h);
            if (rc != 0) throw new Win32Exception(rc);
            // The handle is wrapped with ownsHandle true, so disposing the returned key closes the
            // native handle.
            return RegistryKey.FromHandle(new Microsoft.Win32.SafeHandles.SafeRegistryHandle(h, true),
                                          RegistryView.Registry64);
        }

        /// <summary>
        /// Watch and RemoveRule both build the rule here, so the rule removed matches the one added
        /// in identity, rights, inheritance and flags, as RemoveAuditRuleSpecific requires.
        /// </summary>
        private static RegistryAuditRule OurRule()
        {
            // SetValue+Delete covers create/modify/delete; Query is omitted
            // because the audit wants writers, not readers.
            return new RegistryAuditRule(
                Everyone,
                RegistryRights.SetValue | RegistryRights.Delete,
                InheritanceFlags.None,
                PropagationFlags.None,
                AuditFlags.Success);
        }

        private static string StateFile(string dataDir)
        {
            return Path.Combine(dataDir, "audit_pending.json");
        }

        /// <summary>
        /// Records what must be undone: the key's path, whether the policy was changed, the
        /// original flags (stored as long for JSON) and whether the SACL rule was added.
        /// </summary>
        private static void SaveState(string dataDir, ResolvedRegPath rp,
                                      bool policyChanged, uint origPolicy, bool ruleAdded)
        {
            Directory.CreateDirectory(dataDir);
            var d = new Dictionary<string, object>
            {
                { "path",          rp.BackupPath },
                { "policyChanged", policyChanged },
                { "origPolicy",    (long)origPolicy },
                { "ruleAdded",     ruleAdded }
            };
            AtomicFile.WriteText(StateFile(dataDir), Json.Write(d));
        }

        /// <summary>Undo leftovers from a watch that was interrupted (crash/kill).</summary>
        public static string RecoverPending(string dataDir)
        {
            // Returns null, meaning nothing to report, when the folder is refused or no state file
            // text is read.
            if (DataFolder.Refuses(dataDir)) return null;

            string state = StateFile(dataDir);
            try
            {
                string json = TrustedFile.ReadText(state);
                if (json == null) return null;

                Dictionary<string, object> d;
                try { d = Json.ParseObject(json); }
                catch (Exception ex)
                {
                    // Unparseable → record what we tried, then drop it so a
                    // bad file cannot turn into a permanent recover loop.
                    try { File.Delete(state); } catch (Exception) { }
                    return L.F("audit.recoverFailed", ex.Message);
                }

                // Needed before RemoveRule opens the key for its SACL.
                NativeMethods.EnablePrivilege("SeSecurityPrivilege");
                string err = null;

                // Rule removal and policy restore run separately: a rule failure is kept in err
                // and the policy is still restored. If the key no longer exists there is no SACL
                // to clean, so removal is skipped.
                if (Json.Bool(d, "ruleAdded", false))
                {
                    try
                    {
                        var rp = PathFromState(d);
                        if (KeyExists(rp)) RemoveRule(rp);
                    }
                    catch (Exception ex) { err = ex.Message; }
                }
                if (Json.Bool(d, "policyChanged", false))
                {
                    // Convert accepts whichever numeric type the parser returns for the stored
                    // long. If this throws, the outer catch reports it and the state file is not
                    // deleted, so a later start can retry.
                    SetPolicy((uint)Convert.ToInt64(d["origPolicy"]));
                }

                // Reached only after both undo steps ran, even when rule removal failed and err is
                // set.
                File.Delete(state);
                return err == null ? L.T("audit.recovered")
                                   : L.F("audit.recoverFailed", err);
            }
            catch (Exception ex) { return L.F("audit.recoverFailed", ex.Message); }
        }

        /// <summary>
        /// Rebuilds the watched key's path from the state record. When 'path' is empty it builds
        /// one from 'hive' and 'subKey', e.g. LocalMachine and Software\X become HKLM\Software\X. A
        /// hive name that does not parse throws into the caller's catch.
        /// </summary>
        private static ResolvedRegPath PathFromState(Dictionary<string, object> d)
        {
            string path = Json.Str(d, "path");
            if (string.IsNullOrEmpty(path))
            {
                // state file from an older version
                var hive = (RegistryHive)Enum.Parse(typeof(RegistryHive), Json.Str(d, "hive"));
                path = (hive == RegistryHive.LocalMachine ? "HKLM" :
                        hive == RegistryHive.Users        ? "HKU"  : "HKCU")
                       + "\\" + Json.Str(d, "subKey");
            }
            return ResolvedRegPath.Resolve(path, null);
        }

        /// <summary>
        /// Opens read-only through the normal base key; a missing subkey gives a null key, not an
        /// exception.
        /// </summary>
        private static bool KeyExists(ResolvedRegPath rp)
        {
            using (var parent = rp.OpenBase())
            using (var k = parent.OpenSubKey(rp.SubKey, false))
            {
                return k != null;
            }
        }

        /// <summary>
        /// Removes only the exact rule from OurRule; other audit entries on the key stay.
        /// </summary>
        private static void RemoveRule(ResolvedRegPath rp)
        {
            using (var k = OpenForSacl(rp))
            {
                var sec = k.GetAccessControl(AccessControlSections.Audit);
                sec.RemoveAuditRuleSpecific(OurRule());
                k.SetAccessControl(sec);
            }
        }

        /// <summary>
        /// Returns the report text, or a refusal or missing-key message. progress may be null and
        /// ct ends the watch early. Exceptions from setup propagate to the caller, but the finally
        /// block first undoes whatever was already changed.
        /// </summary>
        public static string Watch(ResolvedRegPath rp, string valueName,
                                   string currentUserSid, string dataDir, int seconds,
                                   System.Threading.CancellationToken ct,
                                   Action<string> progress)
        {
            if (DataFolder.Refuses(dataDir)) return DataFolder.UnsafeReason;

            NativeMethods.EnablePrivilege("SeSecurityPrivilege");

            // Check the key exists
            using (var parent = rp.OpenBase())
            using (var k = parent.OpenSubKey(rp.SubKey, false))
            {
                if (k == null) return L.F("audit.keyMissing", rp.Full);
            }

            // Taken before any change, so the event query covers the whole window.
            DateTime start = DateTime.UtcNow;
            uint origPolicy = QueryPolicy();
            // The policy is changed only when the success bit is off, so auditing that is already
            // enabled is left as found.
            bool policyChanged = (origPolicy & POLICY_AUDIT_EVENT_SUCCESS) == 0;
            bool ruleAdded = false;
            var observed = new List<string>();
            string removeErr = null;

            try
            {
                // Recovery state has to get to disk BEFORE either flag is
                // touched, or a crash leaves a change with nothing to undo it.
                SaveState(dataDir, rp, policyChanged, origPolicy, false);

                if (policyChanged)
                {
                    SetPolicy(origPolicy | POLICY_AUDIT_EVENT_SUCCESS);
                }

                using (var k = OpenForSacl(rp))
                {
                    var sec = k.GetAccessControl(AccessControlSections.Audit);
                    // Any Everyone success rule that includes SetValue counts as present. In that
                    // case no rule is added, ruleAdded stays false and the finally block leaves
                    // the existing rule in place.
                    var existing = sec.GetAuditRules(true, false, typeof(SecurityIdentifier))
                                      .Cast<RegistryAuditRule>()
                                      .Any(r => r.IdentityReference.Equals(Everyone)
                                                && (r.RegistryRights & RegistryRights.SetValue) != 0
                                                && r.AuditFlags.HasFlag(AuditFlags.Success));
                    if (!existing)
                    {
                        sec.AddAuditRule(OurRule());
                        // State is rewritten with ruleAdded true before SetAccessControl applies
                        // the rule, so a crash between the two still makes recovery try the
                        // removal.
                        SaveState(dataDir, rp, policyChanged, origPolicy, true);
                        k.SetAccessControl(sec);
                        ruleAdded = true;
                    }
                }

                // Remember the value so we can also tell what it was changed to.
                string before = ReadValue(rp, valueName);

                // Poll for the value changing so we can report what the writer
                // did, not just that something wrote.
                DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
                // Starts at int.MaxValue so the first pass always reports. With seconds 60: left
                // 57 reports (5 < 214748364), left 55 is skipped (5 < 5 is false), and left 49
                // reports again.
                int lastReportedSecond = int.MaxValue;
                while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
                {
                    // Waits two seconds, or returns at once when cancellation is signalled, so
                    // cancelling does not wait out the delay.
                    ct.WaitHandle.WaitOne(2000);
                    string now = ReadValue(rp, valueName);
                    // Each change is logged with local time and the old and new text. before then
                    // advances, so the next change is compared against the latest value.
                    if (now != before)
                    {
                        observed.Add(DateTime.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "  "
                                     + before + " → " + now);
                        if (progress != null) progress(L.F("audit.changed", before, now));
                        before = now;
                    }
                    int left = (int)(deadline - DateTime.UtcNow).TotalSeconds;
                    if (left < 0) left = 0;
                    // Report at most once every ten seconds so the UI isn't
                    // flooded with per-second noise.
                    if (left / 10 < lastReportedSecond / 10)
                    {
                        lastReportedSecond = left;
                        if (progress != null) progress(L.F("audit.left", left));
                    }
                }
            }
            finally
            {
                // stateSafe turns false if either undo step throws, and the state file is then
                // kept so RecoverPending can retry. Both steps run even if the first fails, and a
                // later error message replaces an earlier one in removeErr.
                bool stateSafe = true;
                try { if (ruleAdded) RemoveRule(rp); }
                catch (Exception ex) { removeErr = ex.Message; stateSafe = false; }
                try { if (policyChanged) { SetPolicy(origPolicy); } }
                catch (Exception ex) { removeErr = ex.Message; stateSafe = false; }
                // The state file is the recovery record. If the policy could
                // not be restored it has to outlive the app, or the next start
                // would see nothing to undo.
                if (stateSafe) { try { File.Delete(StateFile(dataDir)); } catch { } }
            }

            // The reported window is the elapsed time, rounded and capped at the requested length:
            // a 30-second watch cancelled after 12.4 s reports 12.
            int windowSeconds = (int)Math.Min(seconds,
                                   Math.Round((DateTime.UtcNow - start).TotalSeconds));

            string eventReadError = null;
            List<WriteEvent> events;
            try
            {
                // Events are read after the policy and SACL are restored. A read failure becomes a
                // line in the report instead of an exception.
                events = ReadEvents(rp.KernelName(currentUserSid), valueName, start);
            }
            catch (Exception ex) { events = new List<WriteEvent>(); eventReadError = ex.Message; }

            var sb = new StringBuilder();
            // Logged events take priority. A change seen by polling with no matching event gets
            // its own message, and the value history is appended in either case.
            if (events.Count > 0)
            {
                sb.AppendLine(L.F("audit.writers", events.Count));
                // Groups by process name ignoring case and prints a count per writer, then at most
                // the first 20 events in read order.
                var grouped = events.GroupBy(e => e.Process, StringComparer.OrdinalIgnoreCase);
                foreach (var g in grouped)
                {
                    sb.AppendLine("  • " + g.Key + " – " + g.Count() + "×");
                }
                foreach (var e in events.Take(20))
                {
                    sb.AppendLine("    " + e);
                }
            }
            else if (observed.Count > 0)
            {
                sb.AppendLine(L.T("audit.changedNoEvent"));
            }
            else
            {
                sb.AppendLine(L.F("audit.noWrites", windowSeconds));
            }
            if (observed.Count > 0)
            {
                sb.AppendLine(L.T("audit.valueHistory"));
                foreach (string line in observed) sb.AppendLine("    " + line);
            }
            if (eventReadError != null)
            {
                sb.AppendLine(L.F("diag.generic", eventReadError));
            }
            if (removeErr != null)
            {
                sb.AppendLine(L.F("audit.recoverFailed", removeErr));
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Reads without expanding environment variables, so expandable strings show as stored. A
        /// missing key or value gives the localized missing text.
        /// </summary>
        private static string ReadValue(ResolvedRegPath rp, string name)
        {
            // Never let a read failure escape; it is reported as the value
            // text instead.
            try
            {
                using (var parent = rp.OpenBase())
                using (var key = parent.OpenSubKey(rp.SubKey, false))
                {
                    object v = key == null ? null
                        : key.GetValue(name, null,
                            RegistryValueOptions.DoNotExpandEnvironmentNames);
                    return v == null ? L.T("val.missing")
                                     : RegistryHandler.FormatValue(v, key.GetValueKind(name));
                }
            }
            catch (Exception ex) { return "? (" + ex.Message + ")"; }
        }

        /// <summary>
        /// One matched 4657 record. Fields are copied as text from EventData and are null when that
        /// field is absent.
        /// </summary>
        public class WriteEvent
        {
            public DateTime Time;
            public string   Process;
            public int      ProcessId;
            public string   User;
            public string   OldValue;
            public string   NewValue;
            public override string ToString()
            {
                return Time.ToString("HH:mm:ss") + "  " + Process
                       + " (PID " + ProcessId + ", " + User + ")  " + OldValue + " → " + NewValue;
            }
        }

        /// <summary>
        /// The XPath filters only by event ID and time, and object and value names are then matched
        /// in code, ignoring case. sinceUtc must be UTC, because it is formatted with a Z suffix.
        /// </summary>
        public static List<WriteEvent> ReadEvents(string kernelObjectName, string valueName, DateTime sinceUtc)
        {
            var result = new List<WriteEvent>();

            // 4657 is the registry value-modified event.
            string xpath = "*[System[(EventID=4657) and TimeCreated[@SystemTime>='"
                           + sinceUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture)
                           + "']]]";
            var query = new EventLogQuery("Security", PathType.LogName, xpath);

            XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";

            using (var reader = new EventLogReader(query))
            {
                for (EventRecord rec = reader.ReadEvent(); rec != null; rec = reader.ReadEvent())
                {
                    using (rec)
                    {
                        // Each record becomes XML and its Data elements become a Name-to-text map.
                        // A record without EventData gives an empty map, so its null object name
                        // fails the name check.
                        var doc  = XDocument.Parse(rec.ToXml());
                        var data = doc.Root.Element(ns + "EventData");
                        var fields = data == null ? new Dictionary<string, string>()
                            : data.Elements(ns + "Data").ToDictionary(
                                d => (string)d.Attribute("Name") ?? "",
                                d => d.Value,
                                StringComparer.OrdinalIgnoreCase);

                        string objName, objValue;
                        fields.TryGetValue("ObjectName",      out objName);
                        fields.TryGetValue("ObjectValueName", out objValue);

                        if (!string.Equals(objName, kernelObjectName,
                                           StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (!string.Equals(objValue, valueName, StringComparison.OrdinalIgnoreCase))
                            continue;

                        string proc, pidText, user, oldVal, newVal;
                        fields.TryGetValue("ProcessName", out proc);
                        fields.TryGetValue("ProcessId",   out pidText);
                        fields.TryGetValue("SubjectUserName", out user);
                        fields.TryGetValue("OldValue", out oldVal);
                        fields.TryGetValue("NewValue", out newVal);

                        int pid = 0;
                        // ProcessId may be hex with a 0x prefix or decimal, e.g. 0x1a4 gives 420;
                        // decimal text that does not parse leaves 0.
                        if (!string.IsNullOrEmpty(pidText))
                        {
                            int parsed;
                            if (pidText.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                                pid = Convert.ToInt32(pidText.Substring(2), 16);
                            else if (Int32.TryParse(pidText, out parsed)) pid = parsed;
                        }

                        // A record without a creation time gets the current local time.
                        result.Add(new WriteEvent
                        {
                            Time       = rec.TimeCreated ?? DateTime.Now,
                            Process    = proc,
                            ProcessId  = pid,
                            User       = user,
                            OldValue   = oldVal,
                            NewValue   = newVal,
                        });
                    }
                }
            }
            return result;
        }
    }


    // ---------------------------------------------------------------
    // Registry.pol parser (GPO "policy" store)
    // Format: "PReg" + version(DWORD), then entries:
    //   '[' key ';' value ';' type ';' size ';' data ']'
    // where delimiters are UTF-16LE characters and strings are UTF-16LE + L'\0'
    // ---------------------------------------------------------------
    public static class RegistryPol
    {
        public class Entry
        {
            public string Key;
            public string ValueName;
            public int    Type;
            public byte[] Data;

            /// <summary>
            /// Renders by registry type number. Types 1 and 2 decode as UTF-16 with trailing NULs
            /// dropped. Types 4 and 11 read a DWORD or QWORD and show ? when the data is too short.
            /// Any other type prints dash-separated hex bytes such as 01-0A.
            /// </summary>
            public string DataAsString()
            {
                switch (Type)
                {
                    case 1: case 2:
                        return Encoding.Unicode.GetString(Data).TrimEnd('\0');
                    case 4:
                        if (Data.Length < 4) return "?";
                        return BitConverter.ToUInt32(Data, 0).ToString();
                    case 11:
                        if (Data.Length < 8) return "?";
                        return BitConverter.ToUInt64(Data, 0).ToString();
                    default:
                        return BitConverter.ToString(Data);
                }
            }
        }

        /// <summary>
        /// Local Group Policy files live under the system directory.
        /// </summary>
        public static string MachinePolPath
        {
            get { return Path.Combine(Environment.SystemDirectory,
                "GroupPolicy\\Machine\\Registry.pol"); }
        }
        public static string UserPolPath
        {
            get
            {
                return Path.Combine(Environment.SystemDirectory,
                    "GroupPolicy\\User\\Registry.pol");
            }
        }

        /// <summary>
        /// Checks the PReg magic and skips the version DWORD at bytes 4 to 7 without reading it.
        /// Parsing stops quietly at the first unit that is not '[' or when fewer than two bytes
        /// remain, while a malformed entry throws FormatException.
        /// </summary>
        public static List<Entry> Parse(byte[] b)
        {
            var list = new List<Entry>();
            if (b.Length < 8 || b[0] != 'P' || b[1] != 'R' || b[2] != 'e' || b[3] != 'g')
                throw new FormatException("Not a Registry.pol file");

            int p = 8;
            while (p + 2 <= b.Length)
            {
                if (ReadChar(b, ref p) != '[') break;
                var e = new Entry();
                e.Key = ReadString(b, ref p);
                Expect(b, ref p, ';');
                e.ValueName = ReadString(b, ref p);
                Expect(b, ref p, ';');
                // Type and size are raw 4-byte integers, not UTF-16 text, read in machine byte
                // order by BitConverter.
                e.Type = BitConverter.ToInt32(b, p); p += 4;
                Expect(b, ref p, ';');
                int size = BitConverter.ToInt32(b, p); p += 4;
                Expect(b, ref p, ';');
                // Size is checked against the remaining buffer before allocating, so a negative or
                // oversized length throws instead of reading past the end.
                if (size < 0 || p + size > b.Length) throw new FormatException("Bad data size");
                e.Data = new byte[size];
                Array.Copy(b, p, e.Data, 0, size); p += size;
                Expect(b, ref p, ']');
                list.Add(e);
            }
            return list;
        }

        private static char ReadChar(byte[] b, ref int pos)
        {
            if (pos + 2 > b.Length) throw new FormatException("Unexpected end");
            // Characters are UTF-16 little-endian code units: the bytes 0x5B 0x00 give '['.
            ushort u = (ushort)(b[pos] | (b[pos + 1] << 8));
            pos += 2;
            return (char)u;
        }
        private static void Expect(byte[] b, ref int pos, char c)
        {
            char actual = ReadChar(b, ref pos);
            if (actual != c)
                throw new FormatException("Expected '" + c + "' at " + (pos - 2));
        }
        /// <summary>
        /// Reads up to a NUL unit, which is consumed but not kept. Running out of bytes throws from
        /// ReadChar.
        /// </summary>
        private static string ReadString(byte[] b, ref int pos)
        {
            var sb = new StringBuilder();
            while (true)
            {
                char c = ReadChar(b, ref pos);
                if (c == '\0') return sb.ToString();
                sb.Append(c);
            }
        }

        /// <summary>
        /// Returns null when the file is absent or does not parse. Later entries win: for Foo=1
        /// followed by **del.Foo, the delete entry is returned, so callers must check ValueName to
        /// tell a delete from a value.
        /// </summary>
        public static Entry Find(string polPath, string subKey, string valueName)
        {
            if (!File.Exists(polPath)) return null;
            List<Entry> entries;
            try { entries = Parse(File.ReadAllBytes(polPath)); }
            catch { return null; }

            Entry last = null;
            foreach (var e in entries)
            {
                if (!string.Equals(e.Key, subKey, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(e.ValueName, valueName, StringComparison.OrdinalIgnoreCase))
                    last = e;
                else if (string.Equals(e.ValueName, "**del." + valueName, StringComparison.OrdinalIgnoreCase))
                    last = e; // explicit delete
            }
            return last;
        }

        /// <summary>
        /// Writes the reverse of Parse: a header with version 1, then each entry with
        /// NUL-terminated UTF-16 strings and 4-byte type and size. Parse of the result yields the
        /// same entries.
        /// </summary>
        public static byte[] Build(IEnumerable<Entry> entries)
        {
            using (var ms = new MemoryStream())
            {
                // W writes one char low byte first. S adds the terminating NUL that ReadString
                // expects.
                Action<char> W = c => { ms.WriteByte((byte)c); ms.WriteByte((byte)(c >> 8)); };
                Action<string> S = s => { foreach (char c in s) W(c); W('\0'); };

                ms.Write(new byte[] { (byte)'P', (byte)'R', (byte)'e', (byte)'g', 1, 0, 0, 0 }, 0, 8);
                foreach (var e in entries)
                {
                    W('[');
                    S(e.Key); W(';');
                    S(e.ValueName); W(';');
                    ms.Write(BitConverter.GetBytes(e.Type), 0, 4);
                    W(';');
                    ms.Write(BitConverter.GetBytes(e.Data.Length), 0, 4);
                    W(';');
                    ms.Write(e.Data, 0, e.Data.Length);
                    W(']');
                }
                return ms.ToArray();
            }
        }
    }


    /// <summary>
    /// Settable record holding a mode string and three flags; it has no behavior of its own.
    /// </summary>
    public class AppLockerBlockInfo
    {
        public string OriginalMode { get; set; }
        public bool   HadRules { get; set; }
        public bool   AlreadyPresent { get; set; }
        public bool   AddedAllow { get; set; }
    }
}
