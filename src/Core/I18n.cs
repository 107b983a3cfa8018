using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace WindowsPrivacy.Core
{
    /// <summary>
    /// Localisation. The strings are per-language JSON files ({tag}.json) embedded into this assembly,
    /// and the languages are listed in languages.json. Every lookup falls back to English.
    /// </summary>
    public static class L
    {
        public const string ResourcePrefix = "WindowsPrivacy.lang.";

        /// <summary>Pseudo-locale tag for testing; resolved only while AllowPseudo is set.</summary>
        public const string PseudoTag = "qps-ploc";

        private static string _lang;

        private const string PseudoFrom = "acegiklnorstuyzACEGIKLNORSTUYZ";
        private const string PseudoTo = "áçéĝíķĺñöŕšţüýžÁÇÉĜÍĶĹÑÖŔŠŢÜÝŽ";

        /// <summary>When true, Resolve accepts the pseudo-locale tag.</summary>
        public static bool AllowPseudo { get; set; }

        /// <summary>Active session language; defaults to the machine's UI language.</summary>
        public static string Lang
        {
            get => _lang ?? (_lang = DefaultLang());
            // An unresolvable tag selects the machine default, so Lang is never null.
            set => _lang = Resolve(value) ?? DefaultLang();
        }

        /// <summary>The language to store; null while the pseudo-locale is active.</summary>
        public static string StorableLang => Lang == PseudoTag ? null : Lang;

        /// <summary>
        /// The language registry (languages.json), parsed once. Empty when the resource is missing.
        /// </summary>
        public static IReadOnlyList<LangInfo> Languages => _languages.Value;

        public static LangInfo Info(string tag)
        {
            return Languages.FirstOrDefault(l => string.Equals(l.Tag, tag, StringComparison.OrdinalIgnoreCase));
        }

        private static List<LangInfo> LoadLanguages()
        {
            var infos = new List<LangInfo>();
            string json = ReadResource("languages.json");
            // Without languages.json no tag resolves, DefaultLang gives "en", and every lookup
            // finds nothing.
            if (json == null) return infos;
            var root = Json.ParseObject(json);
            var langs = Json.Arr(root, "languages") ?? new List<object>();
            foreach (var item in langs)
            {
                var d = item as Dictionary<string, object>;
                if (d == null) continue;
                infos.Add(new LangInfo
                {
                    Tag      = Json.Str(d, "tag"),
                    Name     = Json.Str(d, "name"),
                    AltTags  = (Json.StrList(d, "altTags") ?? new List<string>()).ToArray(),
                    Culture  = Json.Str(d, "culture"),
                    Font     = Json.Str(d, "font"),
                });
            }
            return infos;
        }

        /// <summary>
        /// Maps any region-qualified tag to one of the tags in languages.json: exact tag or
        /// alt tag (case-insensitive) first, then progressively shorter tags (cs-CZ → cs).
        /// Unknown → null.
        /// </summary>
        public static string Resolve(string tag)
        {
            if (string.IsNullOrWhiteSpace(tag)) return null;
            // "pt_BR" becomes "pt-BR".
            tag = tag.Trim().Replace('_', '-');
            if (AllowPseudo && string.Equals(tag, PseudoTag, StringComparison.OrdinalIgnoreCase))
                return PseudoTag;
            while (true)
            {
                foreach (var l in Languages)
                    if (string.Equals(l.Tag, tag, StringComparison.OrdinalIgnoreCase)
                        || l.AltTags.Any(a => string.Equals(a, tag, StringComparison.OrdinalIgnoreCase)))
                        return l.Tag;
                int i = tag.LastIndexOf('-');
                // A tag with no hyphen, or one starting with it, has nothing left to shorten.
                if (i <= 0) return null;
                tag = tag.Substring(0, i);
                int j = tag.LastIndexOf('-');
                // "en-u-ca" shortens to "en-u", then to "en".
                if (j > 0 && tag.Length - j - 1 == 1)  // drop a dangling single-char subtag: en-u → en
                    tag = tag.Substring(0, j);
            }
        }

        /// <summary>
        /// The machine's UI language: the first of the OS preferred UI languages that resolves
        /// to one of ours.
        /// </summary>
        public static string DefaultLang()
        {
            return DefaultLang(NativeMethods.PreferredUiLanguages());
        }

        /// <summary>
        /// Pure selection: first Resolve hit wins; with no preferences the current UI culture is
        /// tried; nothing resolvable → "en".
        /// </summary>
        public static string DefaultLang(IEnumerable<string> preferred)
        {
            // Null and blank entries are dropped before choosing.
            var prefs = preferred == null ? null : preferred.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            if (prefs == null || prefs.Count == 0)
                prefs = new List<string> { CultureInfo.CurrentUICulture.Name };
            foreach (string p in prefs)
            {
                string r = Resolve(p);
                // The pseudo-locale is never chosen as a default, even with AllowPseudo set.
                if (r != null && r != PseudoTag) return r;
            }
            return "en";
        }

        /// <summary>
        /// Lazy's default mode is thread-safe, so languages.json is parsed once.
        /// </summary>
        private static readonly Lazy<List<LangInfo>> _languages = new Lazy<List<LangInfo>>(LoadLanguages);

        // Parsed files, cached per tag.
        private static readonly ConcurrentDictionary<string, Dictionary<string, string>> Files =
            new ConcurrentDictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> Empty = new Dictionary<string, string>();

        private static Dictionary<string, string> FileFor(string tag)
        {
            // Only primary tags from languages.json get a file. Anything else, alt tags included,
            // gets the shared empty map.
            tag = Info(tag)?.Tag;
            if (tag == null) return Empty;
            // Under contention the factory may run more than once. Both runs build the same
            // dictionary.
            return Files.GetOrAdd(tag, t =>
            {
                string json = ReadResource(t + ".json");
                // Keys are case-sensitive.
                var dict = new Dictionary<string, string>(StringComparer.Ordinal);
                if (json != null)
                    foreach (var kv in Json.ParseObject(json))
                        dict[kv.Key] = Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
                return dict;
            });
        }

        // The single reader of the embedded resources.
        private static string ReadResource(string name)
        {
            using (var stream = typeof(L).Assembly.GetManifestResourceStream(ResourcePrefix + name))
            {
                if (stream == null) return null;
                using (var r = new StreamReader(stream, System.Text.Encoding.UTF8))
                    return r.ReadToEnd();
            }
        }

        /// <summary>
        /// The string in THIS language's own file, or null when absent from it. Never falls back.
        /// </summary>
        public static string Own(string lang, string key)
        {
            if (lang == PseudoTag) return Pseudo(key, Own("en", key));
            return FileFor(lang).TryGetValue(key, out string s) ? s : null;
        }

        /// <summary>The language's own value, else the English one, else null.</summary>
        public static string In(string lang, string key)
        {
            if (lang == PseudoTag) return Pseudo(key, In("en", key));
            // An empty string in the language's file counts as missing and falls back to English.
            // Own does not do this.
            if (lang != null && FileFor(lang).TryGetValue(key, out string s) && !string.IsNullOrEmpty(s))
                return s;
            return FileFor("en").TryGetValue(key, out s) ? s : null;
        }

        /// <summary>The string in the session language; "{key}" when it is missing.</summary>
        public static string T(string key)
        {
            // A missing key shows as "{key}" so it stays visible in the UI.
            return In(Lang, key) ?? "{" + key + "}";
        }

        /// <summary>The session-language string formatted with the arguments.</summary>
        public static string F(string key, params object[] args)
        {
            try
            {
                return string.Format(CultureInfo.CurrentCulture, T(key), args);
            }
            catch (FormatException)
            {
                // A bad format, e.g. "{2}" with one argument, yields the text followed by the
                // arguments joined by spaces.
                return T(key) + " " + string.Join(" ", args);
            }
        }

        public static bool Has(string key)
        {
            // Only the English file decides whether a key exists.
            return FileFor("en").ContainsKey(key);
        }

        /// <summary>All non-catalogue keys of the English file.</summary>
        public static IEnumerable<string> Keys
        {
            get { return FileFor("en").Keys.Where(k => !IsCatalogKey(k)); }
        }

        public static bool IsCatalogKey(string key)
        {
            return key.StartsWith("item.", StringComparison.Ordinal) || key.StartsWith("cat.", StringComparison.Ordinal);
        }

        /// <summary>The Czech and English own values of a key, or null when the key is unknown.</summary>
        public static string[] Raw(string key)
        {
            if (!Has(key)) return null;
            // Always Czech first, English second. Either can be null.
            return new[] { Own("cs", key), Own("en", key) };
        }

        /// <summary>The culture of the session language; invariant when unknown.</summary>
        public static CultureInfo Culture
        {
            get
            {
                // The pseudo-locale formats with English's culture.
                string name = Info(Lang == PseudoTag ? "en" : Lang)?.Culture;
                try
                {
                    return string.IsNullOrEmpty(name) ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo(name);
                }
                catch (CultureNotFoundException)
                {
                    return CultureInfo.InvariantCulture;
                }
            }
        }

        private static string Date(DateTime d, string key, string fallback)
        {
            string format = In(Lang, key) ?? fallback;
            try
            {
                return d.ToString(format, Culture);
            }
            catch (FormatException)
            {
                // A format string from a language file that fails falls back to the built-in
                // pattern in invariant culture.
                return d.ToString(fallback, CultureInfo.InvariantCulture);
            }
        }

        public static string FormatDate(DateTime d)
        {
            return Date(d, "fmt.date", "d MMMM yyyy");
        }

        public static string FormatDateTime(DateTime d)
        {
            return Date(d, "fmt.dateTime", "yyyy-MM-dd HH:mm");
        }

        public static string FormatReportDate(DateTime d)
        {
            return Date(d, "fmt.reportDate", "dd.MM.yyyy HH:mm:ss");
        }

        /// <summary>"label: value" in the session language's layout.</summary>
        public static string Label(string label, string value)
        {
            string format = In(Lang, "fmt.labelValue") ?? "{0}: {1}";
            try
            {
                return string.Format(format, label, value);
            }
            catch (FormatException)
            {
                return label + ": " + value;
            }
        }

        /// <summary>
        /// Pseudo-localises an English string: accented letters outside {placeholders}, padding
        /// for longer text, wrapped in brackets. Format strings and file filters stay as they are.
        /// </summary>
        public static string Pseudo(string key, string en)
        {
            if (en == null) return null;
            // Format strings and file filters must stay parseable, so they are returned untouched.
            if (key.StartsWith("fmt.", StringComparison.Ordinal) || key.EndsWith("Filter", StringComparison.Ordinal))
                return en;
            var sb = new System.Text.StringBuilder("[");
            int depth = 0;
            foreach (char ch in en)
            {
                // Text inside braces, nested ones included, is copied as is so placeholders like
                // "{0}" survive. A stray "}" at depth 0 never drives depth negative.
                if (ch == '{') depth++;
                if (depth == 0)
                {
                    int i = PseudoFrom.IndexOf(ch);
                    sb.Append(i >= 0 ? PseudoTo[i] : ch);
                }
                else
                {
                    sb.Append(ch);
                }
                if (ch == '}' && depth > 0) depth--;
            }
            // Padding is 40% of the length, at least 2, in blocks of up to five. A 20-character
            // string gets 8, appended as " ŵŵŵŵŵ ŵŵ".
            int pad = Math.Max(2, (int)Math.Round(en.Length * 0.4));
            for (int i = 0; i < pad; i += 6)
                sb.Append(' ').Append("ŵŵŵŵŵ", 0, Math.Min(5, pad - i));
            return sb.Append(']').ToString();
        }
    }

    /// <summary>
    /// Text per language tag. Missing languages fall back to the language files (via Key), then
    /// to English, then to any non-empty value.
    /// </summary>
    public class LocalizedText : Dictionary<string, string>
    {
        public LocalizedText() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public string Key { get; set; }

        public string Get(string lang)
        {
            string s;
            // An empty value counts as absent.
            if (lang != null && TryGetValue(lang, out s) && !string.IsNullOrEmpty(s)) return s;
            // Pseudo text is built from this text's own English value.
            if (lang == L.PseudoTag) return L.Pseudo(Key ?? "", Get("en"));
            if (lang != null && Key != null)
            {
                s = L.Own(lang, Key);
                if (!string.IsNullOrEmpty(s)) return s;
            }
            if (TryGetValue("en", out s) && !string.IsNullOrEmpty(s)) return s;
            // Last resort is any non-empty value, else "".
            return Values.FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? "";
        }
    }
}
