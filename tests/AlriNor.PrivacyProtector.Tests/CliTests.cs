using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using WindowsPrivacy;
using WindowsPrivacy.Core;
using Xunit;

namespace AlriNor.PrivacyProtector.Tests
{
    // The command line as Cli dispatches it, and the detection report of `check`.
    public class CliTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty folder; the
        /// Guid keeps reruns from meeting an earlier run's files.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "cli_" + Guid.NewGuid().ToString("N"));

        public CliTests() { L.Lang = "en"; Directory.CreateDirectory(_dir); }
        /// <summary>
        /// A folder that cannot be deleted is left behind rather than failing the test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        // Help, arguments it does not understand and a language it does not have.
        [Fact]
        public void HelpBadArgumentsAndLanguageChoice()
        {
            try
            {
                List<string> help = RunCli(out int rc, "/?");
                Assert.Equal(0, rc);
                Assert.Contains(L.F("cli.languages", "cs (Čeština), en (English)"), help);

                List<string> bad = RunCli(out rc, "/check", "/frobnicate");
                Assert.Equal(2, rc);
                Assert.Equal(L.F("cli.badArgs", "/frobnicate"), bad[0]);
                // After the error line the usage text follows, so the first help line must appear
                // in the same output.
                Assert.Contains(help[0], bad);

                List<string> unknown = RunCli(out rc, "/list", "/lang", "xx");
                Assert.Equal(2, rc);
                // The second argument is empty, so only the text up to the list of available
                // languages is compared.
                Assert.StartsWith(L.F("cli.unknownLang", "xx", ""), unknown.Single());

                // The language step as Program.Main takes it before Cli.Run.
                string chosenLang = L.Resolve("cs-CZ");
                // A tag Resolve does not know gives null, and the current language then stays;
                // "cs-CZ" has to reach "cs" for the Czech assertions below.
                if (chosenLang != null) L.Lang = chosenLang;
                string about = string.Join("\n", RunCli(out rc, "/about", "/lang", "cs-CZ"));
                Assert.Equal(0, rc);
                Assert.Contains(L.In("cs", "about.license1"), about);
                Assert.DoesNotContain(L.In("en", "about.license1"), about);
            }
            finally { L.Lang = "en"; }
        }

        // `check`: each item with its status, what differs for the ones not in effect, and the environment notes.
        [Fact]
        public void CheckReportShowsStatusesAndWhatDiffers()
        {
            string hosts = Path.Combine(_dir, "hosts");
            File.WriteAllText(hosts, "0.0.0.0 mine.example\r\n");
            string json = "{\"version\":\"2026.11.3\",\"categories\":[{\"id\":\"t\",\"name\":{\"en\":\"Tracking\",\"cs\":\"T\"}}],\"items\":["
                + "{\"id\":\"own\",\"category\":\"t\",\"name\":{\"en\":\"Own\",\"cs\":\"O\"},\"desc\":{\"en\":\"D\",\"cs\":\"D\"},"
                + "\"actions\":[{\"type\":\"hosts\",\"domains\":[\"mine.example\"]}]},"
                + "{\"id\":\"new\",\"category\":\"t\",\"name\":{\"en\":\"New\",\"cs\":\"N\"},\"desc\":{\"en\":\"D\",\"cs\":\"D\"},"
                + "\"actions\":[{\"type\":\"hosts\",\"domains\":[\"a.example\"]}]}]}";
            Catalog cat = CatalogLoader.Parse(json);
            SystemInfo sys = SystemInfo.Synthetic(22631);
            var engine = new PrivacyEngine(cat, new EngineContext { Sys = sys, Backup = new BackupStore(_dir), HostsPath = hosts, DataDir = _dir });

            List<ItemState> states = engine.Detect(cat.Items, null);
            string report = Report.Build(cat, sys, states, null, new[] { new Finding { Severity = FindingSeverity.Problem, Text = "Tool found" } });

            Assert.Contains("--- Tracking ---", report);
            Assert.Contains("[" + L.T("st.applied") + "] Own", report);
            Assert.Contains("[" + L.T("st.notApplied") + "] New", report);
            // The report keeps "domains" even for a count of one; the text is matched literally.
            Assert.Contains("hosts: 1 domains  →  " + L.T("ast.missing"), report);
            Assert.Contains("  - Tool found", report);
            // "own" only lists a domain the hosts file already blocks, so every one of its actions
            // counts as in effect.
            Assert.DoesNotContain(states, s => s.Item.Id == "own" && s.Actions.Any(a => !a.IsOk));
        }

        // `list` prints one aligned line per item and `validate` accepts catalogue and translations, as Cli runs them.
        [Fact]
        public void ListAndValidateCommandsPrintTheCatalogue()
        {
            try
            {
                List<string> list = RunCli(out int listRc, "/list", "/lang", "en");
                Assert.Equal(0, listRc);
                Catalog cat = CatalogLoader.LoadEmbedded();
                Assert.Equal(cat.Items.Count, list.Count);
                // Fixed columns: the id is padded to 26 characters, the flags to 6 and the risk to
                // 13, so the name starts at index 45.
                Assert.Contains("telemetry-minimum         BRM   safe         Send as little diagnostic data as possible", list);
                Assert.Contains("telemetry-hosts           --ME  limits       Block telemetry servers in the hosts file", list);
                // "irreversible" is the longest risk and leaves one space before the name.
                Assert.Contains("remove-news               ---   irreversible News", list);
                for (int i = 0; i < list.Count; i++)   // ids and risks fit their columns
                {
                    Assert.StartsWith(cat.Items[i].Id + " ", list[i]);
                    // Depends on the column widths above; a longer id or risk shifts the name and
                    // fails here.
                    Assert.Equal(cat.Items[i].Name.Get("en"), list[i].Substring(45));
                }

                List<string> validate = RunCli(out int validateRc, "/validate", "/lang", "en");
                Assert.Equal(0, validateRc);
                Assert.Equal("Catalog " + cat.Version + ": OK, " + list.Count + " items", validate.Single());
            }
            finally { L.Lang = "en"; }
        }

        // Cli.Run needs a Windows console, so the command itself is run on a StringWriter.
        static List<string> RunCli(out int rc, params string[] args)
        {
            // RunCommand is private static and found by name, so renaming it or changing its
            // (Args, TextWriter) → int signature breaks every Cli test.
            MethodInfo run = typeof(Cli).GetMethod("RunCommand", BindingFlags.NonPublic | BindingFlags.Static);
            var o = new StringWriter();
            rc = (int)run.Invoke(null, new object[] { new Args(args), o });
            // Blank lines are dropped, so `list` gives exactly one entry per catalogue item only
            // while it prints no header.
            return o.ToString().Split(new[] { o.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

    }
}
