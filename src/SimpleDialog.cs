/*
 * Builds a modal message window in a fluent style: the constructor lays out a fixed-width window
 * with the heading on top, a scrolling body, and a footer and button row docked at the bottom.
 * Text, Bar, Bullets and Add append to the body in call order, while FooterText and UacHint append
 * to the footer. Each Button stores its id in Result and closes the dialog, and Ask shows the
 * window modally and returns that id. Brushes and the primary button style are looked up in the
 * application resources when elements are built, so those keys must exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Automation;
using WindowsPrivacy.Core;
namespace WindowsPrivacy
{
    public class SimpleDialog : Window
    {
        /// <summary>
        /// Selects the background, text and edge-line colours in BuildBar.
        /// </summary>
        public enum BarKind { Warn, Danger, Info }
        /// <summary>
        /// Selects the row marker in BulletLine: Dot is a bullet character, Space is a blank
        /// 14-pixel gap, and Info and Breaks are icons.
        /// </summary>
        public enum Mark { Dot, Breaks, Info, Space }

        /// <summary>
        /// Holds the id of the clicked button; it stays null when the window is closed without a
        /// button.
        /// </summary>
        public string Result { get; private set; }

        private readonly StackPanel _body = new StackPanel();
        /// <summary>
        /// The first button added gets no left margin; each later one is spaced 10 to its left.
        /// </summary>
        private readonly StackPanel _buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 20, 0, 0)
        };
        /// <summary>
        /// Docked above the buttons and outside the scroll viewer, so footer content stays visible
        /// while the body scrolls.
        /// </summary>
        private readonly StackPanel _footer = new StackPanel();

        public SimpleDialog(Window owner, string heading)
        {
            Title = "SystemUtils Privacy Protector";
            Width = 560;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = owner == null;
            // An owner that exists but is not loaded is not used: the dialog centres on the
            // screen, gets no Owner and is still hidden from the taskbar.
            WindowStartupLocation = (owner != null && owner.IsLoaded)
                ? WindowStartupLocation.CenterOwner
                : WindowStartupLocation.CenterScreen;
            if (owner != null && owner.IsLoaded) Owner = owner;

            FontSize = 15;
            Background = Res("PanelBrush");
            Foreground = Res("TextBrush");
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            // Combined with SizeToContent.Height, this cap lets a long body scroll instead of
            // growing past the work area.
            MaxHeight = SystemParameters.WorkArea.Height - 40;
            ThemeManager.Attach(this);

            var root = new DockPanel { Margin = new Thickness(24, 20, 24, 20) };
            // Bottom-docked children stack upward in the order added, so the buttons sit lowest
            // and the footer above them; the scroll viewer, added last, fills the space that
            // remains.
            DockPanel.SetDock(_buttons, Dock.Bottom);
            root.Children.Add(_buttons);
            DockPanel.SetDock(_footer, Dock.Bottom);
            root.Children.Add(_footer);

            var titleBlock = new TextBlock
            {
                Text = heading, FontSize = 20, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10)
            };
            DockPanel.SetDock(titleBlock, Dock.Top);
            root.Children.Add(titleBlock);
            root.Children.Add(new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false });
            Content = root;
            AutomationProperties.SetName(this, heading);
        }

        /// <summary>
        /// FindResource throws when the key is missing.
        /// </summary>
        private static Brush Res(string key) { return (Brush)Application.Current.FindResource(key); }

        public SimpleDialog Text(string text, bool bold = false, bool subtle = false)
        {
            // Null or empty text adds nothing, so callers can pass optional strings directly.
            if (string.IsNullOrEmpty(text)) return this;
            _body.Children.Add(new TextBlock
            {
                Text = text, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0),
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = subtle ? Res("SubtleBrush") : Res("TextBrush")
            });
            return this;
        }

        public SimpleDialog Bar(string text, BarKind kind)
        {
            _body.Children.Add(BuildBar(text, kind));
            return this;
        }

        private static Border BuildBar(string text, BarKind kind)
        {
            // Danger uses the error colours, Warn uses the warning colours, and anything else uses
            // the info background with the accent brush as its edge line.
            string key = kind == BarKind.Danger ? "ErrBg" : (kind == BarKind.Warn ? "WarnBg" : "InfoBg");
            string fg = kind == BarKind.Danger ? "ErrFg" : (kind == BarKind.Warn ? "WarnFg" : "InfoFg");
            string line = kind == BarKind.Danger ? "ErrFg" : (kind == BarKind.Warn ? "WarnLineBrush" : "AccentBrush");
            var mark = Icons.BarMark(kind == BarKind.Info, fg);
            mark.VerticalAlignment = VerticalAlignment.Top;
            mark.Margin = new Thickness(0, 1, 10, 0);
            var tb = new TextBlock
            {
                Text = text, TextWrapping = TextWrapping.Wrap,
                Foreground = Res(kind == BarKind.Info ? "TextBrush" : fg),
                FontWeight = kind == BarKind.Info ? FontWeights.Normal : FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            var inner = new DockPanel();
            DockPanel.SetDock(mark, Dock.Left);
            inner.Children.Add(mark);
            inner.Children.Add(tb);
            // The 3-pixel left border forms a coloured edge line, and only the right-hand corners
            // are rounded.
            return new Border
            {
                Background = Res(key), BorderBrush = Res(line),
                BorderThickness = new Thickness(3, 0, 0, 0),
                CornerRadius = new CornerRadius(0, 8, 8, 0),
                Padding = new Thickness(12, 9, 12, 9), Margin = new Thickness(0, 10, 0, 2),
                Child = inner
            };
        }

        public SimpleDialog Bullets(string head, IList<string> lines, int max = 0, Mark mark = Mark.Dot)
        {
            if (lines == null || lines.Count == 0) return this;
            if (!string.IsNullOrEmpty(head)) Text(head, true);
            // A max of 0 or less shows every line; for example, 7 lines with max 5 show 5 rows
            // plus a row reporting the remaining 2.
            var show = (max > 0 && lines.Count > max) ? lines.Take(max).ToList() : new List<string>(lines);
            foreach (var l in show) _body.Children.Add(BulletLine(l, null, 0, mark));
            if (show.Count < lines.Count)
                _body.Children.Add(BulletLine(L.F("simple.more", lines.Count - show.Count), Res("SubtleBrush"), 0,
                    mark == Mark.Dot ? Mark.Dot : Mark.Space));
            return this;
        }

        public static UIElement BulletLine(string text, Brush fg = null, double size = 0, Mark mark = Mark.Dot)
        {
            // Dot rows are indented 4 with a top gap of 3; icon rows have no indent and a top gap
            // of 5.
            var row = new DockPanel { Margin = new Thickness(mark == Mark.Dot ? 4 : 0, mark == Mark.Dot ? 3 : 5, 0, 0) };
            var tb = new TextBlock
            {
                Text = text, TextWrapping = TextWrapping.Wrap,
                Foreground = fg ?? Res("TextBrush")
            };
            if (size > 0) tb.FontSize = size;
            UIElement marker;
            if (mark == Mark.Dot)
            {
                var dot = new TextBlock { Text = "•", Width = 16, Foreground = fg ?? Res("TextBrush") };
                if (size > 0) dot.FontSize = size;
                marker = dot;
            }
            else
            {
                var ic = (mark == Mark.Space)
                    ? new System.Windows.Controls.Border { Width = 14 }
                    : Icons.ListMark(mark == Mark.Info, mark == Mark.Info ? "SubtleBrush" : "WarnFg");
                ic.VerticalAlignment = VerticalAlignment.Top;
                // Centres a 14-pixel icon on the first text line, taking the line height as about
                // 1.33 times the font size: at the default size of 15 this gives (19.95-14)/2 ≈
                // 2.98, and the offset is clamped to 0 for small fonts.
                ic.Margin = new Thickness(0, Math.Max(0, ((size > 0 ? size : 15) * 1.33 - 14) / 2), 8, 0);
                marker = ic;
            }
            DockPanel.SetDock(marker, Dock.Left);
            row.Children.Add(marker);
            row.Children.Add(tb);
            return row;
        }

        public SimpleDialog Add(UIElement e) { _body.Children.Add(e); return this; }

        public SimpleDialog FooterText(string text)
        {
            if (string.IsNullOrEmpty(text)) return this;
            _footer.Children.Add(new TextBlock
            {
                Text = text, TextWrapping = TextWrapping.Wrap,
                Foreground = Res("SubtleBrush"), Margin = new Thickness(0, 10, 0, 0)
            });
            return this;
        }

        public SimpleDialog UacHint(bool needed)
        {
            // The hint reuses the Info bar style and is added only when needed is true.
            if (needed) _footer.Children.Add(BuildBar(L.T("simple.uacHint"), BarKind.Info));
            return this;
        }

        public Button Button(string id, string text, bool primary = false, bool isDefault = false, bool isCancel = false)
        {
            var b = new Button
            {
                Content = text, MinHeight = 40, MinWidth = 110,
                Padding = new Thickness(18, 6, 18, 6),
                Margin = new Thickness(_buttons.Children.Count == 0 ? 0 : 10, 0, 0, 0),
                IsDefault = isDefault, IsCancel = isCancel,
                FontSize = 15, FontWeight = FontWeights.SemiBold
            };
            if (primary) b.Style = (Style)Application.Current.FindResource("PrimaryButton");
            AutomationProperties.SetName(b, text);
            // Setting DialogResult closes a window shown with ShowDialog; it throws if the window
            // was opened with Show.
            b.Click += (s, e) => { Result = id; DialogResult = true; };
            _buttons.Children.Add(b);
            return b;
        }

        public string Ask()
        {
            // Blocks until the window closes, then returns the id recorded by the clicked button,
            // or null.
            ShowDialog();
            return Result;
        }
    }
}
