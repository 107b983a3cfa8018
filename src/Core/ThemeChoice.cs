using System;

namespace WindowsPrivacy.Core
{
    /// <summary>
    /// Decides which theme the window uses, without touching the registry or any window.
    ///
    /// The decision is a pure function of the settings and the platform, so the host can apply it
    /// both at startup and after Settings closes.
    /// </summary>
    public static class ThemeChoice
    {
        /// <summary>
        /// A recognised forced value wins over high contrast, which wins over the app setting. Null
        /// or any non-zero value gives Light; only 0 gives Dark.
        /// </summary>
        public static UiTheme Resolve(int? appsUseLightTheme, bool highContrast, string forced)
        {
            UiTheme? chosen = Parse(forced);
            if (chosen.HasValue) return chosen.Value;
            if (highContrast) return UiTheme.HighContrast;
            return appsUseLightTheme == 0 ? UiTheme.Dark : UiTheme.Light;
        }

        public static UiTheme? Parse(string value)
        {
            // Trimmed and case-insensitive: " HC " gives HighContrast. Null or unknown text gives
            // null.
            switch ((value ?? "").Trim().ToLowerInvariant())
            {
                case "light":
                    return UiTheme.Light;
                case "dark":
                    return UiTheme.Dark;
                case "hc":
                case "highcontrast":
                    return UiTheme.HighContrast;
                default:
                    return null;
            }
        }
    }
}
