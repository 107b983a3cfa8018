/*
 * Holds the fixed names, registry keys, scheduled task and firewall labels, and folder locations
 * the program uses, and builds addresses for pages on the product website. The folder properties
 * are computed again on every read from the current machine's or user's special folders, so
 * nothing here is cached.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace WindowsPrivacy.Core
{
    public static class Brand
    {
        /// <summary>
        /// Only languages listed here get a language segment in web addresses. Any other code,
        /// including null, falls back to the unprefixed page.
        /// </summary>
        public static readonly string[] WebLanguages = { "cs" };
        public const string Collection = "AlriNor";
        public const string CollectionTm = "AlriNor™";
        public const string Product = "Privacy Protector";
        public const string ProductName = Collection + " " + Product;
        public const string ExeName = "AlriNor.PrivacyProtector.exe";
        public const string Website = "alrinor.com";
        public const string SupportPath = "support";
        public const string ProductPath = "privacy-protector";
        public const string ImprintPath = "imprint";
        /// <summary>
        /// The user key carries its hive as a text prefix, while MachineRegistryKey is a bare
        /// subkey path. Each must go to an API that expects that form.
        /// </summary>
        public const string UserRegistryKey = "HKCU\\Software\\AlriNor\\PrivacyProtector";
        public const string MachineRegistryKey = @"Software\AlriNor\PrivacyProtector";
        public const string TaskName = @"\SystemUtils\PrivacyProtector Watch";
        public const string FirewallGroup = Collection + " " + Product;
        public const string TempPrefix = "AlriNor_PrivacyProtector_";

        // "cs/support/" pro podporované jazyky, "support/" jinak. path bez
        // krajních lomítek; s cestou končí lomítkem.
        public static string WebPage(string lang, string path)
        {
            // A null path becomes empty, and slashes are trimmed from both ends, so "/support/"
            // and "support" give the same result.
            string p = (path ?? "").Trim('/');
            string lc = (lang != null && Array.IndexOf(WebLanguages, lang) >= 0) ? lang + "/" : "";
            return "https://" + Website + "/" + lc + (p.Length > 0 ? p + "/" : "");
        }

        // Karta produktu; ?v= se připojí jen pro číslo verze, jinak karta
        // jede bez ?v.
        public static string ProductPage(string lang, string version)
        {
            string url = WebPage(lang, ProductPath);
            // The version needs two to four dot-separated numeric parts. \z rejects a trailing
            // newline, which $ would allow. "1.2.3" is appended, while "1" or "1.2-beta" leaves
            // the page without ?v.
            if (version != null && Regex.IsMatch(version, @"^[0-9]+(\.[0-9]+){1,3}\z"))
                url += "?v=" + version;
            return url;
        }

        private static string CommonAppData
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); }
        }

        public static string DataDir
        {
            get { return Path.Combine(CommonAppData, Collection, "PrivacyProtector"); }
        }

        public static string UserDataDir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    Collection, "PrivacyProtector");
            }
        }

        public static string InstallDir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Collection, "PrivacyProtector");
            }
        }

        /// <summary>
        /// Unlike DataDir, this sits directly under common application data, with no collection
        /// folder between.
        /// </summary>
        public static string LegacyDataDir
        {
            get { return Path.Combine(CommonAppData, "WindowsPrivacy"); }
        }
    }
}
