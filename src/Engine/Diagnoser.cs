using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace WindowsPrivacy.Core
{
    /// <summary>Explains why a change fails or does not stick, and offers a fix where one exists.</summary>
    public class Diagnoser
    {
        // How long a fix watches a value that keeps being set back.
        private const int WatchSeconds = 120;

        // Settable so tests can point at their own Registry.pol files.
        internal static string MachinePolPath { get; set; } = RegistryPol.MachinePolPath;
        internal static string UserPolPath { get; set; } = RegistryPol.UserPolPath;

        private readonly EngineContext _ctx;
        private readonly object _envLock = new object();
        private EnvironmentFindings _env;

        public Diagnoser(EngineContext ctx)
        {
            _ctx = ctx;
        }

        /// <summary>The machine scan, made once and kept until <see cref="ResetEnvironment"/>.</summary>
        public EnvironmentFindings Environment
        {
            get { lock (_envLock) return _env ?? (_env = EnvironmentScan.Scan(_ctx.Sys)); }
        }

        public void ResetEnvironment()
        {
            lock (_envLock) _env = null;
        }

        /// <summary>Findings for a problem outcome of an apply.</summary>
        public List<Finding> Analyze(ActionOutcome outcome)
        {
            var list = Check(outcome.Action);
            if (outcome.Kind == OutcomeKind.RevertedLater && outcome.Action.Type == ActionTypes.Registry)
                list.Add(WatchFinding(outcome.Action));
            list.AddRange(Interfering());
            return list;
        }

        /// <summary>The same checks before anything changes, plus the edition and the actions
        /// that cannot be judged in <paramref name="state"/>.</summary>
        public List<Finding> Preflight(CatalogItem item, ItemState state)
        {
            var list = new List<Finding>();
            if (!_ctx.Sys.EditionHasFullEffect(item))
                list.Add(new Finding { Severity = FindingSeverity.Info,
                    Text = item.EditionNote?.Get(L.Lang) ?? L.F("diag.edition", _ctx.Sys.ProductName) });
            foreach (var a in item.Actions)
                list.AddRange(Check(a));
            foreach (var s in state?.Actions ?? new List<ActionState>())
            {
                if (s.Status != ActionStatus.NotApplicable && s.Status != ActionStatus.Unknown
                    && s.Status != ActionStatus.Error) continue;
                list.Add(new Finding
                {
                    Severity = s.Status == ActionStatus.Error ? FindingSeverity.Problem
                             : s.Status == ActionStatus.Unknown ? FindingSeverity.Warning : FindingSeverity.Info,
                    Text = L.Label(s.Action.Describe(), s.Detail ?? Report.ActionStatusText(s.Status))
                });
            }
            list.AddRange(Interfering());
            return list;
        }

        // Causes that belong to the action itself: a local policy entry, a value Windows protects.
        private List<Finding> Check(ActionDef a)
        {
            var list = new List<Finding>();
            if (a.Type != ActionTypes.Registry) return list;
            Finding pol = PolicyFinding(a);
            if (pol != null) list.Add(pol);
            if (PrivacyEngine.IsUcpdProtected(a))
                list.Add(new Finding { Severity = FindingSeverity.Problem, Text = L.T("intf.ucpd") });
            return list;
        }

        // Managed machine and tuning tools still installed; leftovers cannot run, so they are not a cause.
        private IEnumerable<Finding> Interfering()
        {
            return Environment.Findings.Where(f => f.LeftoverNames == null);
        }

        private static Finding PolicyFinding(ActionDef a)
        {
            RegistryHive hive;
            string sub;
            if (!RegistryPath.TryParse(a.Path, out hive, out sub)) return null;
            if (hive == RegistryHive.Users)
            {
                // HKU\<sid>\... is a user's own hive: the user policy file holds it without the SID.
                int cut = sub.IndexOf('\\');
                if (cut < 0) return null;
                sub = sub.Substring(cut + 1);
            }
            string file = hive == RegistryHive.LocalMachine ? MachinePolPath : UserPolPath;
            RegistryPol.Entry e = RegistryPol.Find(file, sub, a.Name);
            if (e == null) return null;
            bool deletes = e.ValueName.StartsWith("**del.", StringComparison.OrdinalIgnoreCase);
            return new Finding
            {
                Severity = FindingSeverity.Problem,
                Text = L.F("diag.policy", a.Path + "\\" + a.Name, deletes ? L.T("val.missing") : e.DataAsString()),
                FixLabel = L.T("diag.policyFix"),
                FixNeedsRestart = true,
                Fix = () => RemoveFromPolicy(file, sub, a.Name)
            };
        }

        // Takes the value (and its explicit delete) out of the policy file, keeping every other entry.
        private static string RemoveFromPolicy(string file, string subKey, string name)
        {
            var entries = RegistryPol.Parse(File.ReadAllBytes(file));
            entries.RemoveAll(e => string.Equals(e.Key, subKey, StringComparison.OrdinalIgnoreCase)
                && (string.Equals(e.ValueName, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(e.ValueName, "**del." + name, StringComparison.OrdinalIgnoreCase)));
            AtomicFile.WriteBytes(file, RegistryPol.Build(entries));
            return L.F("diag.policyRemoved", subKey + "\\" + name, file);
        }

        // Windows (or a program) set the value back: watch who writes it.
        private Finding WatchFinding(ActionDef a)
        {
            return new Finding
            {
                Severity = FindingSeverity.Warning,
                Text = L.F("diag.revertedLater", WatchSeconds),
                FixLabel = L.T("diag.watchFix"),
                Fix = () => RegistryAuditWatcher.Watch(ResolvedRegPath.Resolve(a.Path, _ctx.Sys), a.Name,
                    _ctx.Sys.CurrentUserSid, _ctx.DataDir, WatchSeconds, _ctx.Cancel, t => _ctx.Log?.Info(t))
            };
        }
    }
}
