using System;
using System.Collections.Generic;
using System.Text;
using WindowsPrivacy.Core;

namespace WindowsPrivacy
{
    /// <summary>
    /// The About texts shared by the About dialog and the `about` command:
    /// versions, licence lines and the note on which wording is binding.
    /// </summary>
    public static class AboutInfo
    {
        static readonly string[] Licenses = { "about.license1", "about.license2", "about.license3", "about.license4" };

        /// <summary>Language keys of the licence lines, in the order they are shown.</summary>
        public static IEnumerable<string> LicenseKeys { get { return Licenses; } }

        // The legal wording is written in the first web language (the imprint exists in it);
        // every other language is a translation.
        static string BindingLang { get { return Brand.WebLanguages[0]; } }

        /// <summary>Shown when the screen language is not the binding one; null otherwise.</summary>
        public static string BindingNote
        {
            // The comparison ignores case, so "CS" and "cs" count as the same language. The note
            // is null exactly when the screen language is the binding one, and callers test for
            // null.
            get { return string.Equals(L.Lang, BindingLang, StringComparison.OrdinalIgnoreCase) ? null : L.T("about.bindingNote"); }
        }

        /// <summary>"Version 1.1.4 · catalogue 2026.1" — program and catalogue version.</summary>
        public static string VersionLine(string catalogVersion)
        {
            return L.F("about.version", Report.Version, catalogVersion);
        }

        /// <summary>What `about` prints, line breaks included.</summary>
        public static string CliText(string catalogVersion)
        {
            var sb = new StringBuilder();
            sb.Append(Brand.ProductName).Append('\n');
            sb.Append(VersionLine(catalogVersion)).Append("\n\n");
            sb.Append(L.T("about.licenseHead")).Append('\n');
            foreach (string key in Licenses) sb.Append("  - ").Append(L.T(key)).Append('\n');
            if (BindingNote != null) sb.Append('\n').Append(BindingNote).Append('\n');
            sb.Append('\n').Append(L.T("about.copyright")).Append(" · ").Append(Brand.WebPage(L.Lang, Brand.ProductPath)).Append('\n');
            // Translations may contain "\r\n", so those are folded to '\n' first. Every '\n' then
            // becomes the platform newline, which avoids a doubled "\r\r\n".
            return sb.ToString().Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
        }
    }
}
