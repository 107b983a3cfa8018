/*
 * Builds small vector icons as WPF elements. Path data strings are parsed into Geometry objects,
 * frozen, and cached by their exact text. Each factory wraps stroked or filled Paths, ellipses or
 * rectangles in a fixed-size Canvas, and some of them scale that Canvas through a Viewbox. Brushes
 * are looked up by key in the application resources each time an icon is built, so
 * Application.Current must define every key used, or FindResource throws. GroupBorder is a
 * separate Border subclass that reports itself to UI Automation as a group.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WindowsPrivacy
{
    /// <summary>Stroked icon set with round caps and joins on small fixed grids. Compound glyphs are a Canvas
    /// of primitives; symbolic geometry (arrows, checkmark) is a Path.</summary>
    public static class Icons
    {
        /// <summary>
        /// Path data drawn on the 12-unit grid that Glyph uses by default.
        /// </summary>
        public const string Check = "M2.5,6.2 L4.7,8.4 L9.5,3.5";
        public const string ChevronRight = "M4.5,2.5 L8,6 L4.5,9.5";
        public const string ChevronDown = "M2.5,4.5 L6,8 L9.5,4.5";
        const string StarData = "M6,1 L7.5,4.1 L10.9,4.6 L8.4,7 L9,10.4 L6,8.8 L3,10.4 L3.6,7 L1.1,4.6 L4.5,4.1 Z";

        /// <summary>
        /// Cache keyed by the data string, so identical strings share one parsed Geometry across
        /// all Paths.
        /// </summary>
        static readonly Dictionary<string, Geometry> Parsed = new Dictionary<string, Geometry>();
        /// <summary>
        /// The brush is resolved once, when the icon is created; it is not bound as a dynamic
        /// resource, so later resource changes do not reach existing icons.
        /// </summary>
        static Brush Res(string key) => (Brush)Application.Current.FindResource(key);
        static Geometry Geo(string data)
        {
            // Freezing makes the cached geometry shareable and unchangeable before it is stored.
            if (!Parsed.TryGetValue(data, out var g)) { g = Geometry.Parse(data); g.Freeze(); Parsed[data] = g; }
            return g;
        }
        /// <summary>
        /// Round caps give zero-length or very short segments a dot shape, which the i and
        /// exclamation marks below rely on.
        /// </summary>
        static Path Stroke(string data, Brush brush, double thickness) => new Path
        {
            Data = Geo(data), Stroke = brush, StrokeThickness = thickness,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
        };

        /// <summary>Stroked glyph on a square canvas of `grid` units; a different `size` scales it through a Viewbox.</summary>
        public static FrameworkElement Glyph(string data, string brushKey, double grid = 12, double thickness = 1.5, double size = 0)
        {
            var canvas = new Canvas { Width = grid, Height = grid, Children = { Stroke(data, Res(brushKey), thickness) } };
            // A size of 0, or one equal to the grid, returns the bare canvas. Any other size
            // scales it in a Viewbox, stroke included: grid 12 at size 18 scales by 1.5.
            if (size <= 0 || size == grid) { canvas.VerticalAlignment = VerticalAlignment.Center; return canvas; }
            return new Viewbox { Width = size, Height = size, Child = canvas, VerticalAlignment = VerticalAlignment.Center };
        }

        /// <summary>Filled star marker on a 12-unit canvas.</summary>
        public static FrameworkElement Star(string brushKey) => new Canvas
        {
            Width = 12, Height = 12, VerticalAlignment = VerticalAlignment.Center,
            Children = { new Path { Data = Geo(StarData), Fill = Res(brushKey) } },
        };

        /// <summary>List-row mark on a 14-unit canvas: circled i or dash.</summary>
        public static FrameworkElement ListMark(bool info, string brushKey)
        {
            var b = Res(brushKey);
            var cv = new Canvas { Width = 14, Height = 14 };
            // An 11-unit circle with a 1.5 margin is centred in the 14-unit canvas (1.5 + 11 +
            // 1.5), with its centre at x = 7.
            cv.Children.Add(new Ellipse { Width = 11, Height = 11, Stroke = b, StrokeThickness = 1.3, Margin = new Thickness(1.5) });
            // A 0.1-long segment with round caps and a thicker stroke renders as the dot of the i.
            if (info) { cv.Children.Add(Stroke("M7,6.3 L7,9.7", b, 1.3)); cv.Children.Add(Stroke("M7,4.3 L7,4.4", b, 1.6)); }
            else cv.Children.Add(Stroke("M4.5,7 L9.5,7", b, 1.3));
            return cv;
        }

        /// <summary>Status disc: filled, bordered circle with a check, an i or an exclamation mark; `size` is the outer size.</summary>
        public static FrameworkElement StatusBadge(string kind, double size = 32)
        {
            // Any kind other than ok, warn, err and info falls back to the Na brushes.
            string fill = kind == "ok" ? "OkBg" : kind == "warn" ? "WarnBg" : kind == "err" ? "ErrBg" : kind == "info" ? "InfoBg" : "NaBg";
            var brush = Res(kind == "ok" ? "OkFg" : kind == "warn" ? "WarnFg" : kind == "err" ? "ErrFg" : kind == "info" ? "InfoFg" : "NaFg");
            var cv = new Canvas { Width = 16, Height = 16 };
            // "ok" draws a check and "none" or "info" draw an i. Every other kind, including
            // unknown ones, draws an exclamation mark.
            if (kind == "ok") cv.Children.Add(Stroke("M4,8.4 L6.8,11.1 L12,5.6", brush, 2.0));
            else if (kind == "none" || kind == "info")
            { cv.Children.Add(Stroke("M8,7 L8,12", brush, 2.0)); cv.Children.Add(Stroke("M8,4.2 L8,4.3", brush, 2.4)); }
            else { cv.Children.Add(Stroke("M8,4 L8,9", brush, 2.0)); cv.Children.Add(Stroke("M8,12.2 L8,12.3", brush, 2.4)); }
            // The ellipse stretches to the full size while the 16-unit glyph scales to half of it.
            // At the default 32, the glyph renders at scale 1; at 24, it renders at 0.75.
            return new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center, Children =
            {
                new Ellipse { Fill = Res(fill), Stroke = Res("StatusBorderBrush"), StrokeThickness = 1 },
                new Viewbox { Width = size / 2, Height = size / 2, Child = cv },
            } };
        }

        /// <summary>Result-card bar mark on an 18-unit canvas: circled i or exclamation mark.</summary>
        public static FrameworkElement BarMark(bool info, string brushKey)
        {
            var b = Res(brushKey);
            var cv = new Canvas { Width = 18, Height = 18 };
            // A 16-unit circle with a margin of 1 fills the 18-unit canvas, centred at 9.
            cv.Children.Add(new Ellipse { Width = 16, Height = 16, Stroke = b, StrokeThickness = 1.5, Margin = new Thickness(1) });
            if (info) { cv.Children.Add(Stroke("M9,8.2 L9,12.6", b, 1.7)); cv.Children.Add(Stroke("M9,5.4 L9,5.5", b, 2.1)); }
            else { cv.Children.Add(Stroke("M9,5 L9,9.8", b, 1.7)); cv.Children.Add(Stroke("M9,12.6 L9,12.7", b, 2.1)); }
            return cv;
        }

        /// <summary>`revert` glyph, 16 canvas with stroke 1.6.</summary>
        public static FrameworkElement Revert(string brushKey)
        {
            var b = Res(brushKey);
            // An open arc with a separate corner-shaped arrowhead at its start.
            return new Canvas { Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center, Children =
            {
                Stroke("M3,8 A5,5 0 1 0 4.6,4.3", b, 1.6),
                Stroke("M3,2.5 L3,5.5 L6,5.5", b, 1.6),
            } };
        }

        /// <summary>`list` glyph: three lines, the last shorter.</summary>
        public static FrameworkElement ListLines(string brushKey)
        {
            var b = Res(brushKey);
            return new Canvas { Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center, Children =
            {
                Stroke("M3,4.5 L13,4.5", b, 1.5), Stroke("M3,8 L13,8", b, 1.5), Stroke("M3,11.5 L10,11.5", b, 1.5),
            } };
        }

        /// <summary>`app-open` glyph: three rounded squares and a plus in the fourth corner.</summary>
        public static FrameworkElement Apps(string brushKey)
        {
            var b = Res(brushKey);
            var cv = new Canvas { Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center };
            // Squares occupy three corners. The plus below is centred at 11.5, the middle of the
            // fourth corner's 9 to 14 span.
            foreach (var p in new[] { new Rect(2, 2, 5, 5), new Rect(9, 2, 5, 5), new Rect(2, 9, 5, 5) })
            {
                var r = new Rectangle { Width = p.Width, Height = p.Height, RadiusX = 1.2, RadiusY = 1.2, Stroke = b, StrokeThickness = 1.4 };
                Canvas.SetLeft(r, p.X); Canvas.SetTop(r, p.Y); cv.Children.Add(r);
            }
            cv.Children.Add(Stroke("M11.5,9.3 L11.5,13.7", b, 1.4));
            cv.Children.Add(Stroke("M9.3,11.5 L13.7,11.5", b, 1.4));
            return cv;
        }

        /// <summary>Three-segment meter; the first `n` segments are filled with AccentBrush, the rest with MeterOffBrush.</summary>
        public static FrameworkElement Meter(int n)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
            // n of 0 or less leaves all three segments off, and 3 or more fills all of them.
            for (int i = 0; i < 3; i++)
                panel.Children.Add(new Rectangle { Width = 22, Height = 6, RadiusX = 3, RadiusY = 3, Margin = new Thickness(0, 0, 4, 0),
                    Fill = Res(i < n ? "AccentBrush" : "MeterOffBrush") });
            return panel;
        }

        /// <summary>`heart-dollar` glyph, 16 canvas; another `size` renders it in a Viewbox at that outer size.</summary>
        public static FrameworkElement HeartDollar(string brushKey, double size = 16)
        {
            var b = Res(brushKey);
            var cv = new Canvas { Width = 16, Height = 16, Children =
            {
                Stroke("M8,14 C8,14 1.6,10 1.6,5.7 C1.6,3.7 3.1,2.2 5,2.2 C6.3,2.2 7.4,2.9 8,4 C8.6,2.9 9.7,2.2 11,2.2 C12.9,2.2 14.4,3.7 14.4,5.7 C14.4,10 8,14 8,14 Z", b, 1.4),
                Stroke("M9.6,6 C9.3,5.4 8.7,5.1 8,5.1 C7.1,5.1 6.5,5.6 6.5,6.2 C6.5,7.6 9.6,7 9.6,8.5 C9.6,9.2 8.9,9.7 8,9.7 C7.2,9.7 6.6,9.3 6.3,8.8", b, 1.2),
                Stroke("M8,4.3 L8,10.6", b, 1.2),
            } };
            // The default size of 16 returns the canvas unscaled; any other size goes through a
            // Viewbox.
            if (size == 16) { cv.VerticalAlignment = VerticalAlignment.Center; return cv; }
            return new Viewbox { Width = size, Height = size, Child = cv, VerticalAlignment = VerticalAlignment.Center };
        }

        /// <summary>`info` circled i; canvas 16, circle 13.</summary>
        public static FrameworkElement Info(string brushKey)
        {
            var b = Res(brushKey);
            return new Canvas { Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center, Children =
            {
                new Ellipse { Width = 13, Height = 13, Stroke = b, StrokeThickness = 1.4, Margin = new Thickness(1.5) },
                Stroke("M8,7.2 L8,11.2", b, 1.5),
                Stroke("M8,4.8 L8,4.9", b, 1.9),
            } };
        }

        /// <summary>`update` refresh double arrow, drawn as open arcs with stroked heads.</summary>
        public static FrameworkElement Update(string brushKey)
        {
            var b = Res(brushKey);
            return new Canvas { Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center, Children =
            {
                Stroke("M13,7 A5,5 0 0 0 4,4.6", b, 1.5),
                Stroke("M13.2,3.2 L13,7 L9.4,6.4", b, 1.5),
                Stroke("M3,9 A5,5 0 0 0 12,11.4", b, 1.5),
                Stroke("M2.8,12.8 L3,9 L6.6,9.6", b, 1.5),
            } };
        }

        /// <summary>Inline icon + text; text-level elements carry a 6px gap.</summary>
        public static StackPanel WithText(string text, FrameworkElement icon, bool iconFirst = false, double gap = 6)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            var tb = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
            // The gap is placed on the side facing the text, and any Margin the icon already had
            // is overwritten.
            if (iconFirst) { icon.Margin = new Thickness(0, 0, gap, 0); panel.Children.Add(icon); panel.Children.Add(tb); }
            else { icon.Margin = new Thickness(gap, 0, 0, 0); panel.Children.Add(tb); panel.Children.Add(icon); }
            return panel;
        }
    }

    /// <summary>A Border that UI Automation identifies as a group.</summary>
    public class GroupBorder : Border
    {
        /// <summary>
        /// The peer makes automation clients see this border as a Group control.
        /// </summary>
        protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
            => new GroupPeer(this);
        class GroupPeer : System.Windows.Automation.Peers.FrameworkElementAutomationPeer
        {
            public GroupPeer(FrameworkElement owner) : base(owner) { }
            protected override System.Windows.Automation.Peers.AutomationControlType GetAutomationControlTypeCore()
                => System.Windows.Automation.Peers.AutomationControlType.Group;
            /// <summary>
            /// Class name reported to automation clients, in place of the default Border.
            /// </summary>
            protected override string GetClassNameCore() => "GroupBorder";
        }
    }
}
