using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using WindowsPrivacy.Core;

namespace WindowsPrivacy
{
    /// <summary>
    /// Carries the session language (<see cref="L.Lang"/>) over to WPF: culture, font, and the
    /// language combo boxes of both windows.
    /// </summary>
    public static class UiLanguage
    {
        private static XmlLanguage _language;
        private static FontFamily _font;     // null = WPF's default font
        private static bool _hooked;
        private static bool _pending;

        /// <summary>Gives every window, open or opened later, the session language's culture and font.</summary>
        public static void Apply()
        {
            var culture = L.Culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            _language = XmlLanguage.GetLanguage(culture.IetfLanguageTag);
            var font = L.Info(L.Lang)?.Font;
            _font = string.IsNullOrEmpty(font) ? null : new FontFamily(font);
            if (!_hooked)
            {
                _hooked = true;
                EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                    new RoutedEventHandler((s, e) => { if (e.OriginalSource is Window w) Set(w); }));
            }
            if (Application.Current != null)
                foreach (Window w in Application.Current.Windows) Set(w);
        }

        private static void Set(Window w)
        {
            if (w.Language != _language) w.Language = _language;
            if (_font != null) w.FontFamily = _font;
            else w.ClearValue(Control.FontFamilyProperty);
        }

        /// <summary>Fills the box with the languages (shown by name) and selects the current one; this
        /// fires the box's SelectionChanged.</summary>
        public static void SetUpBox(ComboBox box)
        {
            box.DisplayMemberPath = nameof(LangInfo.Name);
            box.ItemsSource = L.Languages;
            box.SelectedItem = L.Info(L.Lang);
            SetBoxName(box);
            FitBox(box);
        }

        /// <summary>Runs <paramref name="apply"/> once the selection event is over, so the switch may rebuild
        /// the window the box lives in; quick successive selections lead to one switch.</summary>
        public static void Defer(ComboBox box, Action apply)
        {
            if (_pending) return;
            _pending = true;
            box.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                _pending = false;
                apply();
            }));
        }

        /// <summary>Names the box for screen readers and its tooltip in the current language.</summary>
        public static void SetBoxName(ComboBox box)
        {
            AutomationProperties.SetName(box, L.T("ui.language"));
            box.ToolTip = L.T("ui.language");
        }

        /// <summary>Makes the box as wide as its longest language name plus the drop-down arrow.</summary>
        public static void FitBox(ComboBox box)
        {
            box.Width = Math.Ceiling(TextWidth(L.Languages.Select(l => l.Name ?? l.Tag), box.FontSize)) + 40;
        }

        /// <summary>Width in device-independent pixels of the widest text at the given size in the window font.</summary>
        public static double TextWidth(IEnumerable<string> texts, double fontSize)
        {
            var typeface = new Typeface(_font ?? SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            var culture = L.Culture;
            var main = Application.Current?.MainWindow;
            double pixelsPerDip = main != null ? VisualTreeHelper.GetDpi(main).PixelsPerDip : 1.0;
            double widest = 0;
            foreach (var t in texts)
            {
                var ft = new FormattedText(t ?? "", culture, FlowDirection.LeftToRight, typeface, fontSize, Brushes.Black, pixelsPerDip);
                widest = Math.Max(widest, ft.WidthIncludingTrailingWhitespace);
            }
            return widest;
        }
    }
}
