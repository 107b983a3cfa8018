/*
 * Turns catalog JSON, from an embedded resource or a file, into a Catalog of categories and items
 * with their actions. It can also list every localized text the catalog holds. Parse walks the
 * root's "categories" and "items" arrays in order and copies fields through the Json helpers,
 * filling defaults where keys are absent. Each localized text gets a key built from its owner's
 * id. Parse checks nothing beyond the casts it makes. Rules such as known categories or unique ids
 * are left to CatalogValidator.Validate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace WindowsPrivacy.Core
{
    public static class CatalogLoader
    {
        public const string ResourceName = "WindowsPrivacy.catalog.json";

        public static Catalog LoadEmbedded()
        {
            // GetManifestResourceStream returns null when no resource has this name. The explicit
            // throw then reports the missing name instead of failing later with a
            // NullReferenceException.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
            {
                if (s == null) throw new InvalidOperationException("Embedded catalog not found: " + ResourceName);
                using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                {
                    return Parse(r.ReadToEnd());
                }
            }
        }

        public static Catalog LoadFile(string path)
        {
            return Parse(File.ReadAllText(path, Encoding.UTF8));
        }

        public static Catalog Parse(string json)
        {
            Dictionary<string, object> root = Json.ParseObject(json);
            Catalog cat = new Catalog();
            cat.Version = Json.Str(root, "version");

            // Missing arrays are treated as empty, so JSON with no "categories" or "items" parses
            // to an empty Catalog. Each element is cast to a dictionary, so a non-object entry
            // throws InvalidCastException.
            foreach (object co in Json.Arr(root, "categories") ?? new List<object>())
            {
                Dictionary<string, object> cw = (Dictionary<string, object>)co;
                CatalogCategory c = new CatalogCategory();
                string cid = Json.Str(cw, "id");
                c.Id = cid;
                // Example: category id "privacy" gets key "cat.privacy.name". Name goes through
                // Text rather than OptText, so a missing name still yields an empty LocalizedText
                // carrying the key.
                c.Name = Text(Json.Obj(cw, "name"), "cat." + cid + ".name");
                cat.Categories.Add(c);
            }

            foreach (object io in Json.Arr(root, "items") ?? new List<object>())
            {
                Dictionary<string, object> iw = (Dictionary<string, object>)io;
                CatalogItem it = new CatalogItem();
                it.Id = Json.Str(iw, "id");
                it.Category = Json.Str(iw, "category");
                // Example: item id "ads" gives keys such as "item.ads.desc".
                string prefix = "item." + it.Id + ".";
                it.Name = Text(Json.Obj(iw, "name"), prefix + "name");
                it.Desc = Text(Json.Obj(iw, "desc"), prefix + "desc");
                // Optional texts stay null when absent, and the validator checks them only when
                // present.
                it.Breaks = OptText(Json.Obj(iw, "breaks"), prefix + "breaks");
                it.BreaksShort = OptText(Json.Obj(iw, "breaksShort"), prefix + "breaksShort");
                it.NoticeShort = OptText(Json.Obj(iw, "noticeShort"), prefix + "noticeShort");
                it.BreaksHidden = Json.Bool(iw, "breaksHidden", false);
                it.Expert = Json.Bool(iw, "expert", false);
                it.Cleanup = Json.Bool(iw, "cleanup", false);
                it.EditionNote = OptText(Json.Obj(iw, "editionNote"), prefix + "editionNote");
                it.EditionsFull = Json.StrList(iw, "editionsFull");
                // Risk defaults to "safe" and Presets to an empty list, so callers can iterate
                // presets without a null check. EditionsFull stays null when absent.
                it.Risk = Json.Str(iw, "risk") ?? "safe";
                it.Presets = Json.StrList(iw, "presets") ?? new List<string>();
                it.Os = Json.Str(iw, "os");
                // Absent build limits become 0, which CheckBuilds treats as unset when comparing
                // minimum and maximum.
                it.MinBuild = Json.Int(iw, "minBuild", 0);
                it.MaxBuild = Json.Int(iw, "maxBuild", 0);
                it.OsNote = OsNote(Json.Obj(iw, "osNote"), prefix + "osNote");
                foreach (object ao in Json.Arr(iw, "actions") ?? new List<object>())
                {
                    it.Actions.Add(ParseAction((Dictionary<string, object>)ao));
                }
                cat.Items.Add(it);
            }
            return cat;
        }

        private static ActionDef ParseAction(Dictionary<string, object> o)
        {
            ActionDef a = new ActionDef();
            a.Type = Json.Str(o, "type");
            a.Os = Json.Str(o, "os");
            a.MinBuild = Json.Int(o, "minBuild", 0);
            a.MaxBuild = Json.Int(o, "maxBuild", 0);
            a.Path = Json.Str(o, "path");
            a.Name = Json.Str(o, "name");
            a.Kind = Json.Str(o, "kind");
            // Value and default are kept as the raw parsed objects, so the validator can check
            // their runtime type against Kind. TryGetValue leaves null when the key is missing.
            object v; o.TryGetValue("value", out v); a.Value = v;
            object dv; o.TryGetValue("default", out dv); a.Default = dv;
            a.Start = Json.Str(o, "start");
            a.Stop = Json.Bool(o, "stop", false);
            a.Domains = Json.StrList(o, "domains");
            a.Service = Json.Str(o, "service");
            a.Program = Json.Str(o, "program");
            a.LegacyNames = Json.StrList(o, "legacyNames");
            a.Package = Json.Str(o, "package");
            a.Publisher = Json.Str(o, "publisher");
            a.Since = Json.Str(o, "since");
            return a;
        }

        /// <summary>
        /// An absent note gives null. A note without "text" gets a null Text, which the validator
        /// then reports as missing in every language.
        /// </summary>
        private static CatalogOsNote OsNote(Dictionary<string, object> o, string key)
        {
            if (o == null) return null;
            CatalogOsNote n = new CatalogOsNote();
            n.Os = Json.Str(o, "os");
            n.Text = OptText(Json.Obj(o, "text"), key);
            return n;
        }

        private static LocalizedText Text(Dictionary<string, object> o, string key)
        {
            LocalizedText t = new LocalizedText();
            t.Key = key;
            if (o != null)
            {
                foreach (KeyValuePair<string, object> kv in o)
                {
                    // Each key of the object is a language code. Non-string values are converted
                    // with the invariant culture, so numbers read the same under any system
                    // locale.
                    t[kv.Key] = Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            return t;
        }

        private static LocalizedText OptText(Dictionary<string, object> o, string key)
        {
            return o == null ? null : Text(o, key);
        }

        /// <summary>
        /// Lazily yields each category name, then each item's texts in a fixed order, skipping null
        /// ones. Category names are yielded unconditionally because Text never returns null.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<LocalizedText> Texts(Catalog cat)
        {
            foreach (CatalogCategory c in cat.Categories) yield return c.Name;
            foreach (CatalogItem it in cat.Items)
            {
                foreach (LocalizedText t in new LocalizedText[] { it.Name, it.Desc, it.Breaks, it.BreaksShort, it.NoticeShort, it.EditionNote, (it.OsNote == null ? null : it.OsNote.Text) })
                {
                    if (t != null) yield return t;
                }
            }
        }
    }
}
