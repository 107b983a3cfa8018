/*
 * Manages outbound block rules in Windows Firewall through the HNetCfg COM objects. Detect reports
 * a rule's state, Apply creates or normalizes a rule, and Revert deletes it. Each of them looks a
 * rule up under the action's name and then under its legacy names. Apply records a backup entry
 * keyed "fw:" plus the name only when it creates a new rule; HasOriginal checks for that entry and
 * Revert removes it. Apply ends by calling Detect to judge its own success.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WindowsPrivacy.Core {
    /// <summary>
    /// Outbound block rules via the Windows Firewall COM API, managed without
    /// touching netsh or PowerShell. HasOriginal is by backup.
    /// </summary>
    public class FirewallHandler : ActionHandler {
        public override string Type => "firewall";
        public const  string Group  = Brand.FirewallGroup;

        /// <summary>
        /// These match the firewall API's enumeration values; int.MaxValue sets every profile bit,
        /// so a rule covers all profiles.
        /// </summary>
        const int NET_FW_RULE_DIR_OUT    = 2;
        const int NET_FW_ACTION_BLOCK    = 0;
        const int NET_FW_PROFILE2_ALL    = int.MaxValue;

        /// <summary>
        /// A new policy object is created on each call and used through late-bound dynamic calls.
        /// </summary>
        private static dynamic Policy() {
            return Activator.CreateInstance(System.Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
        }

        /// <summary>
        /// Rule lookup by name. A missing rule surfaces either as a
        /// <c>FileNotFoundException</c> or as a COM error 0x80070002; both yield
        /// <c>null</c>.
        /// </summary>
        private static dynamic FindRule(dynamic rules, string name) {
            try   { return rules.Item(name); }
            catch (System.IO.FileNotFoundException) { return null; }
            catch (System.Runtime.InteropServices.COMException ex)
                when (ex.ErrorCode == unchecked((int)0x80070002)) { return null; }
        }

        /// <summary>
        /// The primary name comes first, so in Detect a blocking primary rule wins and its name
        /// appears in the reported value; a null LegacyNames counts as empty.
        /// </summary>
        private static IEnumerable<string> AllNames(ActionDef a)
            => new[] { a.Name }.Concat(a.LegacyNames ?? new List<string>());

        /// <summary>
        /// This is null-safe; a rule counts only if it is enabled, blocks, and is outbound, so an
        /// enabled inbound block rule does not count.
        /// </summary>
        private static bool IsBlocking(dynamic r) {
            return r != null &&
                   (bool)r.Enabled &&
                   (int)r.Action == NET_FW_ACTION_BLOCK &&
                   (int)r.Direction == NET_FW_RULE_DIR_OUT;
        }

        public override ActionState Detect(ActionDef a, EngineContext ctx) {
            if (!ctx.Sys.Applies(a)) {
                return State(a, ActionStatus.NotApplicable, null, "Block", L.T("na.os"));
            }
            try {
                dynamic rules = Policy().Rules;
                bool found = false;
                // found separates two results: a rule exists under some name but none blocks gives
                // Different, and no rule under any name gives Missing.
                foreach (var name in AllNames(a)) {
                    dynamic r = FindRule(rules, name);
                    if (r == null) continue;
                    found = true;
                    if (IsBlocking(r)) return State(a, ActionStatus.Ok, "Block (" + name + ")", "Block");
                }
                return found
                    ? State(a, ActionStatus.Different, L.T("fw.ruleDisabled"), "Block")
                    : State(a, ActionStatus.Missing,  L.T("fw.noRule"),         "Block");
            }
            catch (UnauthorizedAccessException) {
                // Missing elevation, not truly unknown.
                return State(a, ActionStatus.Unknown, null, "Block", L.T("detect.noAccess"));
            }
            catch (Exception ex) {
                return State(a, ActionStatus.Error, null, "Block", ex.Message);
            }
        }

        public override ActionOutcome Apply(ActionDef a, EngineContext ctx) {
            if (!ctx.Sys.Applies(a)) {
                // Shouldn't happen for a Block, but never throw out of Apply.
                return Outcome(a, OutcomeKind.Skipped, L.T("na.os"));
            }
            bool backedUp = false;
            try {
                dynamic policy = Policy();
                dynamic rules = policy.Rules;

                // An existing rule is normalized in place and nothing is backed up.
                // Only a rule missing entirely deserves a backup: without one nobody
                // can ever tell this Block apart from one the user wrote by hand.
                foreach (var name in AllNames(a)) {
                    // A blocking rule under any name, legacy ones included, means nothing is
                    // changed.
                    if (IsBlocking(FindRule(rules, name))) return Outcome(a, OutcomeKind.AlreadyOk);
                }
                // Only the primary name is normalized; a non-blocking legacy rule is left alone,
                // and a new primary rule is then created.
                dynamic existing = FindRule(rules, a.Name);

                if (existing != null) {
                    existing.Enabled   = true;
                    existing.Action    = NET_FW_ACTION_BLOCK;
                    existing.Direction = NET_FW_RULE_DIR_OUT;
                }
                else {
                    // backedUp holds RecordIfAbsent's result, so the catch forgets the entry only
                    // when this call recorded it.
                    backedUp = ctx.Backup.RecordIfAbsent("fw:" + a.Name,
                        new BackupEntry { Existed = false, Kind = "FirewallRule" });
                    dynamic r = Activator.CreateInstance(System.Type.GetTypeFromProgID("HNetCfg.FWRule"));
                    r.Name        = a.Name;
                    r.Description = Group;
                    r.Grouping    = Group;
                    // Environment variables in the program path, such as %SystemRoot%, are
                    // expanded before the path is stored on the rule.
                    if (!string.IsNullOrEmpty(a.Program))
                        r.ApplicationName = Environment.ExpandEnvironmentVariables(a.Program);
                    if (!string.IsNullOrEmpty(a.Service))
                        r.ServiceName = a.Service;
                    r.Direction = NET_FW_RULE_DIR_OUT;
                    r.Action    = NET_FW_ACTION_BLOCK;
                    r.Profiles  = NET_FW_PROFILE2_ALL;
                    r.Enabled   = true;
                    rules.Add(r);
                }
            }
            catch (Exception ex) {
                // A failed create leaves no entry, so HasOriginal won't report a rule that was
                // never added.
                if (backedUp) ctx.Backup.Forget("fw:" + a.Name);
                // Non-COM exceptions are reported with an error code of 0.
                var hr = ex is System.Runtime.InteropServices.COMException c ? c.ErrorCode : 0;
                return Failure(a, ex, hr);
            }
            // Success is judged by re-detecting: Applied only if Detect reports OK, else Failed,
            // with the detected value attached.
            var after = Detect(a, ctx);
            var act = Outcome(a, after.IsOk ? OutcomeKind.Applied : OutcomeKind.Failed);
            act.ValueAfter = after.Current;
            return act;
        }

        /// <summary>
        /// This is true only when Apply created the rule itself, not when it normalized an existing
        /// one.
        /// </summary>
        public override bool HasOriginal(ActionDef a, EngineContext ctx)
            => ctx.Backup.Get("fw:" + a.Name) != null;

        public override ActionOutcome Revert(ActionDef a, EngineContext ctx) {
            if (!ctx.Sys.Applies(a)) return Outcome(a, OutcomeKind.Skipped, L.T("na.os"));
            try {
                dynamic rules = Policy().Rules;
                int removed = 0;
                foreach (var name in AllNames(a)) {
                    int guard = 0;
                    // Several rules can share one name, so removal repeats until none is found;
                    // for example, three rules named a.Name give removed = 3. The guard caps this
                    // at 100 removals per name.
                    while (guard < 100 && FindRule(rules, name) != null) {
                        rules.Remove(name);
                        removed++;
                        guard++;
                    }
                }
                // The backup entry is dropped even when no rule was found.
                ctx.Backup.Remove("fw:" + a.Name);
                // Nothing to find is normal here — it is the same state as never applied.
                return Outcome(a, removed > 0 ? OutcomeKind.Applied : OutcomeKind.AlreadyOk,
                               removed > 0 ? L.F("fw.removed", removed) : null);
            }
            catch (System.Runtime.InteropServices.COMException ex) {
                // The COM error code is passed along; other exceptions below go to Failure without
                // one.
                return Failure(a, ex, ex.ErrorCode);
            }
            catch (Exception ex) {
                return Failure(a, ex);
            }
        }
    }
}
