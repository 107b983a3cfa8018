using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;

namespace WindowsPrivacy.Core
{
    /// <summary>
    /// The watch's memory between its weekly runs (watch_state.json): per item how often Windows
    /// changed it back, whether that was announced, and whether it counts as unstable.
    /// </summary>
    public class WatchState
    {
        /// <summary>Reversions after which an item is reported instead of being set again for ever.</summary>
        public const int UnstableAfter = 3;

        private readonly Dictionary<string, WatchItemState> _items =
            new Dictionary<string, WatchItemState>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Ids held as applied while the profile cannot be written.</summary>
        public List<string> Holding { get; set; } = new List<string>();

        public static string DefaultPath(string dataDir) { return Path.Combine(dataDir, "watch_state.json"); }

        /// <summary>
        /// Never null: no file is an empty state, and an unreadable or untrusted one is reported in
        /// <paramref name="problem"/> and starts empty.
        /// </summary>
        public static WatchState Load(string path, out string problem, ICollection<SecurityIdentifier> writers)
        {
            problem = null;
            try
            {
                string text = writers != null ? TrustedFile.ReadText(path, writers)
                    : File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null;
                return text == null ? new WatchState() : Parse(text);
            }
            catch (Exception e)
            {
                problem = L.F("diag.generic", e is IOException ? e.Message : path + ": " + e.Message);
                return new WatchState();
            }
        }

        static WatchState Parse(string text)
        {
            var root = Json.ParseObject(text);
            var s = new WatchState { Holding = Json.StrList(root, "holding") ?? new List<string>() };
            foreach (var kv in Json.Obj(root, "items") ?? new Dictionary<string, object>())
            {
                var o = kv.Value as Dictionary<string, object>;
                if (o == null) continue;
                s._items[kv.Key] = new WatchItemState
                {
                    RevertCount = Json.Int(o, "revertCount", 0),
                    LastReverted = Date(Json.Str(o, "lastReverted")),
                    Unstable = Json.Bool(o, "unstable", false),
                    LastNotified = Date(Json.Str(o, "lastNotified")),
                    Pending = Json.Bool(o, "pending", false)
                };
            }
            return s;
        }

        static DateTime? Date(string text)
        {
            DateTime t;
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out t) ? t : (DateTime?)null;
        }

        /// <summary>Saves by replacement; a failure is only logged, the next run starts from the old file.</summary>
        public void TrySave(string path, Logger log)
        {
            var items = new SortedDictionary<string, object>(StringComparer.Ordinal);
            foreach (var kv in _items)
                items[kv.Key] = new Dictionary<string, object>
                {
                    { "revertCount", kv.Value.RevertCount },
                    { "lastReverted", kv.Value.LastReverted },
                    { "unstable", kv.Value.Unstable },
                    { "lastNotified", kv.Value.LastNotified },
                    { "pending", kv.Value.Pending }
                };
            var o = new Dictionary<string, object>
            {
                { "version", 1 },
                { "items", items },
                { "holding", Holding.Distinct(StringComparer.OrdinalIgnoreCase).ToList() }
            };
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                AtomicFile.WriteText(path, Json.Write(o));
            }
            catch (Exception e) { if (log != null) log.Warn(L.F("diag.generic", path + ": " + e.Message)); }
        }

        /// <summary>Forgets the whole memory (the watch was removed).</summary>
        public static void Delete(string dataDir, Logger log)
        {
            var path = DefaultPath(dataDir);
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception e) { if (log != null) log.Warn(L.F("diag.generic", path + ": " + e.Message)); }
        }

        /// <summary>
        /// Resets all recorded repair passes after a successful re-apply, so the counter starts
        /// again at 0. A file that cannot be read is left as it is.
        /// </summary>
        public static void ReappliedInFile(string dataDir, List<string> ids, Logger log, ICollection<SecurityIdentifier> writers)
        {
            var path = DefaultPath(dataDir);
            if (ids == null || ids.Count == 0 || !File.Exists(path)) return;
            string problem;
            var state = Load(path, out problem, writers);
            if (problem != null)
            {
                if (log != null) log.Warn(problem);
                return;
            }
            if (ids.Count(id => state._items.Remove(id)) > 0) state.TrySave(path, log);
        }

        public List<string> UnstableIds()
        {
            return _items.Where(kv => kv.Value.Unstable).Select(kv => kv.Key).ToList();
        }

        /// <summary>Drops the memory of items that are no longer selected.</summary>
        public void Reconcile(Profile profile)
        {
            var selected = new HashSet<string>(profile.Selected, StringComparer.OrdinalIgnoreCase);
            foreach (var id in _items.Keys.Where(id => !selected.Contains(id)).ToList()) _items.Remove(id);
            Holding = Holding.Where(selected.Contains).ToList();
        }

        /// <summary>
        /// This run's plan. A reversion is counted once, when it is first seen, and announced once;
        /// the item stays pending until it is seen applied again or fixed. An unstable item is
        /// only reported.
        /// </summary>
        public WatchRunPlan BeginRun(List<string> reverted, List<string> appliedNow, DateTime now)
        {
            var plan = new WatchRunPlan();
            foreach (var id in appliedNow)
            {
                WatchItemState applied;
                if (_items.TryGetValue(id, out applied)) applied.Pending = false;
            }
            foreach (var id in reverted)
            {
                WatchItemState st;
                if (!_items.TryGetValue(id, out st)) _items[id] = st = new WatchItemState();
                if (!st.Unstable && !st.Pending)
                {
                    st.Pending = true;
                    if (Count(st, now)) plan.NewlyUnstable.Add(id);
                }
                if (st.Unstable)
                {
                    plan.Unstable.Add(id);
                    continue;
                }
                plan.ToFix.Add(id);
                if (st.LastNotified == null || st.LastNotified < st.LastReverted)
                {
                    plan.ToNotify.Add(id);
                    st.LastNotified = now;
                }
            }
            return plan;
        }

        /// <summary>
        /// Takes in the fix pass: a fixed item's reversion is over, a fix that Windows undid at once
        /// counts as one more reversion. Returns the ids this made unstable.
        /// </summary>
        public List<string> AfterFix(List<ActionOutcome> outcomes)
        {
            var unstable = new List<string>();
            var now = DateTime.Now;
            foreach (var g in outcomes.Where(o => o.Item != null).GroupBy(o => o.Item.Id, StringComparer.OrdinalIgnoreCase))
            {
                WatchItemState st;
                if (!_items.TryGetValue(g.Key, out st)) continue;
                if (g.Any(o => o.Kind == OutcomeKind.NotPersisted || o.Kind == OutcomeKind.RevertedLater))
                {
                    if (Count(st, now)) unstable.Add(g.Key);
                }
                else if (!g.Any(o => o.IsProblem)) st.Pending = false;
            }
            return unstable;
        }

        // One more reversion; true when it is the one that makes the item unstable.
        static bool Count(WatchItemState st, DateTime now)
        {
            st.RevertCount++;
            st.LastReverted = now;
            if (st.Unstable || st.RevertCount < UnstableAfter) return false;
            st.Unstable = true;
            return true;
        }
    }
}
