/*
 * Detects, applies and reverts single registry values described by catalogue actions, keeping each
 * value's original in the backup store as text. Apply reads the current value and stops if it
 * already matches. Otherwise it records the original once with RecordIfAbsent, writes the
 * catalogue value, and on an access denial widens the key's ACL through RegistryAcl and writes
 * again. It then runs Detect again to judge the result. Revert picks the backup entry, then the
 * legacy entry, then the catalogue default, writes or deletes the value, re-reads it, and drops
 * the backup entries only when the value matches. Text and Parse turn values into strings and
 * back, for storage and for comparison.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security;
using Microsoft.Win32;

namespace WindowsPrivacy.Core
{
    /// <summary>
    /// Registry values from the catalogue. The original value is kept in the backup under
    /// "reg:" + the resolved backup path, so a value can be restored even after its catalogue
    /// entry is gone (an orphan).
    /// </summary>
    public class RegistryHandler : ActionHandler
    {
        public override string Type { get { return "registry"; } }

        /// <summary>
        /// A BackupPath P and value name Y give "reg:P\Y"; the name always follows the last
        /// backslash, which is where FromBackupKey splits the key again.
        /// </summary>
        public static string BackupKey(ResolvedRegPath rp, ActionDef a)
        {
            return "reg:" + rp.BackupPath + "\\" + a.Name;
        }

        /// <summary>The key older versions used for a CurrentUser target, or null.</summary>
        public static string LegacyBackupKey(ResolvedRegPath rp, ActionDef a)
        {
            return rp.LegacyBackupPath == null ? null : "reg:" + rp.LegacyBackupPath + "\\" + a.Name;
        }

        /// <summary>The action a backup key was written for; the kind and value come from the entry.</summary>
        public static ActionDef FromBackupKey(string key)
        {
            // Example: "reg:HKCU\Software\A\B" gives rest "HKCU\Software\A\B", Path
            // "HKCU\Software\A" and Name "B", provided RegistryPath.TryParse accepts the path
            // part.
            if (key == null || !key.StartsWith("reg:", StringComparison.OrdinalIgnoreCase)) return null;
            string rest = key.Substring(4);
            int cut = rest.LastIndexOf('\\');
            // cut <= 0 rejects an empty path and cut at the last character rejects an empty value
            // name.
            if (cut <= 0 || cut == rest.Length - 1) return null;
            RegistryHive hive; string sub;
            if (!RegistryPath.TryParse(rest.Substring(0, cut), out hive, out sub)) return null;
            // TryParse only validates the path here; its hive and sub outputs are not used, and
            // the returned action carries no Kind or Value.
            return new ActionDef { Type = "registry", Path = rest.Substring(0, cut), Name = rest.Substring(cut + 1) };
        }

        /// <summary>The value as the report and the registry watch show it.</summary>
        public static string FormatValue(object value, RegistryValueKind kind)
        {
            if (value == null) return L.T("val.missing");
            // For display a MultiString is joined with " | ", while Text joins it with "\n" for
            // storage.
            return kind == RegistryValueKind.MultiString ? string.Join(" | ", (string[])value) : Text(value, kind);
        }

        // The value as backup.json stores it; Parse turns it back. Numbers are unsigned decimal,
        // so a catalogue int or long and the registry's int compare equal.
        static string Text(object value, RegistryValueKind kind)
        {
            switch (kind)
            {
                // A registry DWord comes back as an int, but a catalogue number may be an int or a
                // long: -1 and 4294967295 both become "4294967295", so Same treats them as equal.
                case RegistryValueKind.DWord: return unchecked((uint)Convert.ToInt64(value, CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture);
                // Same idea for 64 bits: -1 becomes "18446744073709551615".
                case RegistryValueKind.QWord: return unchecked((ulong)Convert.ToInt64(value, CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture);
                // Bytes become hex with no separators, for example {0x01, 0xAB} becomes "01AB".
                case RegistryValueKind.Binary: return BitConverter.ToString((byte[])value).Replace("-", "");
                case RegistryValueKind.MultiString: return string.Join("\n", (string[])value);
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        static object Parse(string text, RegistryValueKind kind)
        {
            switch (kind)
            {
                // This reverses Text: "4294967295" is read as a uint and cast to the int -1, which
                // SetValue stores as a DWord.
                case RegistryValueKind.DWord: return unchecked((int)uint.Parse(text, CultureInfo.InvariantCulture));
                case RegistryValueKind.QWord: return unchecked((long)ulong.Parse(text, CultureInfo.InvariantCulture));
                case RegistryValueKind.Binary:
                    // Two hex characters per byte, so "01AB" gives {1, 171}.
                    return Enumerable.Range(0, text.Length / 2).Select(i => Convert.ToByte(text.Substring(2 * i, 2), 16)).ToArray();
                // An empty text needs its own case, because "".Split would return one empty string
                // instead of no strings.
                case RegistryValueKind.MultiString: return text.Length == 0 ? new string[0] : text.Split('\n');
                // String, ExpandString and other kinds keep the text as written, and null becomes
                // an empty string.
                default: return text ?? "";
            }
        }

        static RegistryValueKind Kind(string kind)
        {
            // Case-insensitive, so "dword" gives DWord. An unknown name throws, which the callers'
            // catch blocks turn into an Error state or a Failure outcome.
            return (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), kind, true);
        }

        // want == null means "the value must not exist".
        static bool Same(object cur, RegistryValueKind curKind, object want, RegistryValueKind wantKind)
        {
            // The kinds must match as well, so a String "1" never counts as equal to a DWord 1
            // even though their texts are the same.
            return want == null ? cur == null : cur != null && curKind == wantKind && Text(cur, curKind) == Text(want, wantKind);
        }

        static bool IsDenied(Exception ex)
        {
            return ex is UnauthorizedAccessException || ex is SecurityException;
        }

        // Read without expanding %VARS%: an ExpandString is compared as written.
        static object Read(ResolvedRegPath rp, string name, out RegistryValueKind kind)
        {
            // Stays Unknown when either the subkey or the value is missing, because key?.GetValue
            // then yields null.
            kind = RegistryValueKind.Unknown;
            using (var root = rp.OpenBase())
            using (var key = root.OpenSubKey(rp.SubKey, false))
            {
                object v = key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (v != null) kind = key.GetValueKind(name);
                return v;
            }
        }

        static void Write(ResolvedRegPath rp, string name, object value, RegistryValueKind kind)
        {
            // Passing the value through Text and then Parse gives SetValue the CLR type that the
            // kind needs. For example, a catalogue long 4294967295 for a DWord is written as the
            // int -1. CreateSubKey creates any missing keys on the path.
            using (var root = rp.OpenBase())
            using (var key = root.CreateSubKey(rp.SubKey))
                key.SetValue(name, Parse(Text(value, kind), kind), kind);
        }

        static void Delete(ResolvedRegPath rp, string name)
        {
            // Neither a missing subkey nor a missing value is treated as an error here.
            using (var root = rp.OpenBase())
            using (var key = root.OpenSubKey(rp.SubKey, true))
                key?.DeleteValue(name, false);
        }

        public override ActionState Detect(ActionDef a, EngineContext ctx)
        {
            if (!ctx.Sys.Applies(a)) return State(a, ActionStatus.NotApplicable, null, null, L.T("na.os"));
            // Set inside the try because Kind may throw; in that case the Error state carries a
            // null expected value.
            string expected = null;
            try
            {
                var want = Kind(a.Kind);
                expected = FormatValue(a.Value, want);
                RegistryValueKind kind;
                object v = Read(ResolvedRegPath.Resolve(a.Path, ctx.Sys), a.Name, out kind);
                // An absent value always reports Missing, whatever the catalogue wants.
                if (v == null) return State(a, ActionStatus.Missing, L.T("val.missing"), expected);
                return State(a, Same(v, kind, a.Value, want) ? ActionStatus.Ok : ActionStatus.Different,
                    FormatValue(v, kind), expected);
            }
            catch (Exception ex) when (IsDenied(ex))
            {
                // An access denial is reported as Unknown rather than Error.
                return State(a, ActionStatus.Unknown, null, expected, L.T("detect.noAccess"));
            }
            catch (Exception ex) { return State(a, ActionStatus.Error, null, expected, ex.Message); }
        }

        public override ActionOutcome Apply(ActionDef a, EngineContext ctx)
        {
            if (!ctx.Sys.Applies(a)) return Outcome(a, OutcomeKind.Skipped, L.T("na.os"));
            string key = null, note = null;
            // True only when this call created the backup entry, so the catch below forgets only
            // that entry and never an original recorded by an earlier run.
            bool recorded = false;
            try
            {
                var rp = ResolvedRegPath.Resolve(a.Path, ctx.Sys);
                var kind = Kind(a.Kind);
                key = BackupKey(rp, a);
                string legacy = LegacyBackupKey(rp, a);
                RegistryValueKind oldKind;
                object old = Read(rp, a.Name, out oldKind);
                // Returns before anything is recorded, so a value that already matches leaves no
                // backup entry.
                if (Same(old, oldKind, a.Value, kind)) return Outcome(a, OutcomeKind.AlreadyOk);

                // An original under the pre-SID key is the user's real one: never record our own value over it.
                if (legacy == null || ctx.Backup.Get(legacy) == null)
                    recorded = ctx.Backup.RecordIfAbsent(key, new BackupEntry
                    {
                        Existed = old != null, Kind = (old != null ? oldKind : kind).ToString(),
                        Value = old != null ? Text(old, oldKind) : null
                    });
                // If GrantAdmins returns false (the key does not exist), the throw rethrows the
                // original denial.
                try { Write(rp, a.Name, a.Value, kind); }
                catch (Exception ex) when (IsDenied(ex))
                {
                    // The key refuses even the administrators: its ACL is saved, they get write access, and
                    // RevertCore puts the ACL back after the revert.
                    if (!RegistryAcl.GrantAdmins(rp, ctx.Backup)) throw;
                    // The note is passed on to the outcome, so the caller can see that the ACL was
                    // changed.
                    note = L.T("acl.granted");
                    Write(rp, a.Name, a.Value, kind);
                }
            }
            catch (Exception ex)
            {
                if (recorded) ctx.Backup.Forget(key);
                return Failure(a, ex);
            }
            // Reading the value back decides between Done and NotPersisted, so a write that did
            // not stick is reported as such.
            var after = Detect(a, ctx);
            var o = Outcome(a, after.IsOk ? OutcomeKind.Done : OutcomeKind.NotPersisted, note);
            o.ValueAfter = after.Current;
            return o;
        }

        public override bool HasOriginal(ActionDef a, EngineContext ctx)
        {
            var rp = ResolvedRegPath.Resolve(a.Path, ctx.Sys);
            string legacy = LegacyBackupKey(rp, a);
            // True when an original is stored under either the current key or the legacy key.
            return ctx.Backup.Get(BackupKey(rp, a)) != null || (legacy != null && ctx.Backup.Get(legacy) != null);
        }

        public override ActionOutcome Revert(ActionDef a, EngineContext ctx)
        {
            if (!ctx.Sys.Applies(a)) return Outcome(a, OutcomeKind.Skipped, L.T("na.os"));
            try
            {
                var rp = ResolvedRegPath.Resolve(a.Path, ctx.Sys);
                string key = BackupKey(rp, a), legacy = LegacyBackupKey(rp, a);
                // The entry under the current key takes precedence, and the legacy one is only a
                // fallback.
                var entry = ctx.Backup.Get(key) ?? (legacy != null ? ctx.Backup.Get(legacy) : null);
                object want = null;
                var kind = RegistryValueKind.Unknown;
                // Cases: an entry whose value existed gives that value back; an entry whose value
                // did not exist leaves want null, which deletes the value; a Default of "delete"
                // also deletes; any other Default is written with the catalogue kind; with none of
                // these the revert is skipped.
                if (entry != null)
                {
                    if (entry.Existed) { kind = Kind(entry.Kind); want = Parse(entry.Value, kind); }
                }
                else if (a.Default as string == "delete") { }
                else if (a.Default != null) { kind = Kind(a.Kind); want = a.Default; }
                else return Outcome(a, OutcomeKind.Skipped, L.T("revert.unknownOriginal"));

                RegistryValueKind curKind;
                object cur = Read(rp, a.Name, out curKind);
                // If the value already matches, nothing is written.
                bool already = Same(cur, curKind, want, kind);
                if (!already)
                {
                    if (want == null) Delete(rp, a.Name);
                    else Write(rp, a.Name, want, kind);
                    // The value is re-read so the check below tests what the registry actually
                    // holds.
                    cur = Read(rp, a.Name, out curKind);
                }
                bool ok = Same(cur, curKind, want, kind);
                // The backup entries are removed only after a verified match, so a failed revert
                // keeps the original and can be tried again.
                if (ok)
                {
                    ctx.Backup.Remove(key);
                    if (legacy != null) ctx.Backup.Remove(legacy);
                }
                // A value that still differs after the write is reported as Failed, not as an
                // exception.
                var o = Outcome(a, !ok ? OutcomeKind.Failed : already ? OutcomeKind.AlreadyOk : OutcomeKind.Done,
                    entry != null ? L.T("revert.fromBackup") : L.T("revert.default"));
                o.ValueAfter = FormatValue(cur, curKind);
                return o;
            }
            catch (Exception ex) { return Failure(a, ex); }
        }
    }
}
