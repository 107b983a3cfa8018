using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using WindowsPrivacy;
using WindowsPrivacy.Core;
using Xunit;

namespace AlriNor.PrivacyProtector.Tests
{
    public class DataTests
    {
        // The shipped catalogue passes the validator and gives every simple-mode job work on Windows 10 and 11.
        [Fact]
        public void ShippedCatalogueIsValidAndFeedsEveryLevel()
        {
            Catalog cat = CatalogLoader.LoadEmbedded();
            Assert.Empty(CatalogValidator.Validate(cat));
            // Version.Parse needs a dotted numeric form such as "2026.11.3"; the shipped catalogue
            // must not be older than the legacy one.
            Assert.True(Version.Parse(cat.Version) >= Version.Parse(Profile.LegacyCatalogVersion));
            // Every known action type is used by at least one item.
            Assert.Empty(ActionTypes.All.Except(cat.Items.SelectMany(i => i.Actions).Select(a => a.Type)));

            foreach (SystemInfo sys in new[] { SystemInfo.Synthetic(19045), SystemInfo.Synthetic(26100) })
            {
                foreach (string level in SimpleLevels.Order)
                    Assert.NotEmpty(SimpleLevels.Added(cat, sys, level));
                // "maximum" adds at least one item that breaks something, while "basic" never
                // includes one.
                Assert.Contains(SimpleLevels.Added(cat, sys, "maximum"), i => i.BreaksShort != null);
                Assert.DoesNotContain(SimpleLevels.ApplicableItems(cat, sys, "basic"), i => i.BreaksShort != null);
                Assert.True(SimpleLevels.CleanupItems(cat, sys).Count >= 3);
            }
        }

        // cs and en carry the same keys with the same placeholders, and the specially parsed texts keep their form.
        [Fact]
        public void LanguageFilesMatchKeyForKey()
        {
            Dictionary<string, object> en = Resource("en"), cs = Resource("cs");
            Assert.Equal(new[] { "cs", "en" }, L.Languages.Select(l => l.Tag).OrderBy(t => t));
            Assert.Equal(en.Keys.OrderBy(k => k, StringComparer.Ordinal), cs.Keys.OrderBy(k => k, StringComparer.Ordinal));
            foreach (string key in en.Keys)
            {
                foreach (var file in new[] { en, cs })
                    Assert.False(string.IsNullOrWhiteSpace(file[key] as string), key);
                // Placeholders are compared as sorted distinct sets, so a translation may reorder
                // or repeat them.
                Assert.True(Placeholders(en[key]) == Placeholders(cs[key]), key);
            }

            foreach (LangInfo li in L.Languages)
            {
                // orphan.name is formatted without a guard (PrivacyEngine.Orphan)
                Assert.Contains(@"HKCU\Software\X\Y", string.Format(L.In(li.Tag, "orphan.name"), @"HKCU\Software\X\Y"));
                // A file dialog filter alternates description and pattern, so the number of '|'
                // separated parts must be even.
                Assert.Equal(0, L.In(li.Tag, "ui.profileFilter").Split('|').Length % 2);
                Assert.Equal(0, L.In(li.Tag, "ui.reportFilter").Split('|').Length % 2);
                CultureInfo culture = CultureInfo.GetCultureInfo(li.Culture);
                foreach (string fmt in new[] { "fmt.date", "fmt.dateTime", "fmt.reportDate" })
                    Assert.Contains("2026", new DateTime(2026, 3, 1, 14, 5, 9).ToString(L.In(li.Tag, fmt), culture));
            }
        }

        static Dictionary<string, object> Resource(string tag)
        {
            // A missing language file gives a null stream, and the StreamReader constructor then
            // throws.
            using (Stream s = typeof(L).Assembly.GetManifestResourceStream(L.ResourcePrefix + tag + ".json"))
            using (var r = new StreamReader(s))
                return Json.ParseObject(r.ReadToEnd());
        }

        static string Placeholders(object text)
        {
            // For "{1} of {0}, {0}" this gives "{0},{1}".
            return string.Join(",", Regex.Matches((string)text, @"\{\d+\}").Cast<Match>().Select(m => m.Value).Distinct().OrderBy(v => v));
        }
    }
}
