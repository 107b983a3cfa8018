/*
 * Tests the periodic watch. WatchState decides on each run which reverted items to fix again,
 * which to announce, and when repeated reversions mark an item unstable; it also saves to a file,
 * reconciles with the profile and resets after a reapply. BeginRun takes the ids found reverted,
 * the ids found holding and the run time, and returns a plan. AfterFix takes the fix outcomes and
 * returns the ids that just became unstable. Further tests cover the per-user language value in
 * the registry and the WatchRunner helpers that turn a plan into balloon and report text, pick the
 * window's arguments, filter the items still reverted and shorten balloon text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using WindowsPrivacy;
using WindowsPrivacy.Core;
using Xunit;

namespace AlriNor.PrivacyProtector.Tests
{
    public class WatchTests : IDisposable
    {
        /// <summary>
        /// The per-instance folder holds the watch state file for the file tests.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "appw_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A fixed local time; each test steps forward from it with AddDays so that runs have
        /// increasing times.
        /// </summary>
        private static readonly DateTime Week1 = new DateTime(2026, 3, 2, 12, 0, 0, DateTimeKind.Local);

        public WatchTests() { L.Lang = "en"; Directory.CreateDirectory(_dir); }
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        private static List<string> Ids(params string[] ids) { return ids.ToList(); }

        /// <summary>
        /// Three items with presets. a and c are in basic, b only in maximum, and the names Alpha,
        /// Beta and Gamma appear in the built messages.
        /// </summary>
        private static Catalog TestCatalog()
        {
            return CatalogLoader.Parse(@"{ ""version"": ""t1"", ""items"": [
                { ""id"": ""a"", ""name"": { ""en"": ""Alpha"" }, ""presets"": [""basic"", ""recommended"", ""maximum""] },
                { ""id"": ""b"", ""name"": { ""en"": ""Beta"" }, ""presets"": [""maximum""] },
                { ""id"": ""c"", ""name"": { ""en"": ""Gamma"" }, ""presets"": [""basic""] } ] }");
        }

        [Fact]
        public void ReversionsAreAnnouncedOnceAndRepeatedOnesMakeTheItemUnstable()
        {
            var s = new WatchState();
            // First time a is found reverted: it is both fixed and announced.
            var p = s.BeginRun(Ids("a"), Ids(), Week1);
            Assert.Equal(Ids("a"), p.ToFix);
            Assert.Equal(Ids("a"), p.ToNotify);

            // still the same reversion a week later: fixed again, not announced again
            p = s.BeginRun(Ids("a"), Ids(), Week1.AddDays(7));
            Assert.Equal(Ids("a"), p.ToFix);
            Assert.Empty(p.ToNotify);

            // set again and changed back once more: a new reversion, announced again
            s.BeginRun(Ids(), Ids("a"), Week1.AddDays(14));
            // Because the previous run saw a holding, this is a second reversion and is announced
            // again.
            p = s.BeginRun(Ids("a"), Ids(), Week1.AddDays(21));
            Assert.Equal(Ids("a"), p.ToNotify);
            Assert.Empty(p.NewlyUnstable);

            for (int n = 3; n < WatchState.UnstableAfter; n++)
            {
                s.BeginRun(Ids(), Ids("a"), Week1.AddDays(7 * 2 * n));
                s.BeginRun(Ids("a"), Ids(), Week1.AddDays(7 * 2 * n + 7));
            }
            s.BeginRun(Ids(), Ids("a"), Week1.AddDays(100));
            p = s.BeginRun(Ids("a"), Ids(), Week1.AddDays(107));
            // Once an item is unstable it is listed, but it is neither fixed nor announced.
            Assert.Equal(Ids("a"), p.NewlyUnstable);
            Assert.Equal(Ids("a"), p.Unstable);
            Assert.Empty(p.ToFix);
            Assert.Empty(p.ToNotify);

            // reported, never fixed for ever, and "newly" only once
            p = s.BeginRun(Ids("a"), Ids(), Week1.AddDays(114));
            // NewlyUnstable reports an item only on the run where it crosses the limit.
            Assert.Empty(p.NewlyUnstable);
            Assert.Equal(Ids("a"), p.Unstable);
            Assert.Empty(p.ToFix);
            Assert.Equal(Ids("a"), s.UnstableIds());
        }

        [Fact]
        public void AfterFixEndsTheReversionOrCountsAFixThatDidNotHold()
        {
            var cat = TestCatalog();
            var s = new WatchState();
            // Each outcome refers to a real catalogue item, looked up by id.
            Func<string, OutcomeKind, ActionOutcome> outcome = (id, kind) => new ActionOutcome { Item = cat.Find(id), Kind = kind };

            s.BeginRun(Ids("a", "b"), Ids(), Week1);
            // A Done outcome ends a's reversion; a Failed outcome for b does not.
            var made = s.AfterFix(new List<ActionOutcome> { outcome("a", OutcomeKind.Done), outcome("b", OutcomeKind.Failed) });
            Assert.Empty(made);
            // a was fixed, so its next reversion is new; b still waits for its fix
            var p = s.BeginRun(Ids("a", "b"), Ids(), Week1.AddDays(7));
            Assert.Equal(Ids("a"), p.ToNotify);
            Assert.Equal(Ids("a", "b"), p.ToFix);

            // Each RevertedLater outcome counts a fix that did not hold.
            for (int n = 2; n < WatchState.UnstableAfter; n++)
                Assert.Empty(s.AfterFix(new List<ActionOutcome> { outcome("b", OutcomeKind.RevertedLater) }));
            // A NotPersisted outcome counts as well, so b becomes unstable in this batch even with
            // a Done outcome for b next to it.
            made = s.AfterFix(new List<ActionOutcome> { outcome("b", OutcomeKind.Done), outcome("b", OutcomeKind.NotPersisted) });
            Assert.Equal(Ids("b"), made);
            Assert.Equal(Ids("b"), s.UnstableIds());
        }

        [Fact]
        public void SavedStateComesBackAndReapplyResetsTheCounter()
        {
            var path = WatchState.DefaultPath(_dir);
            var s = new WatchState { Holding = Ids("a", "c") };
            s.BeginRun(Ids("a"), Ids(), Week1);
            // Each pair reverts b once more at the same time, so after UnstableAfter reversions b
            // is unstable.
            for (int n = 0; n < WatchState.UnstableAfter; n++)
            {
                s.BeginRun(Ids(), Ids("b"), Week1.AddDays(n));
                s.BeginRun(Ids("b"), Ids(), Week1.AddDays(n));
            }
            s.BeginRun(Ids("c"), Ids(), Week1);
            // A Logger built with null is enough for a save that is expected to succeed.
            s.TrySave(path, new Logger(null));

            string problem;
            // Load is expected to leave problem null when the file reads cleanly.
            var back = WatchState.Load(path, out problem, null);
            Assert.Null(problem);
            Assert.Equal(Ids("a", "c"), back.Holding);
            Assert.Equal(Ids("b"), back.UnstableIds());
            var p = back.BeginRun(Ids("a", "b"), Ids(), Week1.AddDays(7));
            Assert.Empty(p.ToNotify);                        // a: pending and announced before
            Assert.Equal(Ids("b"), p.Unstable);

            // deselected items are forgotten
            back.Reconcile(new Profile { Selected = Ids("a", "b") });
            // Reconcile drops c because the profile no longer selects it.
            Assert.Equal(Ids("a"), back.Holding);
            back.TrySave(path, null);

            // ReappliedInFile clears the unstable mark and the counters for the given ids in the
            // saved file, so the next run announces a and b as new reversions.
            WatchState.ReappliedInFile(_dir, Ids("a", "b"), new Logger(null), null);
            var reset = WatchState.Load(path, out problem, null);
            Assert.Empty(reset.UnstableIds());
            p = reset.BeginRun(Ids("a", "b"), Ids(), Week1.AddDays(14));
            Assert.Equal(Ids("a", "b"), p.ToNotify);
            Assert.Empty(p.NewlyUnstable);

            // Delete removes the state file.
            WatchState.Delete(_dir, null);
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void AnUnreadableFileIsReportedStartsEmptyAndIsNotRewrittenByAReset()
        {
            var path = WatchState.DefaultPath(_dir);
            string problem;
            // A missing file is not a problem: the state starts empty and problem stays null.
            Assert.Empty(WatchState.Load(path, out problem, null).UnstableIds());
            Assert.Null(problem);

            // A truncated JSON file that cannot be parsed.
            File.WriteAllText(path, "{\"items\": {\"a\": {\"unstable\": tru");
            var s = WatchState.Load(path, out problem, null);
            Assert.NotNull(problem);
            Assert.Empty(s.UnstableIds());
            // The unreadable file yields an empty state, so a is announced as a new reversion.
            Assert.Equal(Ids("a"), s.BeginRun(Ids("a"), Ids(), Week1).ToNotify);

            var warned = new List<string>();
            var log = new Logger(null);
            // Every log line is captured so that the warning can be counted.
            log.Line += (level, text) => warned.Add(text);
            // Resetting with an unreadable file logs exactly one warning and leaves the file's
            // text untouched.
            WatchState.ReappliedInFile(_dir, Ids("a"), log, null);
            Assert.Single(warned);
            Assert.Equal("{\"items\": {\"a\": {\"unstable\": tru", File.ReadAllText(path));
        }

        [Fact]
        public void LanguageIsKeptPerTargetUserInTheRegistry()
        {
            const string sub = @"Software\AlriNor\PrivacyProtector";
            var me = SystemInfo.Synthetic(22631);
            // A second synthetic system, whose TargetUserSid is set through reflection to a random
            // SID from 5000 to 9998 so that it is unlikely to meet a real profile key.
            var other = SystemInfo.Synthetic(22631);
            var otherSid = "S-1-5-21-1000-1000-1000-" + new Random().Next(5000, 9999);
            typeof(SystemInfo).GetProperty("TargetUserSid").SetValue(other, otherSid);
            // The current user's value is saved so that the finally block can put it back.
            string before = UserPrefs.GetLang(null);
            try
            {
                // For the first synthetic system the value is expected where GetLang(null) reads
                // it.
                Assert.True(UserPrefs.SetLang(me, "cs"));
                Assert.Equal("cs", UserPrefs.GetLang(null));
                Assert.Null(UserPrefs.GetLang(other));
                Assert.True(UserPrefs.SetLang(other, "en"));
                Assert.Equal("en", UserPrefs.GetLang(other));
                Assert.Equal("cs", UserPrefs.GetLang(me));
                // For the other system the value lands under HKU\<SID>\ plus the same subkey.
                using (var key = Registry.Users.OpenSubKey(otherSid + "\\" + sub))
                    Assert.Equal("en", key.GetValue("Lang"));
            }
            finally
            {
                // The whole key for the made-up SID is removed, not just the value.
                try { Registry.Users.DeleteSubKeyTree(otherSid, false); } catch { }
                // If no value existed before, the one the test wrote is deleted instead.
                if (before != null) UserPrefs.SetLang(null, before);
                else using (var key = Registry.CurrentUser.OpenSubKey(sub, true)) key?.DeleteValue("Lang", false);
            }
        }

        [Fact]
        public void WatchRunnerComposesTheBalloonFromThePlan()
        {
            var cat = TestCatalog();
            var s = new WatchState();
            // UnstableAfter-1 reversions of c, so the run below adds the one that makes c newly
            // unstable.
            for (int n = 1; n < WatchState.UnstableAfter; n++)
            {
                s.BeginRun(Ids("c"), Ids(), Week1);
                s.BeginRun(Ids(), Ids("c"), Week1);
            }
            // a and b are reverted for the first time and so are announced; c crosses the limit.
            var plan = s.BeginRun(Ids("a", "b", "c"), Ids(), Week1.AddDays(7));

            List<string> report;
            // With false, the balloon gets a count message for the two changed items plus the
            // unstable message, and the report lists names joined with ", ".
            var notify = WatchRunner.BuildMessages(cat, plan, false, out report);
            Assert.Equal(new[] { L.F("watch.changedN", 2), WatchRunner.UnstableMessage(cat, Ids("c"), false) }, notify);
            Assert.Equal(new[] { L.F("watch.changedList", "Alpha, Beta"), L.F("watch.reportUnstable", "Gamma") }, report);
            // With true, only the unstable message is expected.
            var fix = WatchRunner.BuildMessages(cat, plan, true, out report);
            Assert.Equal(new[] { WatchRunner.UnstableMessage(cat, Ids("c"), true) }, fix);

            // the window opens simple when every item shown belongs to the chosen level
            var sys = SystemInfo.Synthetic(22631);
            var profile = new Profile { SimpleLevel = "basic" };
            // a and c both belong to the basic preset, so the window opens simple. b does not, so
            // the plan's a,b list opens the expert view with /only.
            Assert.Equal("/ui simple", WatchRunner.OpenArguments(cat, sys, profile, Ids("a", "c")));
            Assert.Equal("/ui expert /only a,b", WatchRunner.OpenArguments(cat, sys, profile, plan.ToFix));
            // Without a SimpleLevel the expert view is always chosen.
            profile.SimpleLevel = null;
            Assert.Equal("/ui expert /only a", WatchRunner.OpenArguments(cat, sys, profile, Ids("a")));

            // after a fix only what is still not applied is shown
            var states = new List<ItemState> {
                new ItemState { Item = cat.Find("a"), Status = ItemStatus.Applied },
                new ItemState { Item = cat.Find("b"), Status = ItemStatus.Reverted },
                new ItemState { Item = cat.Find("c"), Status = ItemStatus.NotApplicable } };
            // With false every given id is returned. With true only b remains, since a is Applied
            // and c is NotApplicable.
            Assert.Equal(Ids("a", "b", "c"), WatchRunner.StillReverted(states, Ids("a", "b", "c"), false));
            Assert.Equal(Ids("b"), WatchRunner.StillReverted(states, Ids("a", "b", "c"), true));

            Assert.Equal("short", WatchRunner.FitBalloon("short"));
            var words = string.Join(" ", Enumerable.Repeat("changed", 60));
            // Sixty words are far over the limit; the text is cut at a word boundary and ends with
            // " …".
            var fitted = WatchRunner.FitBalloon(words);
            Assert.True(fitted.Length <= 250);
            Assert.EndsWith("changed …", fitted);
            var unbroken = WatchRunner.FitBalloon(new string('x', 300));
            // With no space to cut at, the text is cut hard: 248 x's plus " …" make exactly 250
            // characters.
            Assert.Equal(new string('x', 248) + " …", unbroken);
        }
    }
}
