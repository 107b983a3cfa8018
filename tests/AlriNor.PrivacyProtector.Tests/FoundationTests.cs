/*
 * Tests the core building blocks one at a time: the JSON writer and parser round trip and their
 * refusal of bad text, the exclusive lock file, the backup store's first-write-wins recording and
 * its recovery from a corrupt file, and how profiles and item states count the different outcome
 * and status names. Each test instance works in its own temporary folder, created in the
 * constructor and deleted in Dispose. The UI language is set to English first because some results
 * are compared as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WindowsPrivacy.Core;
using Xunit;

// Several tests set the static L.Lang: run them one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlriNor.PrivacyProtector.Tests
{
    public class FoundationTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name gives every test instance a separate folder, so backup and lock files
        /// from one test never meet another's.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "appt_" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// xUnit builds a new instance for every test, so the language and the folder are set up
        /// again before each one.
        /// </summary>
        public FoundationTests() { L.Lang = "en"; Directory.CreateDirectory(_dir); }
        /// <summary>
        /// Cleanup errors are swallowed so that a folder which cannot be deleted does not turn a
        /// passed test into a failure.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        [Fact]
        public void JsonRoundTripKeepsTypesAndText()
        {
            // A fixed UTC instant with whole seconds, so that the written text can be parsed back
            // and compared exactly.
            var when = new DateTime(2026, 12, 10, 15, 4, 5, DateTimeKind.Utc);
            // The document covers an int and a number past the int range, a bool, a null, a string
            // with a quote, a backslash, a newline, a non-ASCII letter and a control character, a
            // DateTime, a string list, and a nested sorted dictionary holding a mixed list.
            var doc = new Dictionary<string, object>
            {
                { "small", 42 }, { "big", 5000000000L }, { "flag", true }, { "none", null },
                { "text", "quote \" slash \\ line\nä\u0001" }, { "when", when },
                { "list", new List<string> { "a", "b" } },
                { "nested", new SortedDictionary<string, object> { { "z", 1 }, { "a", new List<object> { 1, "x" } } } }
            };
            // The assertions below check that numbers keep their width (42 comes back as int,
            // while 5000000000 is above Int32.MaxValue 2147483647 and comes back as long), that
            // escapes survive, and that the DateTime comes back as text.
            var back = Json.ParseObject(Json.Write(doc));

            Assert.IsType<int>(back["small"]);
            Assert.IsType<long>(back["big"]);
            Assert.Equal(5000000000L, back["big"]);
            Assert.True(Json.Bool(back, "flag", false));
            Assert.Null(back["none"]);
            Assert.Equal("quote \" slash \\ line\nä\u0001", Json.Str(back, "text"));
            DateTime t;
            Assert.True(DateTime.TryParse(Json.Str(back, "when"), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out t));
            Assert.Equal(when, t);
            Assert.Equal(new[] { "a", "b" }, Json.StrList(back, "list"));
            var nested = Json.Obj(back, "nested");
            // The keys are expected in the order a, z, the order in which the SortedDictionary
            // wrote them.
            Assert.Equal(new[] { "a", "z" }, new List<string>(nested.Keys));
            Assert.Equal("x", Json.Arr(nested, "a")[1]);
            // Missing keys fall back: Int returns the given default 7 and Str returns null.
            Assert.Equal(7, Json.Int(back, "absent", 7));
            Assert.Null(Json.Str(back, "absent"));
        }

        /// <summary>
        /// Each case breaks the format in a different way: an unclosed object, text after the
        /// object, an array where an object is required, single quotes, and empty input.
        /// </summary>
        [Theory]
        [InlineData("{\"a\": 1")]
        [InlineData("{\"a\": 1} x")]
        [InlineData("[1, 2]")]
        [InlineData("{'a': 1}")]
        [InlineData("")]
        public void JsonRefusesMalformedText(string text)
        {
            // ThrowsAny also accepts types derived from FormatException.
            Assert.ThrowsAny<FormatException>(() => Json.ParseObject(text));
        }

        [Fact]
        public void LockFileIsExclusiveUntilDisposed()
        {
            string path = Path.Combine(_dir, "backup.lock");
            // The second attempt, with 200 ms, must give up and return null rather than throw
            // while the first handle is still held.
            var first = LockFile.TryAcquire(path, TimeSpan.FromSeconds(1));
            Assert.NotNull(first);
            Assert.Null(LockFile.TryAcquire(path, TimeSpan.FromMilliseconds(200)));
            // Disposing releases the lock, so a new attempt on the same path succeeds.
            first.Dispose();
            using (var again = LockFile.TryAcquire(path, TimeSpan.FromSeconds(1)))
                Assert.NotNull(again);
        }

        [Fact]
        public void BackupKeepsFirstOriginalAcrossSaveAndReload()
        {
            var store = new BackupStore(_dir);
            // RecordIfAbsent returns true only for the first entry under a key. The second call
            // returns false and must not overwrite, so the store keeps the value from before any
            // change.
            Assert.True(store.RecordIfAbsent("svc:DiagTrack", new BackupEntry { Existed = true, Kind = "service", Value = "Automatic" }));
            Assert.False(store.RecordIfAbsent("svc:DiagTrack", new BackupEntry { Existed = true, Kind = "service", Value = "Disabled" }));
            store.Save();

            // A new store on the same folder reads what Save wrote, which shows that the first
            // value reached the disk.
            var reloaded = new BackupStore(_dir);
            Assert.Equal("Automatic", reloaded.Get("svc:DiagTrack").Value);
        }

        [Fact]
        public void CorruptBackupIsMovedAsideByOpenSafe()
        {
            // A truncated JSON object is written as the backup file.
            File.WriteAllText(Path.Combine(_dir, "backup.json"), "{ \"entries\": ");
            string warning;
            // OpenSafe is expected to report the problem through the warning, rename the bad file
            // to a backup.json.broken_ name, and return an empty, writable store.
            var store = BackupStore.OpenSafe(_dir, out warning);

            Assert.NotNull(warning);
            Assert.False(store.ReadOnly);
            Assert.Equal(0, store.Count);
            Assert.Single(Directory.GetFiles(_dir, "backup.json.broken_*"));
        }

        // Success and "needs change" go by several names in the handlers; every consumer must see each one.
        [Fact]
        public void EverySpellingOfSuccessAndChangeCounts()
        {
            var item = new CatalogItem { Id = "x" };
            // The outcomes differ only in kind and all refer to the same item, so each assertion
            // isolates how one kind is counted.
            Func<OutcomeKind, ActionOutcome> o = k => new ActionOutcome { Item = item, Kind = k, Action = new ActionDef { Type = "service" } };
            // the service handler says Changed, the appx handler Done; the profile tests Applied
            var profile = new Profile();
            // With a Changed outcome next to an AlreadyOk one, the item is expected in Applied.
            profile.RecordApplied(new[] { o(OutcomeKind.Changed), o(OutcomeKind.AlreadyOk) }, "2026.12.1");
            Assert.Contains("x", profile.Applied);
            // A Done outcome in a revert takes the item out again.
            profile.RecordReverted(new[] { o(OutcomeKind.Done) });
            Assert.DoesNotContain("x", profile.Applied);
            var failed = new Profile();
            // One Failed outcome keeps the item out of Applied, even next to a Done outcome.
            failed.RecordApplied(new[] { o(OutcomeKind.Done), o(OutcomeKind.Failed) });
            Assert.Empty(failed.Applied);

            // a service or task set back (Unsafe) is a reverted item, not an unknown one
            var changed = new ActionState { Status = ActionStatus.Unsafe };
            Assert.True(changed.NeedsChange);
            // With the second argument true, one Unsafe action plus one Ok action is expected to
            // aggregate to Reverted.
            Assert.Equal(ItemStatus.Reverted, ItemState.Aggregate(new[] { changed, new ActionState { Status = ActionStatus.Ok } }, true));
        }
    }
}
