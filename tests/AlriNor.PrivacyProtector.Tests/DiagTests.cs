using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WindowsPrivacy.Core;
using Xunit;

namespace AlriNor.PrivacyProtector.Tests
{
    public class DiagTests : IDisposable
    {
        private const string PolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\DataCollection";
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "diag_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The policy paths are static; the originals are kept so Dispose can put them back for
        /// other tests.
        /// </summary>
        private readonly string _machinePol, _userPol;

        public DiagTests()
        {
            L.Lang = "en";
            Directory.CreateDirectory(_dir);
            _machinePol = Diagnoser.MachinePolPath;
            _userPol = Diagnoser.UserPolPath;
            // Point the policy files at the test folder; absent files mean "no local policy".
            Diagnoser.MachinePolPath = Path.Combine(_dir, "machine.pol");
            Diagnoser.UserPolPath = Path.Combine(_dir, "user.pol");
        }

        public void Dispose()
        {
            Diagnoser.MachinePolPath = _machinePol;
            Diagnoser.UserPolPath = _userPol;
            try { Directory.Delete(_dir, true); } catch { }
        }

        private Diagnoser NewDiag()
        {
            // An empty catalogue is enough: only the engine's Diagnoser is used.
            return new PrivacyEngine(new Catalog(), new EngineContext { Sys = SystemInfo.Synthetic(22631), DataDir = _dir }).Diag;
        }

        private static ActionDef Reg(string path, string name)
        {
            return new ActionDef { Type = "registry", Path = path, Name = name, Kind = "dword", Value = 0 };
        }

        private static ActionOutcome Outcome(ActionDef a, OutcomeKind kind)
        {
            return new ActionOutcome { Action = a, Kind = kind };
        }

        private static RegistryPol.Entry Entry(string key, string name, int dword)
        {
            // Type 4 is REG_DWORD, whose data is the 4 bytes BitConverter gives.
            return new RegistryPol.Entry { Key = key, ValueName = name, Type = 4, Data = BitConverter.GetBytes(dword) };
        }

        [Fact]
        public void LocalPolicyEntryOfTheValuesHiveIsFoundAndItsFixTakesOnlyItOut()
        {
            File.WriteAllBytes(Diagnoser.MachinePolPath, RegistryPol.Build(new[]
                { Entry(PolicyKey, "AllowTelemetry", 3), Entry(PolicyKey, "Other", 1) }));
            File.WriteAllBytes(Diagnoser.UserPolPath, RegistryPol.Build(new[]
                { new RegistryPol.Entry { Key = PolicyKey, ValueName = "**del.UserValue", Type = 1, Data = new byte[2] } }));
            var diag = NewDiag();
            var machine = Outcome(Reg(@"HKLM\" + PolicyKey, "AllowTelemetry"), OutcomeKind.Failed);

            // Of all findings exactly one offers a fix; "Other" in the same key must not give a
            // second.
            Finding f = Assert.Single(diag.Analyze(machine), x => x.Fix != null);
            Assert.Equal(FindingSeverity.Problem, f.Severity);
            Assert.True(f.FixNeedsRestart);
            // The same value under HKCU belongs to the user file, which does not set it.
            Assert.DoesNotContain(diag.Analyze(Outcome(Reg(@"HKCU\" + PolicyKey, "AllowTelemetry"), OutcomeKind.Failed)),
                x => x.Fix != null);
            // An explicit delete in the user file counts as setting the value back.
            Assert.Contains(diag.Analyze(Outcome(Reg(@"HKCU\" + PolicyKey, "UserValue"), OutcomeKind.NotPersisted)),
                x => x.FixNeedsRestart);

            f.Fix();
            // The fix removes only the matching entry; "Other" stays in the file.
            Assert.Equal("Other", Assert.Single(RegistryPol.Parse(File.ReadAllBytes(Diagnoser.MachinePolPath))).ValueName);
            // Once the entry is gone, the same outcome no longer offers a fix.
            Assert.DoesNotContain(diag.Analyze(machine), x => x.Fix != null);
        }

        [Fact]
        public void UcpdValueAndALaterRevertGiveTheirFindings()
        {
            var diag = NewDiag();
            var ucpd = Reg(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "TaskbarDa");
            // This value is recognised by name and gives the ucpd text even on a plain failure.
            Assert.Contains(diag.Analyze(Outcome(ucpd, OutcomeKind.Failed)), x => x.Text == L.T("intf.ucpd"));

            var value = Reg(@"HKCU\Software\AlriNorDiagTest", "Value");
            // A value set back after the apply gives one finding whose fix needs no restart.
            Finding watch = Assert.Single(diag.Analyze(Outcome(value, OutcomeKind.RevertedLater)));
            Assert.NotNull(watch.Fix);
            Assert.False(watch.FixNeedsRestart);
            // Only a value set back later is watched; a plain failure and a service have no cause here.
            Assert.Empty(diag.Analyze(Outcome(value, OutcomeKind.Failed)));
            Assert.Empty(diag.Analyze(Outcome(new ActionDef { Type = "service", Name = "DiagTrack", Start = "Disabled" },
                OutcomeKind.RevertedLater)));
        }

        [Fact]
        public void PreflightGivesTheEditionNoteAndTheActionsThatCannotBeJudged()
        {
            var ok = Reg(@"HKLM\SOFTWARE\AlriNorDiagTest", "Ok");
            var broken = Reg(@"HKLM\SOFTWARE\AlriNorDiagTest", "Broken");
            var na = new ActionDef { Type = "service", Name = "NoSuchService", Start = "Disabled" };
            var item = new CatalogItem
            {
                Id = "diag.test", EditionsFull = new List<string> { "Enterprise" },
                EditionNote = new LocalizedText { { "en", "Full effect on Enterprise only." } },
                Actions = { ok, broken, na }
            };
            var state = new ItemState
            {
                Item = item,
                Actions =
                {
                    new ActionState { Action = ok, Status = ActionStatus.Ok },
                    new ActionState { Action = broken, Status = ActionStatus.Error, Detail = "Access is denied." },
                    new ActionState { Action = na, Status = ActionStatus.NotApplicable, Detail = "not installed" }
                }
            };

            var pre = NewDiag().Preflight(item, state);
            Assert.Contains(pre, x => x.Text == "Full effect on Enterprise only.");
            Assert.Contains(pre, x => x.Severity == FindingSeverity.Problem && x.Text.Contains("Access is denied."));
            // An action that does not apply is reported as info and names what it concerns.
            Assert.Contains(pre, x => x.Severity == FindingSeverity.Info && x.Text.Contains("NoSuchService"));
            // Actions that are Ok give no finding at all.
            Assert.DoesNotContain(pre, x => x.Text.Contains(ok.Describe()));

            // Synthetic is a Professional edition: no note there.
            item.EditionsFull = new List<string> { "Professional" };
            Assert.DoesNotContain(NewDiag().Preflight(item, state), x => x.Text == "Full effect on Enterprise only.");
        }

        [Fact]
        public void LeftoverRemovalTouchesOnlyWhatTheScanListed()
        {
            var env = new EnvironmentFindings();
            env.Findings.Add(new Finding { Severity = FindingSeverity.Warning, Text = "left behind",
                LeftoverNames = new List<string> { "AlriNorDiagLeftover" } });
            var log = new Logger(null);
            var lines = new List<string>();
            log.Line += (lvl, t) => lines.Add(t);

            // A name the scan did not list is refused as a whole (exit code 2) and the log says
            // which one.
            Assert.Equal(2, Leftovers.Remove(env, new List<string> { "WinDefend" }, _dir, log).ExitCode);
            Assert.Contains(lines, t => t.Contains("WinDefend"));
            // A listed leftover whose key cannot be saved is not removed: the removal fails.
            Assert.Equal(1, Leftovers.Remove(env, new List<string> { "alrinordiagleftover" }, _dir, log).ExitCode);
            // Nothing is written to a leftovers folder when the removal fails.
            Assert.False(Directory.Exists(Path.Combine(_dir, "leftovers")));
        }
    }
}
