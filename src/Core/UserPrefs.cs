using System;
using Microsoft.Win32;

namespace WindowsPrivacy.Core
{
    /// <summary>
    /// Per-user choices kept in the registry (Brand.UserRegistryKey), so they survive the elevated
    /// restart and reach the watch: an elevated session addresses the target user's hive.
    /// </summary>
    public static class UserPrefs
    {
        const string LangValue = "Lang";

        /// <summary>The saved language, or null when there is none or it cannot be read.</summary>
        public static string GetLang(SystemInfo sys)
        {
            try
            {
                var rp = ResolvedRegPath.Resolve(Brand.UserRegistryKey, sys);
                using (var root = rp.OpenBase())
                using (var key = root.OpenSubKey(rp.SubKey))
                    return key == null ? null : key.GetValue(LangValue) as string;
            }
            catch (Exception) { return null; }
        }

        public static bool SetLang(SystemInfo sys, string lang)
        {
            try
            {
                var rp = ResolvedRegPath.Resolve(Brand.UserRegistryKey, sys);
                using (var root = rp.OpenBase())
                using (var key = root.CreateSubKey(rp.SubKey))
                    key.SetValue(LangValue, lang, RegistryValueKind.String);
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
