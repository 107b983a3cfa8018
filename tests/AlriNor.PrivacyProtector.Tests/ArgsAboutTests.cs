using System.Collections.Generic;
using WindowsPrivacy;
using WindowsPrivacy.Core;
using Xunit;

namespace AlriNor.PrivacyProtector.Tests
{
    public class ArgsAboutTests
    {
        const string Sid = "S-1-5-21-1000-1000-1000-1001";
        const string Sel = @"C:\Users\x\AppData\Local\Temp\AlriNor_PrivacyProtector_selection_0123456789abcdef0123456789abcdef.json";

        // The tokens Windows hands over for the command lines the program builds for itself.
        [Fact]
        public void ParsesTheProgramsOwnCommandLines()
        {
            // A GUI command line: Command stays null and no token is an error.
            var simple = new Args(new[] { "/ui", "simple", "/simpleaction", "apply:basic", "/targetsid", Sid, "/lang", "cs", "/langchosen", "/selection", Sel });
            Assert.Empty(simple.Errors);
            Assert.False(simple.IsCli);
            Assert.Null(simple.Command);
            Assert.Equal("simple", simple.Get("ui"));
            Assert.Equal("apply:basic", simple.Get("simpleaction"));
            Assert.Equal(Sid, simple.Get("targetsid"));
            Assert.Equal("cs", simple.Get("lang"));
            // langchosen takes no value.
            Assert.True(simple.Has("langchosen"));
            Assert.Equal(Sel, simple.Get("selection"));

            var advanced = new Args(new[] { "/ui", "advanced", "/selection", Sel, "/targetsid", Sid, "/lang", "en" });
            Assert.Empty(advanced.Errors);
            Assert.Equal("advanced", advanced.Get("ui"));
            Assert.Equal(Sel, advanced.Get("selection"));
            Assert.False(advanced.Has("langchosen"));

            // The form OpenArguments builds: the comma list arrives as one value.
            var expert = new Args(new[] { "/ui", "expert", "/only", "telemetry-off,ads-id" });
            Assert.Empty(expert.Errors);
            Assert.False(expert.IsCli);
            Assert.Equal("telemetry-off,ads-id", expert.Get("only"));

            // removeleftover is the command and carries the names as its value
            var leftover = new Args(new[] { "/removeleftover", "AscService,IObitUnSvr", "/lang", "cs" });
            Assert.Empty(leftover.Errors);
            Assert.True(leftover.IsCli);
            Assert.Equal("removeleftover", leftover.Command);
            Assert.Equal("AscService,IObitUnSvr", leftover.Get("removeleftover"));

            // "/lang none" is what the scheduled task passes, and it is kept as the value "none".
            var watch = new Args(new[] { "/watch", "/mode", "notify", "/lang", "none" });
            Assert.Empty(watch.Errors);
            Assert.Equal("watch", watch.Command);
            Assert.Equal("notify", watch.Get("mode"));
            Assert.Equal("none", watch.Get("lang"));
        }

        [Fact]
        public void ReadsCommandsAndOptionsInEveryPrefixForm()
        {
            // Command and option names match regardless of case and come back in lower case. An
            // absent option reads as null.
            var check = new Args(new[] { "/CHECK", "/preset", "basic", "/report", "r.txt" });
            Assert.Empty(check.Errors);
            Assert.Equal("check", check.Command);
            Assert.Equal("basic", check.Get("preset"));
            Assert.Equal("r.txt", check.Get("report"));
            Assert.Null(check.Get("profile"));

            // A bare first word is the command. The /, - and -- prefixes are all accepted.
            var dashed = new Args(new[] { "apply", "--all", "--Lang", "cs", "-norestorepoint" });
            Assert.Empty(dashed.Errors);
            Assert.Equal("apply", dashed.Command);
            Assert.True(dashed.Has("all") && dashed.Has("norestorepoint"));
            Assert.Equal("cs", dashed.Get("lang"));

            // /? and /help start the console side; next to a command they are flags, not a second command
            Assert.Equal("?", new Args(new[] { "/?" }).Command);
            var helped = new Args(new[] { "/list", "--help" });
            Assert.Empty(helped.Errors);
            Assert.Equal("list", helped.Command);
            Assert.True(helped.Has("help"));
        }

        [Fact]
        public void CollectsWhatItDoesNotUnderstand()
        {
            var unknown = new Args(new[] { "/check", "/bogus" });
            // Unknown options are reported as typed, prefix included.
            Assert.Equal(new[] { "/bogus" }, unknown.Errors);

            // a missing value: at the end, or an option word where the value should be
            var noValue = new Args(new[] { "/check", "/report" });
            Assert.Equal(new[] { "/report" }, noValue.Errors);
            Assert.False(noValue.Has("report"));
            // An option word after /targetsid is not taken as its value, and "/lang cs" is still
            // read.
            var swallowed = new Args(new[] { "/ui", "simple", "/targetsid", "/lang", "cs" });
            Assert.Equal(new[] { "/targetsid" }, swallowed.Errors);
            Assert.Null(swallowed.Get("targetsid"));
            Assert.Equal("cs", swallowed.Get("lang"));

            // The first command wins; a second one is an error.
            var twoCommands = new Args(new[] { "/check", "/apply" });
            Assert.Equal("check", twoCommands.Command);
            Assert.Equal(new[] { "/apply" }, twoCommands.Errors);

            // a bare word counts as the command only in first place
            var stray = new Args(new[] { "/check", "apply", "x" });
            Assert.Equal(new[] { "apply", "x" }, stray.Errors);
            var guiStray = new Args(new[] { "/ui", "simple", "oops" });
            Assert.False(guiStray.IsCli);
            Assert.Equal(new[] { "oops" }, guiStray.Errors);
        }

        [Fact]
        public void PresetOfMatchesOnlyTheApplicableItemsOfAPreset()
        {
            var catalog = new Catalog
            {
                Items = new List<CatalogItem>
                {
                    Item("a", null, "basic", "recommended", "maximum"),
                    Item("b", null, "recommended", "maximum"),
                    Item("c", null, "maximum"),
                    Item("w11", "win11", "basic", "recommended", "maximum"),   // not on Windows 10
                }
            };
            // win10 is built from 19045; 26100 is the Windows 11 case below.
            var win10 = SystemInfo.Synthetic(19045);

            // Ids match regardless of case. Unknown ids such as "gone" are ignored, and so are
            // items that do not apply, such as w11 on Windows 10.
            Assert.Equal("basic", Cli.PresetOf(catalog, win10, new[] { "A" }));
            Assert.Equal("recommended", Cli.PresetOf(catalog, win10, new[] { "a", "b", "gone" }));
            Assert.Equal("maximum", Cli.PresetOf(catalog, win10, new[] { "c", "b", "a", "w11" }));
            // a and c together match no preset exactly.
            Assert.Equal("custom", Cli.PresetOf(catalog, win10, new[] { "a", "c" }));
            // on Windows 11 the basic preset needs its Windows 11 item as well
            Assert.Equal("custom", Cli.PresetOf(catalog, SystemInfo.Synthetic(26100), new[] { "a" }));
        }

        [Fact]
        public void AboutNamesBothVersionsAndTheBindingNoteOnlyOutsideCzech()
        {
            try
            {
                // L.Lang is static, so the finally block restores it for later tests.
                L.Lang = "en";
                string text = AboutInfo.CliText("2031.7");
                Assert.Contains(Report.Version, text);
                Assert.Contains("2031.7", text);
                Assert.Contains("AlriNor Privacy Protector", text);
                foreach (string key in AboutInfo.LicenseKeys) Assert.Contains(L.T(key), text);
                Assert.NotNull(AboutInfo.BindingNote);
                Assert.Contains(AboutInfo.BindingNote, text);

                L.Lang = "cs";
                Assert.Null(AboutInfo.BindingNote);
                Assert.Contains("2031.7", AboutInfo.VersionLine("2031.7"));
            }
            finally { L.Lang = "en"; }   // reading the OS default would need Windows
        }

        static CatalogItem Item(string id, string os, params string[] presets)
        {
            return new CatalogItem { Id = id, Os = os, Presets = new List<string>(presets) };
        }
    }
}
