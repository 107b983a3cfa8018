/*
 * Runs the registry and hosts handlers end to end through PrivacyEngine, using a one-category
 * catalogue built on the fly from action JSON. The hosts file lives in a temporary folder, and
 * registry values go under a GUID-named HKCU subkey that Dispose removes. The backup store uses
 * the same folder, so a new BackupStore opened there reads what the engine saved. The hosts tests
 * check that lines written by the user survive and that only the program's own entries are
 * removed. The registry tests check that originals are recorded and then restored or deleted,
 * including backups whose entries the catalogue no longer lists.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using WindowsPrivacy.Core;
using Xunit;

namespace AlriNor.PrivacyProtector.Tests
{
    // RegistryHandler and HostsHandler through PrivacyEngine: hosts on a temporary file, the
    // registry on Mono's file-backed registry under a unique HKCU key.
    public class RegHostsTests : IDisposable
    {
        /// <summary>
        /// Unique folder and subkey names keep one test's files and values away from another's.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "rht_" + Guid.NewGuid().ToString("N"));
        private readonly string _sub = @"Software\RegHostsTest_" + Guid.NewGuid().ToString("N");
        private readonly string _hosts;
        /// <summary>
        /// The user's own line already blocks mine.example, one of the domains in HostsAction.
        /// Tests check that this line is neither duplicated nor removed.
        /// </summary>
        private const string UserHosts = "127.0.0.1 localhost\r\n0.0.0.0 mine.example # my own\r\n";

        public RegHostsTests()
        {
            L.Lang = "en";
            Directory.CreateDirectory(_dir);
            _hosts = Path.Combine(_dir, "hosts");
            File.WriteAllText(_hosts, UserHosts);
        }

        public void Dispose()
        {
            // With false, DeleteSubKeyTree does not throw for a missing key, and the try block
            // covers any other failure, so cleanup never fails a test.
            try { Registry.CurrentUser.DeleteSubKeyTree(_sub, false); } catch { }
            try { Directory.Delete(_dir, true); } catch { }
        }

        /// <summary>
        /// Each '|'-separated action becomes its own item, named i0, i1 and so on, in category t,
        /// so tests can reach items by index. Empty pieces are dropped.
        /// </summary>
        private PrivacyEngine Engine(string actions)
        {
            string json = "{\"version\":\"2026.11.3\",\"categories\":[{\"id\":\"t\",\"name\":{\"en\":\"T\",\"cs\":\"T\"}}],\"items\":["
                + string.Join(",", actions.Split('|').Where(s => s.Length > 0).Select((a, i) =>
                    "{\"id\":\"i" + i + "\",\"category\":\"t\",\"name\":{\"en\":\"I\",\"cs\":\"I\"},\"desc\":{\"en\":\"D\",\"cs\":\"D\"},\"actions\":[" + a + "]}"))
                + "]}";
            var ctx = new EngineContext { Sys = SystemInfo.Synthetic(22631), Backup = new BackupStore(_dir), HostsPath = _hosts, DataDir = _dir };
            return new PrivacyEngine(CatalogLoader.Parse(json), ctx) { RecheckDelayMs = 0 };
        }

        private string Reg(string name, string kind, string value)
        {
            // Backslashes in the subkey are doubled because the path sits inside a JSON string.
            // The value is pasted in raw, so callers pass either 1 or a quoted string such as
            // "on".
            return "{\"type\":\"registry\",\"path\":\"HKCU\\\\" + _sub.Replace("\\", "\\\\") + "\",\"name\":\"" + name
                + "\",\"kind\":\"" + kind + "\",\"value\":" + value + "}";
        }

        /// <summary>
        /// Three domains, one of which (mine.example) the user's hosts text already blocks.
        /// </summary>
        private const string HostsAction = "{\"type\":\"hosts\",\"domains\":[\"a.example\",\"b.example\",\"mine.example\"]}";

        private object Value(string name)
        {
            // The ?. operator returns null when the subkey does not exist yet or has been deleted.
            using (var k = Registry.CurrentUser.OpenSubKey(_sub)) return k?.GetValue(name);
        }

        [Fact]
        public void HostsApplyKeepsUserLinesAndRevertGivesTheFileBack()
        {
            var e = Engine(HostsAction);
            var item = e.Catalog.Items[0];

            // There is exactly one outcome because the catalogue has one item.
            Assert.Equal(OutcomeKind.Done, e.Apply(e.Catalog.Items).Single().Kind);
            Assert.Equal(ItemStatus.Applied, e.DetectItem(item, false).Status);
            string text = File.ReadAllText(_hosts);
            // Program entries are appended, so the file still starts with the user's text
            // unchanged.
            Assert.StartsWith(UserHosts, text);
            // The domain the user blocked himself is not added a second time.
            Assert.Single(text.Split('\n'), l => l.Contains("mine.example"));
            // After the apply, the engine holds the hosts original in the backup.
            Assert.True(e.HasOriginal(item.Actions[0]));

            Assert.Equal(OutcomeKind.Done, e.Revert(e.Catalog.Items).Single().Kind);
            // The revert must give back the file byte for byte and drop the "hosts" backup entry.
            Assert.Equal(UserHosts, File.ReadAllText(_hosts));
            Assert.Null(e.Ctx.Backup.Get("hosts"));
        }

        [Fact]
        public void HostsRevertChangedRemovesOnlyTheProgramsEntries()
        {
            // Two hosts items share the one file and the single "hosts" backup entry.
            var e = Engine(HostsAction + "|{\"type\":\"hosts\",\"domains\":[\"c.example\"]}");
            e.Apply(e.Catalog.Items);
            // After the apply the user blocks one of the domains himself.
            File.AppendAllText(_hosts, "0.0.0.0 a.example\r\n");

            // Reverting one of two hosts items leaves the other's entry and the backup.
            e.RevertChanged(new[] { e.Catalog.Items[1] });
            // Item i0's entries are still in the file, so the shared backup stays.
            Assert.NotNull(e.Ctx.Backup.Get("hosts"));
            Assert.Equal(ItemStatus.Applied, e.DetectItem(e.Catalog.Items[0], true).Status);

            // Reverting the last item removes only the program's lines. The a.example line the
            // user appended after the apply stays.
            var outcome = e.RevertChanged(new[] { e.Catalog.Items[0] }).Single();
            Assert.Equal(OutcomeKind.Done, outcome.Kind);
            string text = File.ReadAllText(_hosts);
            Assert.Equal(UserHosts + "0.0.0.0 a.example\r\n", text);
            // a.example and mine.example are still blocked by the user's own lines while b.example
            // is gone. For that mix the expected action status is Different.
            Assert.Equal(ActionStatus.Different, e.DetectItem(e.Catalog.Items[0], false).Actions[0].Status);
            Assert.Null(e.Ctx.Backup.Get("hosts"));
            Assert.False(e.HasOriginal(e.Catalog.Items[0].Actions[0]));
        }

        [Fact]
        public void RegistryApplyRecordsOriginalAndRevertRestoresOrDeletes()
        {
            // Old exists with 0 before the apply, and New does not exist at all, so the revert has
            // one value to restore and one to delete.
            using (var k = Registry.CurrentUser.CreateSubKey(_sub)) k.SetValue("Old", 0, RegistryValueKind.DWord);
            var e = Engine(Reg("Old", "DWord", "1") + "|" + Reg("New", "String", "\"on\""));

            var applied = e.Apply(e.Catalog.Items);
            Assert.All(applied, o => Assert.Equal(OutcomeKind.Done, o.Kind));
            Assert.All(e.Catalog.Items, i => Assert.Equal(ItemStatus.Applied, e.DetectItem(i, false).Status));
            Assert.Equal(1, Value("Old"));
            // HKCU is resolved to the target user's hive, so the backup key has the form
            // reg:HKU\<SID>\<subkey>\<value name>.
            var key = @"reg:HKU\S-1-5-21-1000-1000-1000-1001\" + _sub + @"\Old";
            Assert.Equal(key, RegistryHandler.BackupKey(ResolvedRegPath.Resolve(e.Catalog.Items[0].Actions[0].Path, e.Ctx.Sys), e.Catalog.Items[0].Actions[0]));
            Assert.True(new BackupStore(_dir).Get(key).Existed);
            // A second apply finds the value already set and reports AlreadyOk.
            Assert.Equal(OutcomeKind.AlreadyOk, e.Apply(e.Catalog.Items).First().Kind);

            var reverted = e.Revert(e.Catalog.Items);
            Assert.All(reverted, o => Assert.Equal(OutcomeKind.Done, o.Kind));
            // Old goes back to its recorded 0, and New is deleted because its backup says it did
            // not exist.
            Assert.Equal(0, Value("Old"));
            Assert.Null(Value("New"));
            // A successful revert clears every registry backup entry.
            Assert.DoesNotContain(new BackupStore(_dir).Keys(), k => k.StartsWith("reg:"));
            // With no backup and no default the original is unknown: nothing is touched.
            Assert.Equal(OutcomeKind.Skipped, e.Revert(e.Catalog.Items).First().Kind);
        }

        /// <summary>
        /// An orphan is a backup entry whose value no catalogue item covers.
        /// </summary>
        [Fact]
        public void OrphanedBackupIsListedAndReverted()
        {
            // The backup key below uses the HKCU\ form rather than the SID form.
            using (var k = Registry.CurrentUser.CreateSubKey(_sub)) k.SetValue("Gone", "changed");
            // An older version backed this value up under the pre-SID name; the catalogue has dropped it since.
            new BackupStore(_dir).RecordIfAbsent(@"reg:HKCU\" + _sub + @"\Gone",
                new BackupEntry { Existed = true, Kind = "String", Value = "orig" });
            var e = Engine(Reg("Kept", "DWord", "1"));
            e.Apply(e.Catalog.Items);

            // The engine builds a synthetic item from the backup, with the HKCU path and the value
            // name split back out of the key.
            var orphan = e.OrphanItems().Single();
            Assert.Equal(@"HKCU\" + _sub, orphan.Actions[0].Path);
            Assert.Equal("Gone", orphan.Actions[0].Name);
            Assert.Contains(e.ItemsChangedByProgram(), i => i.Id == orphan.Id);

            // Reverting the orphan restores the recorded string and removes the backup, so no
            // orphan is left.
            Assert.Equal(OutcomeKind.Done, e.RevertChanged(new[] { orphan }).Single().Kind);
            Assert.Equal("orig", Value("Gone"));
            Assert.Empty(e.OrphanItems());
        }
    }
}
