/*
 * Runs catalogue actions through handlers keyed by action type, in three passes: detect, apply and
 * revert. Detect opens a session on each handler for its applicable actions, then builds one state
 * per item, using the recorded applied version to judge which actions were expected. Apply and
 * revert refuse to start on a read-only backup. They walk items and actions with cancellation and
 * progress reporting, turn handler exceptions into Failed outcomes, and save the backup in a
 * finally block. Apply then waits, detects again to catch values written back, and runs
 * diagnostics on problem outcomes. Revert candidates also include orphan items built from backup
 * keys that no catalogue action claims.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WindowsPrivacy.Core
{
    /// <summary>Detect/Apply/Revert over the whole catalogue.</summary>
    public class PrivacyEngine
    {
        /// <summary>
        /// Keyed by each handler's Type. ToDictionary throws if two handlers report the same type,
        /// and Handler(type) throws KeyNotFoundException for a type not listed here.
        /// </summary>
        private readonly Dictionary<string, ActionHandler> _handlers;
        public Catalog Catalog { get; }
        public EngineContext Ctx { get; }
        public Diagnoser Diag { get; }

        /// <summary>
        /// Wait before the post-apply recheck; zero or negative disables it. The log shows whole
        /// seconds by integer division, so 8000 shows 8 and 1500 shows 1.
        /// </summary>
        public int RecheckDelayMs { get; set; } = 8000;

        public PrivacyEngine(Catalog catalog, EngineContext ctx)
        {
            Catalog = catalog;
            Ctx = ctx;
            // The AppLocker handler gets the names of every applocker action in the whole
            // catalogue, not only of the items later passed to Apply or Detect.
            _handlers = new ActionHandler[]
            {
                new RegistryHandler(), new ServiceHandler(), new TaskHandler(), new HostsHandler(),
                new FirewallHandler(), new AppxHandler(), new FeatureHandler(),
                new AppLockerHandler(catalog.Items.SelectMany(i => i.Actions)
                    .Where(a => a.Type == "applocker").Select(a => a.Name))
            }.ToDictionary(h => h.Type, h => h);
            Diag = new Diagnoser(ctx);
        }

        public ActionHandler Handler(string type) => _handlers[type];

        /// <summary>
        /// For an item that does not apply to this system, every action is marked NotApplicable
        /// without calling any handler. Otherwise each handler's Detect is called. The action
        /// states, wasApplied and the per-action version check all go into ItemState.Aggregate.
        /// </summary>
        public ItemState DetectItem(CatalogItem item, bool wasApplied)
        {
            var st = new ItemState { Item = item };
            if (!Ctx.Sys.Applies(item))
            {
                st.Actions = item.Actions
                    .Select(a => new ActionState { Action = a, Status = ActionStatus.NotApplicable,
                        Detail = L.T("na.item") }).ToList();
            }
            else
            {
                foreach (var a in item.Actions)
                {
                    ActionState s;
                    // A throwing handler becomes an Error state for that action only, so the
                    // remaining actions of the item are still detected.
                    try { s = _handlers[a.Type].Detect(a, Ctx); } catch (Exception e) { s = new ActionState { Action = a, Status = ActionStatus.Error, Detail = e.Message }; }
                    st.Actions.Add(s);
                }
            }
            st.Status = ItemState.Aggregate(st.Actions, wasApplied,
                a => ActionWasApplied(item, a));
            return st;
        }

        /// <summary>
        /// Tells whether an action was part of what the recorded version applied. Example: Since
        /// "2.1" with recorded "2.0" gives 2.1 &lt;= 2.0, which is false, so the action is not
        /// expected. A Since that Version.TryParse rejects, such as a lone "2", also gives false.
        /// </summary>
        private bool ActionWasApplied(CatalogItem item, ActionDef a)
        {
            if (string.IsNullOrEmpty(a.Since)) return true;      // no version given: always expected
            string current = null;
            // With AppliedVersions unset or lacking the item, current stays null and the legacy
            // catalogue version is used instead. If that does not parse either, the result is 0.0,
            // so any parseable Since above 0.0 counts as not applied.
            AppliedVersions?.TryGetValue(item.Id, out current);
            if (!Version.TryParse(current ?? Profile.LegacyCatalogVersion, out var cv)) cv = new Version(0, 0);
            return Version.TryParse(a.Since, out var sv) && sv <= cv;
        }

        /// <summary>
        /// Maps item id to a version string, read by ActionWasApplied. It must be set before Detect
        /// or Apply for version-based checks to use real values.
        /// </summary>
        public IDictionary<string, string> AppliedVersions { get; set; }

        public List<ItemState> Detect(IList<CatalogItem> items, ICollection<string> appliedBefore,
            Action<int, int> progress = null)
        {
            // Only actions of items that apply to this system are handed to the sessions.
            var applicable = items.Where(i => Ctx.Sys.Applies(i)).SelectMany(i => i.Actions).ToList();
            foreach (var h in _handlers.Values)
            {
                // Each handler sees only its own action type. A handler with none gets no
                // BeginSession call, and a failing session is only logged, so detection still
                // runs.
                var mine = applicable.Where(a => a.Type == h.Type).ToList();
                if (mine.Count == 0) continue;
                try { h.BeginSession(Ctx, mine); }
                catch (Exception e) { Ctx.Log?.Warn(h.Type + ": " + e.Message); }
            }
            var result = new List<ItemState>();
            for (int i = 0; i < items.Count; i++)
            {
                // Throws OperationCanceledException between items, and the partly built result is
                // discarded.
                Ctx.Cancel.ThrowIfCancellationRequested();
                // A null appliedBefore means no item counts as applied before.
                result.Add(DetectItem(items[i], appliedBefore != null && appliedBefore.Contains(items[i].Id)));
                progress?.Invoke(i + 1, items.Count);
            }
            return result;
        }

        // ------------------------------------------------------------------ Apply

        /// <summary>onlyAppliedActions: actions added after the version recorded with their
        /// backup are skipped.</summary>
        public List<ActionOutcome> Apply(IList<CatalogItem> items, Action<int, int> progress = null,
            bool onlyAppliedActions = false)
        {
            // Thrown before any change is made, so nothing is applied without a place to record
            // originals.
            if (Ctx.Backup.ReadOnly)
                throw new InvalidOperationException(L.F("ui.backupUnavailable", Ctx.Backup.FilePath));
            var outcomes = new List<ActionOutcome>();
            int total = items.Sum(i => i.Actions.Count);
            int done = 0;
            // The finally saves the backup even after cancellation or a thrown exception. In that
            // case the exception propagates, and the recheck and diagnostics below do not run.
            try
            {
                foreach (var item in items)
                {
                    if (!Ctx.Sys.Applies(item))
                    {
                        Ctx.Log?.Detail(L.F("log.itemNa", item.Name.Get(L.Lang)));
                        done += item.Actions.Count;
                        continue;
                    }
                    foreach (var a in item.Actions)
                    {
                        Ctx.Cancel.ThrowIfCancellationRequested();
                        ActionOutcome o;
                        // An action added after the recorded version is skipped without any
                        // outcome; only progress moves.
                        if (onlyAppliedActions && !ActionWasApplied(item, a))
                        {
                            progress?.Invoke(++done, total);   // skipped ≠ newly applied
                            continue;
                        }
                        try { o = _handlers[a.Type].Apply(a, Ctx); }
                        catch (Exception e)
                        {
                            o = new ActionOutcome { Action = a, Kind = OutcomeKind.Failed,
                                Error = e, ErrorCode = e.HResult, Message = e.Message };
                        }
                        // Set after the handler call so Failed outcomes built in the catch also
                        // carry their item.
                        o.Item = item;
                        outcomes.Add(o);
                        LogOutcome(o);
                        progress?.Invoke(++done, total);
                    }
                }
            }
            finally { SaveBackup(); }
            // Runs after the backup is saved and blocks the calling thread for the delay.
            RecheckLater(outcomes);
            // Runs after the recheck, so outcomes it changed to RevertedLater are diagnosed as
            // well if IsProblem covers them. An exception from the diagnoser becomes a single
            // warning finding.
            foreach (var o in outcomes.Where(x => x.IsProblem))
            {
                try { o.Findings = Diag.Analyze(o); }
                catch (Exception e) { o.Findings = new List<Finding> { new Finding { Severity = FindingSeverity.Warning, Text = L.F("diag.failed", e.Message) } }; }
            }
            return outcomes;
        }

        /// <summary>Some updates write the value back again after a short while.</summary>
        private void RecheckLater(List<ActionOutcome> outcomes)
        {
            // Only Done outcomes are rechecked; appx and feature actions are left out.
            var applied = outcomes.Where(o => o.Kind == OutcomeKind.Done
                && o.Action.Type != "appx" && o.Action.Type != "feature").ToList();
            if (applied.Count == 0 || RecheckDelayMs <= 0) return;
            Ctx.Log?.Info(L.F("log.recheck", RecheckDelayMs / 1000));
            // Cancellation only cuts the wait short; the redetection below still runs.
            Ctx.Cancel.WaitHandle.WaitOne(RecheckDelayMs);
            foreach (var o in applied)
            {
                ActionState s;
                try { s = _handlers[o.Action.Type].Detect(o.Action, Ctx); }
                catch (Exception e) { Ctx.Log?.Warn(o.Action.Describe() + ": " + e.Message); continue; }
                // Only a definite non-OK state counts as reverted. NotApplicable, Unknown and
                // Error leave the outcome Done. A reverted outcome gets the detected value and is
                // logged a second time.
                if (!s.IsOk && s.Status != ActionStatus.NotApplicable
                    && s.Status != ActionStatus.Unknown && s.Status != ActionStatus.Error)
                {
                    o.Kind = OutcomeKind.RevertedLater;
                    o.ValueAfter = s.Current;
                    LogOutcome(o);
                }
            }
        }

        // ----------------------------------------------------------------- Revert

        public List<ActionOutcome> Revert(IList<CatalogItem> items, Action<int, int> progress = null)
            => RevertCore(items, null, progress);

        /// <summary>Reverts only actions whose original was backed up. The hosts backup key is
        /// removed when no hosts action has an original any more.</summary>
        public List<ActionOutcome> RevertChanged(IList<CatalogItem> items, Action<int, int> progress = null)
        {
            // Before reverting, the hosts backup entry is dropped when no hosts action anywhere in
            // the catalogue still has an original, even if none of the given items is a hosts
            // item.
            if (Ctx.Backup.Get("hosts") != null
                && !Catalog.Items.SelectMany(i => i.Actions).Where(a => a.Type == "hosts")
                        .Any(HasOriginal))
                Ctx.Backup.Remove("hosts");
            return RevertCore(items, a => HasOriginal(a), progress);
        }

        public bool HasOriginal(ActionDef a)
        {
            // Any exception, including an unknown action type, counts as having no original.
            try { return _handlers[a.Type].HasOriginal(a, Ctx); }
            catch (Exception) { return false; }
        }

        private List<ActionOutcome> RevertCore(IList<CatalogItem> items,
            Func<ActionDef, bool> filter, Action<int, int> progress)
        {
            if (Ctx.Backup.ReadOnly)
                throw new InvalidOperationException(L.F("ui.backupUnavailable", Ctx.Backup.FilePath));
            var outcomes = new List<ActionOutcome>();
            int total = items.Sum(i => i.Actions.Count);
            int done = 0;
            try
            {
                foreach (var item in items)
                {
                    // In Revert (no filter), items that do not apply are skipped. In
                    // RevertChanged, such an item is still processed if any of its actions has a
                    // backed-up original.
                    if (!Ctx.Sys.Applies(item) && !(filter != null && item.Actions.Any(filter))) // edition-specific orphan still restorable
                    {
                        Ctx.Log?.Detail(L.F("log.itemNa", item.Name.Get(L.Lang)));
                        done += item.Actions.Count;
                        continue;
                    }
                    foreach (var a in item.Actions)
                    {
                        Ctx.Cancel.ThrowIfCancellationRequested();
                        ActionOutcome o;
                        try
                        {
                            // Actions without an original get a Skipped outcome and the handler is
                            // never called.
                            if (filter != null && !filter(a))
                                o = new ActionOutcome { Action = a, Kind = OutcomeKind.Skipped, Message = L.T("revert.notChangedByUs") };
                            else
                            {
                                // In filtered mode, hosts actions go through RevertOwn instead of
                                // the general Revert.
                                if (filter != null && _handlers[a.Type] is HostsHandler hh)
                                    o = hh.RevertOwn(a, Ctx);
                                else
                                    o = _handlers[a.Type].Revert(a, Ctx);
                                // Registry actions that end Done or AlreadyOk also try to restore
                                // a backed-up ACL. Its message, or the exception text, is
                                // appended, and the outcome kind is left unchanged.
                                if (a.Type == "registry" && (o.Kind == OutcomeKind.Done || o.Kind == OutcomeKind.AlreadyOk))
                                {
                                    string acl;
                                    try
                                    {
                                        acl = RegistryAcl.RestoreIfBackedUp(ResolvedRegPath.Resolve(a.Path, Ctx.Sys), Ctx.Backup);
                                    }
                                    catch (Exception e)
                                    {
                                        acl = e.Message;
                                        Ctx.Log?.Warn(a.Path + ": " + e.Message);
                                    }
                                    if (acl != null)
                                        o.Message = (o.Message + " " + acl).Trim();
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            o = new ActionOutcome { Action = a, Kind = OutcomeKind.Failed,
                                Error = e, ErrorCode = e.HResult, Message = e.Message };
                        }
                        // For an orphan item, the backup key is the item id without the prefix.
                        // For example, "orphan:reg:…" removes "reg:…". The Failed outcome is
                        // replaced by Skipped, so the entry is neither retried nor listed again.
                        if (o.Kind == OutcomeKind.Failed && item.Id.StartsWith(OrphanPrefix, StringComparison.Ordinal)
                            && IsUcpdProtected(a))
                        {
                            // UCPD-protected: Windows will not let us write this value.
                            Ctx.Backup.Remove(item.Id.Substring(OrphanPrefix.Length));
                            o = new ActionOutcome { Action = a, Kind = OutcomeKind.Skipped,
                                Message = L.T("intf.ucpd") };
                        }
                        o.Item = item;
                        outcomes.Add(o);
                        // The revert flag makes Done use the revert wording.
                        LogOutcome(o, true);
                        progress?.Invoke(++done, total);
                    }
                }
            }
            finally
            {
                SaveBackup();
            }
            return outcomes;
        }

        /// <summary>Windows-protected orphan value.</summary>
        internal static bool IsUcpdProtected(ActionDef a)
            => a != null && a.Type == "registry"
               && string.Equals(a.Name, "TaskbarDa", StringComparison.OrdinalIgnoreCase)
               && (a.Path ?? "").EndsWith(@"\Explorer\Advanced", StringComparison.OrdinalIgnoreCase);

        /// <summary>Items whose original has been backed up (the revert candidates).</summary>
        public List<CatalogItem> ItemsChangedByProgram()
        {
            // Catalogue items with at least one backed-up original, followed by orphan items.
            var list = Catalog.Items.Where(i => i.Actions.Any(a => HasOriginal(a))).ToList();
            list.AddRange(OrphanItems());
            return list;
        }

        /// <summary>Restore entries whose catalog item has vanished. Covers registry and service entries.</summary>
        public List<CatalogItem> OrphanItems()
        {
            // Collects the backup keys that current registry actions would use, in both current
            // and legacy form. A path that fails to resolve is ignored here, so its key may later
            // appear as an orphan.
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in Catalog.Items.SelectMany(i => i.Actions).Where(a => a.Type == "registry"))
            {
                try
                {
                    var rp = ResolvedRegPath.Resolve(a.Path, Ctx.Sys);
                    known.Add(RegistryHandler.BackupKey(rp, a));
                    var legacy = RegistryHandler.LegacyBackupKey(rp, a);
                    if (legacy != null) known.Add(legacy);
                }
                catch (ArgumentException) { }
            }
            var list = new List<CatalogItem>();
            // The keys are sorted case-insensitively so the orphan list keeps a stable order
            // between calls.
            foreach (var k in Ctx.Backup.Keys().Where(k => k.StartsWith("reg:", StringComparison.OrdinalIgnoreCase)
                                                           && !known.Contains(k)).OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
            {
                // Keys that do not parse back into an action are dropped.
                var a = RegistryHandler.FromBackupKey(k);
                if (a == null) continue;
                // Entries marked Taken are not offered.
                if (Ctx.Backup.Get(k)?.Taken ?? false) continue;
                // Pin the orphan to the action's own session user.
                try
                {
                    // A key resolving to another user's SID is skipped. A null owner is kept, and
                    // so is a key matching the target user; a key whose path fails to resolve is
                    // skipped.
                    string owner = ResolvedRegPath.Resolve(a.Path, Ctx.Sys).UserSid;
                    if (owner != null && !string.Equals(owner, Ctx.Sys.TargetUserSid,
                            StringComparison.OrdinalIgnoreCase)) continue;
                }
                catch (ArgumentException) { continue; }
                // The label is the full registry path plus value name.
                list.Add(Orphan(k, a, a.Path + "\\" + a.Name));
            }
            // Service backup entries are orphans when their name matches no service action in the
            // catalogue, compared case-insensitively.
            var knownSvc = new HashSet<string>(Catalog.Items.SelectMany(i => i.Actions)
                .Where(a => a.Type == "service").Select(a => a.Name), StringComparer.OrdinalIgnoreCase);
            foreach (var k in Ctx.Backup.Keys().Where(k => k.StartsWith("svc:", StringComparison.OrdinalIgnoreCase))
                .OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
            {
                // Strips the four-character "svc:" prefix. Empty names and Taken entries are
                // skipped below.
                var name = k.Substring(4);
                if (name.Length != 0 && !knownSvc.Contains(name)
                         && !(Ctx.Backup.Get(k)?.Taken ?? false))
                    list.Add(Orphan(k, new ActionDef { Type = "service", Name = name, Start = "Disabled" }, name));
            }
            return list;
        }

        /// <summary>
        /// Builds a one-action pseudo item named in every language. A missing translation falls
        /// back to "{0}", so the name is then just the label. The id is the prefix plus the backup
        /// key, which RevertCore strips again.
        /// </summary>
        private static CatalogItem Orphan(string key, ActionDef a, string what)
        {
            var name = new LocalizedText();
            foreach (var l in L.Languages)
                name[l.Tag] = string.Format(L.In(l.Tag, "orphan.name") ?? "{0}", what);
            return new CatalogItem { Id = OrphanPrefix + key, Category = "orphan",
                Name = name, Desc = name, Risk = "safe", Actions = { a } };
        }

        public const string OrphanPrefix = "orphan:";

        private void SaveBackup()
        {
            // A failed save is logged rather than thrown, so callers still receive the outcomes.
            try { Ctx.Backup.Save(); }
            catch (Exception e) { Ctx.Log?.Error(L.F("log.backupSaveFailed", e.Message)); }
        }

        private void LogOutcome(ActionOutcome o, bool revert = false)
        {
            // Without a logger nothing is formatted.
            if (Ctx.Log == null) return;
            string item = o.Item?.Name.Get(L.Lang) ?? "";
            string act = o.Action.Describe();
            string tail = string.IsNullOrEmpty(o.Message) ? "" : " – " + o.Message;
            switch (o.Kind)
            {
                case OutcomeKind.Done: Ctx.Log.Ok(L.F(revert ? "log.reverted" : "log.done", item, act) + tail); break;
                case OutcomeKind.AlreadyOk: Ctx.Log.Detail(L.F("log.alreadyOk", item, act) + tail); break;
                case OutcomeKind.Skipped: Ctx.Log.Detail(L.F("log.skipped", item, act) + tail); break;
                case OutcomeKind.Failed: Ctx.Log.Error(L.F("log.failed", item, act) + tail); break;
                case OutcomeKind.NotPersisted: Ctx.Log.Error(L.F("log.notPersisted", item, act, o.ValueAfter) + tail); break;
                // NotPersisted and RevertedLater show the value read afterwards; RevertedLater
                // omits the message tail.
                case OutcomeKind.RevertedLater: Ctx.Log.Error(L.F("log.revertedLater", item, act, o.ValueAfter)); break;
            }
        }

        /// <summary>Items of a preset (Default / Strict / Custom).</summary>
        public IEnumerable<CatalogItem> PresetItems(string preset)
            => Catalog.Items.Where(i => i.InPreset(preset));
    }
}
