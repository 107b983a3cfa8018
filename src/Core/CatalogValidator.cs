/*
 * Checks a parsed Catalog against the rules the rest of the program relies on and returns each
 * problem as a readable message. An empty list means it passed. Categories are collected first,
 * because item checks look up those ids. Each item is then checked for texts, risk, preset
 * nesting, OS and build ranges, and finally each action against the rules for its type. Sets
 * shared across the whole walk catch duplicate item ids, actions from different items aimed at the
 * same target, and repeated AppLocker rule GUIDs. Checks do not stop at the first failure, so one
 * entry can produce several messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace WindowsPrivacy.Core
{
    public static class CatalogValidator
    {
        /// <summary>
        /// Every required text must have a non-blank entry for each of these languages.
        /// </summary>
        private static readonly string[] Languages = { "cs", "en" };
        private static readonly string[] RegKinds = { "DWord", "String", "QWord", "ExpandString" };
        private static readonly string[] StartTypes = { "Disabled", "Manual", "Automatic", "AutomaticDelayed" };

        public static List<string> Validate(Catalog cat)
        {
            List<string> errors = new List<string>();
            // Comparison is case-insensitive, so "Privacy" and "privacy" count as duplicates.
            HashSet<string> catIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (CatalogCategory c in cat.Categories)
            {
                // A category without an id is not added, but its name is still checked under a
                // label with an empty id.
                if (String.IsNullOrEmpty(c.Id)) errors.Add("Category without id");
                else if (!catIds.Add(c.Id)) errors.Add("Duplicate category " + c.Id);
                CheckText(errors, "category " + c.Id + " name", c.Name);
            }
            HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Maps each action's Key to the id of the item that first claimed it.
            Dictionary<string, string> targets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            HashSet<Guid> ruleGuids = new HashSet<Guid>();
            foreach (CatalogItem it in cat.Items)
            {
                string where = "item " + (it.Id == null ? "?" : it.Id);
                if (String.IsNullOrEmpty(it.Id)) errors.Add("Item without id");
                else if (!ids.Add(it.Id)) errors.Add("Duplicate item " + it.Id);
                // A null category is looked up as "". Empty ids are never added, so an item with
                // no category is always reported.
                if (!catIds.Contains(it.Category ?? "")) errors.Add(where + ": unknown category " + it.Category);
                CheckText(errors, where + " name", it.Name);
                CheckText(errors, where + " desc", it.Desc);
                if (it.Breaks != null) CheckText(errors, where + " breaks", it.Breaks);
                if (it.EditionNote != null) CheckText(errors, where + " editionNote", it.EditionNote);
                if (!Risk.All.Contains(it.Risk)) errors.Add(where + ": bad risk " + it.Risk);
                foreach (string p in it.Presets)
                    if (!Presets.All.Contains(p)) errors.Add(where + ": bad preset " + p);
                // Irreversible items may not appear in any preset.
                if (it.Risk == "irreversible" && it.Presets.Count > 0)
                    errors.Add(where + ": irreversible item must not be in a preset");
                if (it.BreaksShort != null) CheckText(errors, where + " breaksShort", it.BreaksShort);
                if (it.NoticeShort != null) CheckText(errors, where + " noticeShort", it.NoticeShort);
                // The presets must nest, basic within recommended within maximum. Example: an item
                // in basic and maximum but not recommended gets "basic must be in recommended".
                bool basic = it.InPreset("basic"), rec = it.InPreset("recommended"), max = it.InPreset("maximum");
                if (basic && !rec) errors.Add(where + ": basic must be in recommended");
                if (rec && !max) errors.Add(where + ": recommended must be in maximum");
                // Expert items may appear only in maximum. The message names basic when both basic
                // and recommended apply.
                if (it.Expert && (basic || rec))
                    errors.Add(where + ": expert item in " + (basic ? "basic" : "recommended"));
                // Cleanup needs an irreversible item with at least one action, and every action
                // must be appx.
                if (it.Cleanup && (it.Risk != "irreversible" || it.Actions.Count == 0
                    || it.Actions.Any(a => a.Type != "appx")))
                    errors.Add(where + ": cleanup only for irreversible appx items");
                // && binds tighter than ||, so this selects items whose lowest preset is
                // recommended or maximum. Example: a non-expert item in recommended and maximum
                // with Breaks set but no short text and no hiding is reported.
                if (!it.Expert && (!basic && rec || !rec && max)
                    && it.Breaks != null && it.BreaksShort == null && it.NoticeShort == null && !it.BreaksHidden)
                    errors.Add(where + ": needs breaksShort, noticeShort or breaksHidden (level card)");
                CheckOs(errors, where, it.Os);
                CheckBuilds(errors, where, it.MinBuild, it.MaxBuild);
                if (it.OsNote != null)
                {
                    if (it.OsNote.Os != "win10" && it.OsNote.Os != "win11")
                        errors.Add(where + ": osNote needs os win10 or win11, got " + it.OsNote.Os);
                    CheckText(errors, where + " osNote", it.OsNote.Text);
                }
                // Any applocker action requires a service action named AppIDSvc, compared
                // case-insensitively, in the same item.
                if (it.Actions.Any(a => a.Type == "applocker")
                    && !it.Actions.Any(a => a.Type == "service"
                        && String.Equals(a.Name, "AppIDSvc", StringComparison.OrdinalIgnoreCase)))
                    errors.Add(where + ": applocker action needs the service action AppIDSvc (rules are not enforced without it)");
                if (it.Actions.Count == 0) errors.Add(where + ": no actions");
                foreach (ActionDef a in it.Actions)
                {
                    // The label names the action by Name, else Path, else Package.
                    string aw = where + " / " + a.Type + " " + (a.Name ?? a.Path ?? a.Package);
                    CheckOs(errors, aw, a.Os);
                    CheckBuilds(errors, aw, a.MinBuild, a.MaxBuild);
                    // Since must parse as a Version no newer than the catalog's. Example: catalog
                    // "2.1" accepts since "2.1" but rejects "2.2". If the catalog version is
                    // missing or unparsable, every action with Since is reported.
                    if (a.Since != null)
                    {
                        Version since, catVer;
                        if (!Version.TryParse(a.Since, out since) || !Version.TryParse(cat.Version ?? "", out catVer)
                            || since > catVer)
                            errors.Add(aw + ": since must be a catalog version not newer than " + cat.Version);
                    }
                    // An unknown type stops this action here, so its Key is never recorded and no
                    // type-specific check runs.
                    if (!ActionTypes.All.Contains(a.Type)) { errors.Add(aw + ": unknown action type"); continue; }
                    string owner;
                    // Hosts actions may share a target, and each one overwrites the stored owner.
                    // For other types the first owner is kept and the later action is reported,
                    // even when both belong to the same item.
                    if (targets.TryGetValue(a.Key, out owner) && a.Type != "hosts")
                        errors.Add(aw + ": same target already used by " + owner);
                    else targets[a.Key] = it.Id;
                    switch (a.Type)
                    {
                        case "registry":
                            RegistryHive hive; string sub;
                            if (!RegistryPath.TryParse(a.Path, out hive, out sub)) errors.Add(aw + ": bad registry path " + a.Path);
                            // Any path containing the Defender policies segment is rejected,
                            // whatever its case.
                            if (a.Path != null && a.Path.IndexOf("\\Policies\\Microsoft\\Windows Defender", StringComparison.OrdinalIgnoreCase) >= 0)
                                errors.Add(aw + ": Windows Defender policies are not allowed");
                            if (String.IsNullOrEmpty(a.Name)) errors.Add(aw + ": missing value name");
                            if (!RegKinds.Contains(a.Kind)) errors.Add(aw + ": bad kind " + a.Kind);
                            // Numeric kinds need an int or long, and string kinds need a string.
                            // With an unrecognized kind only "bad kind" is reported, not a type
                            // mismatch.
                            if (a.Value == null) errors.Add(aw + ": missing value");
                            else if ((a.Kind == "DWord" || a.Kind == "QWord") && !(a.Value is int || a.Value is long))
                                errors.Add(aw + ": value must be a number");
                            else if ((a.Kind == "String" || a.Kind == "ExpandString") && !(a.Value is string))
                                errors.Add(aw + ": value must be a string");
                            if (a.Default != null)
                            {
                                string ds = a.Default as string;
                                // "delete" is accepted as a default for any kind. Other defaults
                                // must match the kind's type, just as the value does.
                                if (ds != null && ds == "delete") { }
                                else if ((a.Kind == "DWord" || a.Kind == "QWord") && !(a.Default is int || a.Default is long))
                                    errors.Add(aw + ": default must be a number or \"delete\"");
                                else if ((a.Kind == "String" || a.Kind == "ExpandString") && !(a.Default is string))
                                    errors.Add(aw + ": default must be a string");
                            }
                            break;
                        case "service":
                            if (String.IsNullOrEmpty(a.Name)) errors.Add(aw + ": missing service name");
                            if (!StartTypes.Contains(a.Start)) errors.Add(aw + ": bad start " + a.Start);
                            // A non-string default becomes null through "as", which is not a start
                            // type, so it is reported.
                            if (a.Default != null && !StartTypes.Contains(a.Default as string)) errors.Add(aw + ": bad default start " + a.Default);
                            break;
                        case "task":
                            if (String.IsNullOrEmpty(a.Path) || !a.Path.StartsWith(@"\")) errors.Add(aw + ": task path must start with \\");
                            break;
                        case "hosts":
                            if (a.Domains == null || a.Domains.Count == 0) { errors.Add(aw + ": no domains"); break; }
                            // Duplicates are found case-insensitively. Example: ["a.com", "A.com"]
                            // reports "a.com", the key taken from the first member of the group.
                            List<string> dups = a.Domains.GroupBy(d => d, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
                            if (dups.Count > 0) errors.Add(aw + ": duplicate domains " + String.Join(", ", dups));
                            foreach (string dom in a.Domains)
                                if (dom.Any(ch => Char.IsWhiteSpace(ch) || ch == '#')) errors.Add(aw + ": bad domain " + dom);
                            break;
                        case "firewall":
                            if (String.IsNullOrEmpty(a.Name)) errors.Add(aw + ": missing rule name");
                            if (String.IsNullOrEmpty(a.Service) && String.IsNullOrEmpty(a.Program)) errors.Add(aw + ": rule needs service or program");
                            break;
                        case "appx":
                            if (String.IsNullOrEmpty(a.Package)) errors.Add(aw + ": missing package");
                            else if (a.Package.Any(ch => !Char.IsLetterOrDigit(ch) && ch != '.' && ch != '-' && ch != '_')) errors.Add(aw + ": bad package name");
                            break;
                        case "feature":
                            if (String.IsNullOrEmpty(a.Name) || a.Name.Any(ch => !Char.IsLetterOrDigit(ch) && ch != '-' && ch != '_' && ch != '.'))
                                errors.Add(aw + ": bad feature name");
                            break;
                        case "applocker":
                            if (String.IsNullOrEmpty(a.Package)) errors.Add(aw + ": missing package");
                            else if (a.Package.Any(ch => ch > 127 || (!Char.IsLetterOrDigit(ch) && ch != '.' && ch != '-' && ch != '_')))
                                errors.Add(aw + ": bad package name");
                            if (String.IsNullOrWhiteSpace(a.Publisher)) errors.Add(aw + ": missing publisher");
                            else if (a.Publisher.Any(ch => ch == '"' || ch == '<' || ch == '>' || ch == '&' || ch > 127))
                                errors.Add(aw + ": bad publisher");
                            Guid ruleGuid;
                            // GUIDs are compared as values, so the same GUID written in different
                            // case or format counts as a duplicate.
                            if (!Guid.TryParse(a.Name ?? "", out ruleGuid)) errors.Add(aw + ": rule name must be a GUID");
                            else if (!ruleGuids.Add(ruleGuid)) errors.Add(aw + ": duplicate rule GUID " + ruleGuid);
                            break;
                    }
                }
            }
            return errors;
        }

        private static void CheckOs(List<string> errors, string where, string os)
        {
            if (os != null && os != "win10" && os != "win11")
                errors.Add(where + ": bad os " + os);
        }

        private static void CheckBuilds(List<string> errors, string where, int min, int max)
        {
            // A negative value gives a single message and skips the order check.
            if (min < 0 || max < 0) { errors.Add(where + ": minBuild/maxBuild must not be negative"); return; }
            // Zero means unset, so min 19041 with max 0 passes, while min 22000 with max 19045
            // fails.
            if (min > 0 && max > 0 && min > max) errors.Add(where + ": minBuild > maxBuild");
        }

        private static void CheckText(List<string> errors, string where, LocalizedText t)
        {
            foreach (string lang in Languages)
            {
                string v;
                // A null text reports every language as missing, and whitespace-only text counts
                // as missing.
                if (t == null || !t.TryGetValue(lang, out v) || String.IsNullOrWhiteSpace(v))
                    errors.Add(where + ": missing text '" + lang + "'");
            }
        }
    }
}
