/*
 * Turns a catalog, system facts and per-item states into plain-text reports built from L.T and L.F
 * keys, and writes such text to disk. Build filters states by the selection, counts them by status
 * for a summary line, lists environment findings, then walks the catalog's categories in order and
 * prints each item with its unresolved actions. BuildOutcomes reports only the write outcomes
 * flagged as problems. StatusText and ActionStatusText map enum values to the labels used in both
 * reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WindowsPrivacy.Core
{
    /// <summary>Textové přehledy stavu.</summary>
    public static class Report
    {
        /// <summary>
        /// Any ItemStatus value not listed here falls to the "st.unchecked" key.
        /// </summary>
        public static string StatusText(ItemStatus s)
        {
            switch (s)
            {
                case ItemStatus.Applied:       return L.T("st.applied");
                case ItemStatus.Partial:       return L.T("st.partial");
                case ItemStatus.NotApplied:    return L.T("st.notApplied");
                case ItemStatus.Reverted:      return L.T("st.reverted");
                case ItemStatus.NotApplicable: return L.T("st.na");
                case ItemStatus.Unknown:       return L.T("st.unknown");
                case ItemStatus.Error:         return L.T("st.error");
                default:                       return L.T("st.unchecked");
            }
        }

        /// <summary>
        /// Ok returns a fixed "OK" rather than a key; any unlisted value falls to the error key.
        /// </summary>
        public static string ActionStatusText(ActionStatus s)
        {
            switch (s)
            {
                case ActionStatus.Ok:            return "OK";
                case ActionStatus.Different:     return L.T("ast.different");
                case ActionStatus.Missing:       return L.T("ast.missing");
                case ActionStatus.NotApplicable: return L.T("st.na");
                case ActionStatus.Unknown:       return L.T("st.unknown");
                default:                         return L.T("st.error");
            }
        }

        /// <summary>
        /// Any risk string other than "limits" or "irreversible", including null, gets the safe
        /// text.
        /// </summary>
        public static string RiskText(string risk)
        {
            switch (risk)
            {
                case "limits": return L.T("risk.limits");
                case "irreversible": return L.T("risk.irreversible");
                default: return L.T("risk.safe");
            }
        }

        public static string Version
        {
            get { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3); }
        }

        /// <summary>Textový přehled stavu – co a jak proběhlo, s jakým výsledkem.</summary>
        public static string Build(Catalog cat, SystemInfo sys, IList<ItemState> states, ICollection<string> selected, IEnumerable<Finding> env)
        {
            var sb = new StringBuilder();
            sb.AppendLine("=== AlriNor Privacy Protector " + Version + " – " + L.T("rep.title") + " ===");
            sb.AppendLine(L.Label(L.T("rep.date"), L.FormatReportDate(DateTime.Now)));
            sb.AppendLine(L.Label(L.T("rep.os"), sys.OsSummary));
            // The admin suffix is added only when IsAdmin is set; the HKCU target is appended only
            // when the target differs from the process user.
            sb.AppendLine(L.Label(L.T("rep.user"), sys.CurrentUserName + (sys.IsAdmin ? " (" + L.T("rep.admin") + ")" : "")
                                + (sys.TargetIsCurrentUser ? "" : ", HKCU → " + sys.TargetUserName)));
            sb.AppendLine(L.Label(L.T("rep.catalog"), cat.Version));
            sb.AppendLine();

            // A null selection keeps every state; otherwise only items whose Id is in selected are
            // reported.
            var list = states.Where(s => selected == null || selected.Contains(s.Item.Id)).ToList();
            var counts = list.GroupBy(s => s.Status).ToDictionary(g => g.Key, g => g.Count());
            // Returns 0 for statuses with no group, so the summary never fails on a missing key.
            int n(ItemStatus st) { int v; return counts.TryGetValue(st, out v) ? v : 0; }
            // Reverted is counted twice: inside the second figure with Partial and NotApplied, and
            // again on its own. For example, 2 Partial, 1 NotApplied and 1 Reverted give 4 and 1.
            // Unknown and Error are merged into one figure.
            sb.AppendLine(L.F("rep.summary", list.Count,
                n(ItemStatus.Applied), n(ItemStatus.Partial) + n(ItemStatus.NotApplied) + n(ItemStatus.Reverted), n(ItemStatus.Reverted), n(ItemStatus.NotApplicable),
                n(ItemStatus.Unknown) + n(ItemStatus.Error)));

            var envList = env == null ? new List<Finding>() : env.ToList();
            if (envList.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine(L.T("rep.environment") + ":");
                foreach (var f in envList) sb.AppendLine("  - " + f.Text);
            }

            // Categories print in catalog order. States whose category is not in the catalog
            // appear in the summary counts but not here.
            foreach (var category in cat.Categories)
            {
                var inCat = list.Where(s => s.Item.Category == category.Id).ToList();
                if (inCat.Count == 0) continue;
                sb.AppendLine();
                sb.AppendLine("--- " + category.Name.Get(L.Lang) + " ---");
                foreach (var s in inCat)
                {
                    sb.AppendLine("[" + StatusText(s.Status) + "] " + s.Item.Name.Get(L.Lang));
                    // Applied and NotApplicable items get only their header line. Other items list
                    // each applicable action that is not OK, adding the current value and the
                    // detail when they are non-null.
                    if (s.Status != ItemStatus.Applied && s.Status != ItemStatus.NotApplicable)
                    {
                        foreach (var a in s.Actions.Where(x => !x.IsOk && x.IsApplicable))
                            sb.AppendLine("      " + a.Action.Describe() + "  →  " + ActionStatusText(a.Status)
                                + (a.Current != null ? " (" + L.T("rep.now") + " " + a.Current + ")" : "")
                                + (a.Detail != null ? " – " + a.Detail : ""));
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>Co skončilo chybou nebo se nedrželo – z výsledků zápisu.</summary>
        public static string BuildOutcomes(IEnumerable<ActionOutcome> outcomes)
        {
            var sb = new StringBuilder();
            // Only problem outcomes are listed. Any kind other than Failed or NotPersisted is
            // labelled as reverted later.
            foreach (var o in outcomes.Where(x => x.IsProblem))
            {
                string kind = L.T(o.Kind == OutcomeKind.Failed ? "oc.failed"
                             : o.Kind == OutcomeKind.NotPersisted ? "oc.notPersisted" : "oc.revertedLater");
                // A null Item leaves the name empty before the colon.
                sb.AppendLine("[" + kind + "] " + (o.Item != null ? o.Item.Name.Get(L.Lang) : null) + ": " + o.Action.Describe()
                              + (o.Message != null ? " – " + o.Message : ""));
                foreach (var f in o.Findings) sb.AppendLine("      • " + f.Text);
            }
            return sb.ToString();
        }

        public static void Save(string path, string text)
        {
            string dir = System.IO.Path.GetDirectoryName(path);
            // A bare file name has an empty directory, so nothing is created and the file goes to
            // the current directory.
            if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
            // UTF8Encoding(true) writes a byte-order mark at the start of the file.
            System.IO.File.WriteAllText(path, text, new UTF8Encoding(true));
        }
    }
}
