using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using WindowsPrivacy.Core;

namespace WindowsPrivacy
{
    /// <summary>
    /// Light, dark or high-contrast window theme: picks it with <see cref="ThemeChoice"/> from Windows'
    /// app theme of the target user and the high-contrast setting, puts the theme's brushes into the
    /// application resources and follows a later switch in Windows (or a forced one).
    /// </summary>
    public static class ThemeManager
    {
        private const string PersonalizeKey = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

        // key, light, dark, system colour for high contrast
        private static readonly string[][] Palette =
        {
            new[] { "BgBrush",           "#F3F4F6", "#1C1C1E", "Window" },
            new[] { "PanelBrush",        "#FFFFFF", "#2A2A2D", "Window" },
            new[] { "TextBrush",         "#1B1B1F", "#F2F2F2", "WindowText" },
            new[] { "SubtleBrush",       "#5C6068", "#A9ADB4", "WindowText" },
            new[] { "LineBrush",         "#DADCE0", "#404146", "WindowText" },
            new[] { "AccentBrush",       "#0B5CAD", "#4C9AFF", "Highlight" },
            new[] { "AccentSoftBrush",   "#E3EEFA", "#1E3350", "Window" },
            new[] { "AccentTextBrush",   "#0B5CAD", "#7DB5FF", "HotTrack" },
            new[] { "OnAccentBrush",     "#FFFFFF", "#0B1220", "HighlightText" },
            new[] { "MeterOffBrush",     "#D5D9DF", "#47494E", "GrayText" },
            new[] { "StatusBorderBrush", "#1F000000", "#33FFFFFF", "WindowText" },
            new[] { "OkBg",              "#E3F4E8", "#1E3B29", "Window" },
            new[] { "OkFg",              "#1B6E35", "#7EDC9A", "WindowText" },
            new[] { "WarnBg",            "#FFF4DE", "#3D3117", "Window" },
            new[] { "WarnFg",            "#8A5300", "#F5C76B", "WindowText" },
            new[] { "WarnLineBrush",     "#E0A100", "#D9A233", "Highlight" },
            new[] { "ErrBg",             "#FDE7E9", "#45201F", "Window" },
            new[] { "ErrFg",             "#B3261E", "#FF8A80", "WindowText" },
            new[] { "InfoBg",            "#E6F0FB", "#1C2F47", "Window" },
            new[] { "InfoFg",            "#0B5CAD", "#7DB5FF", "WindowText" },
            new[] { "NaBg",              "#EEEFF1", "#34363A", "Window" },
            new[] { "NaFg",              "#5C6068", "#B0B3B8", "WindowText" },
            new[] { "SupportFg",         "#C2185B", "#F48FB1", "WindowText" },
        };

        private static SystemInfo _sys;
        private static string _forced;
        private static bool _following;

        public static UiTheme Current { get; private set; } = UiTheme.Light;

        /// <summary>Raised on the UI thread after every theme switch.</summary>
        public static event EventHandler Changed;

        /// <summary>Chooses the theme (<paramref name="forced"/> = light|dark|hc wins) and starts
        /// following Windows' theme settings.</summary>
        public static void Initialize(SystemInfo sys, string forced)
        {
            _sys = sys;
            _forced = forced;
            Switch(Resolve(), true);
            if (_following) return;
            _following = true;
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
            SystemParameters.StaticPropertyChanged += OnSystemParameterChanged;
            // SystemEvents holds static handlers: let go of them with the application
            Application.Current.Exit += (s, e) =>
            {
                SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
                SystemParameters.StaticPropertyChanged -= OnSystemParameterChanged;
            };
        }

        /// <summary>Switches to <paramref name="theme"/> (light|dark|hc) from now on.</summary>
        public static void Force(string theme)
        {
            _forced = theme;
            Switch(Resolve(), false);
        }

        /// <summary>Keeps the window's title bar (and, where the window sets none, its text colour)
        /// with the theme.</summary>
        public static void Attach(Window window)
        {
            if (window.ReadLocalValue(Control.ForegroundProperty) == DependencyProperty.UnsetValue)
                window.SetResourceReference(Control.ForegroundProperty, "TextBrush");
            EventHandler onChange = (s, e) => TitleBar(window);
            window.SourceInitialized += onChange;
            Changed += onChange;
            window.Closed += (s, e) => Changed -= onChange;
            TitleBar(window);   // already shown
        }

        private static void TitleBar(Window window)
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd != IntPtr.Zero) NativeMethods.SetDarkTitleBar(hwnd, Current == UiTheme.Dark);
        }

        private static UiTheme Resolve()
            => ThemeChoice.Resolve(AppsUseLightTheme(), SystemParameters.HighContrast, _forced);

        /// <summary>Windows' app theme of the user whose settings we look after (HKU\SID when that is
        /// not the user of this process); null when unset or unreadable, which means light.</summary>
        private static int? AppsUseLightTheme()
        {
            try
            {
                var path = ResolvedRegPath.Resolve(PersonalizeKey, _sys);
                using (var root = path.OpenBase())
                using (var key = root.OpenSubKey(path.SubKey))
                    return key?.GetValue("AppsUseLightTheme") is int v ? v : (int?)null;
            }
            catch (Exception) { return null; }
        }

        private static void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            // the app theme arrives as General ("ImmersiveColorSet"), high contrast as Accessibility/Color
            if (e.Category == UserPreferenceCategory.General || e.Category == UserPreferenceCategory.Color
                || e.Category == UserPreferenceCategory.Accessibility || e.Category == UserPreferenceCategory.VisualStyle)
                Follow();
        }

        private static void OnSystemParameterChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SystemParameters.HighContrast)) Follow();
        }

        // SystemEvents may call from its own thread: the resources belong to the UI thread
        private static void Follow()
        {
            var app = Application.Current;
            if (app == null) return;
            app.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => Switch(Resolve(), false)));
        }

        /// <summary>Puts the theme's brushes into the application resources and raises Changed. High
        /// contrast is applied again even when it stays, because its system colours may have changed.</summary>
        private static void Switch(UiTheme theme, bool first)
        {
            if (!first && theme == Current && theme != UiTheme.HighContrast) return;
            Current = theme;
            var res = Application.Current.Resources;
            foreach (var row in Palette)
            {
                var brush = new SolidColorBrush(theme == UiTheme.HighContrast ? SystemColor(row[3])
                    : (Color)ColorConverter.ConvertFromString(theme == UiTheme.Dark ? row[2] : row[1]));
                brush.Freeze();
                res[row[0]] = brush;
            }
            if (!first) Changed?.Invoke(null, EventArgs.Empty);
        }

        private static Color SystemColor(string name)
        {
            switch (name)
            {
                case "WindowText": return SystemColors.WindowTextColor;
                case "Highlight": return SystemColors.HighlightColor;
                case "HighlightText": return SystemColors.HighlightTextColor;
                case "HotTrack": return SystemColors.HotTrackColor;
                case "GrayText": return SystemColors.GrayTextColor;
                default: return SystemColors.WindowColor;
            }
        }
    }
}
