/*
 * Opens web links and builds the link buttons for the header and the About window. Open picks its
 * launch path by elevation and never throws: a failure is logged, shown to the user, or both,
 * depending on which of log and owner are given. The button factories set an automation name from
 * the label, so screen readers still get a name when SetCompact collapses part of the content.
 * AboutDialog builds its whole layout in code, with a scrolling body and a fixed button row, and
 * every link in it goes through WebLink.Open. Styles and brushes are looked up in the application
 * resources, so the current theme applies.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using WindowsPrivacy.Core;

namespace WindowsPrivacy
{
    /// <summary>
    /// Opens web links even when the GUI runs elevated:
    /// Process.Start needs the original user, so hand the URL to explorer.exe.
    /// </summary>
    public static class WebLink
    {
        public static void Open(string url, Logger log, Window owner = null)
        {
            try
            {
                // When elevated, explorer.exe from the Windows folder gets the URL as one quoted
                // argument. A null URL becomes empty, and embedded double quotes become %22 so
                // they cannot end the quoting early: a"b is passed as "a%22b". Unelevated, shell
                // execute opens the URL with its default handler.
                if (SystemInfo.IsElevated())
                    Process.Start(new ProcessStartInfo(
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
                        "\"" + (url ?? "").Replace("\"", "%22") + "\"") { UseShellExecute = false });
                else
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Every exception from starting the process ends here. With neither a log nor an
                // owner, the failure passes silently.
                var msg = L.F("ui.openLinkFailed", ex.Message, url);
                if (log != null) log.Warn(msg);
                if (owner != null) SimpleDialogs.Info(owner, msg);
            }
        }

        /// <summary>
        /// The support URL is built for the current UI language, so it is taken at click time.
        /// </summary>
        public static void Support(Logger log, Window owner) { Open(Brand.WebPage(L.Lang, Brand.SupportPath), log, owner); }

        /// <summary>
        /// Unlike the About window's web button, this uses Brand.ProductPage with the program
        /// version.
        /// </summary>
        public static void Product(Logger log, Window owner) { Open(Brand.ProductPage(L.Lang, Report.Version), log, owner); }

        // Header link (Support, About): icon plus label, no border chrome (GhostButton),
        // at least 36 px tall so it never touches the header's 1 px border.
        public static Button HeaderLink(string text, string tip, FrameworkElement icon, RoutedEventHandler click)
        {
            // With no tip, the label doubles as the tooltip. The help text is set only for a
            // non-empty tip.
            var b = new Button
            {
                Style = (Style)System.Windows.Application.Current.FindResource("GhostButton"),
                MinHeight = 36,
                Padding = new System.Windows.Thickness(10, 4, 10, 4),
                FontSize = 14,
                Margin = new System.Windows.Thickness(4, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = tip ?? text
            };
            b.Content = Icons.WithText(text, icon, iconFirst: true);
            AutomationProperties.SetName(b, text);
            if (!string.IsNullOrEmpty(tip)) AutomationProperties.SetHelpText(b, tip);
            b.Click += click;
            return b;
        }

        // Compact header shows icon-only links (tip + automation name stay).
        public static void SetCompact(Button b, bool compact)
        {
            // This only acts when the content is a StackPanel with exactly two children; any other
            // content is left as is. Collapsed removes the second child from layout, so the button
            // shrinks instead of keeping an empty gap.
            var sp = b.Content as StackPanel;
            if (sp != null && sp.Children.Count == 2) sp.Children[1].Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        }

        // Voluntary-support button: theme-aware support style, heart-dollar icon.
        public static Button SupportButton(bool small, RoutedEventHandler click)
        {
            var label = L.T("ui.support");
            // The small variant is 30 px tall at 13 pt with tighter padding; the normal one is 40
            // px at 14 pt. A null click handler leaves the button without one.
            var b = new Button
            {
                Style = (Style)System.Windows.Application.Current.FindResource("SupportButton"),
                Content = Icons.WithText(label, Icons.HeartDollar("SupportFg"), true),
                MinHeight = small ? 30 : 40,
                Padding = small ? new System.Windows.Thickness(10, 2, 12, 2) : new System.Windows.Thickness(16, 4, 18, 4),
                FontSize = small ? 13 : 14,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = L.T("ui.supportTip")
            };
            AutomationProperties.SetName(b, label);
            if (click != null) b.Click += click;
            return b;
        }
    }

    /// <summary>
    /// Info window with the legal wording: brand credit, logo, license notes
    /// and links to the support and product pages.
    /// </summary>
    public class AboutDialog : Window
    {
        public AboutDialog(string catalogVersion, Logger log)
        {
            Title = L.T("ui.about") + " – AlriNor Privacy Protector";
            Width = 560;
            // fit content, cap to the available height so translations never push
            // the links or the Close button off-screen; body scrolls inside
            SizeToContent = SizeToContent.Height;
            // The height cap is the work area height minus 40 px, but never below 420. A 1040 px
            // work area gives 1000, and a 400 px one still gives 420.
            MaxHeight = System.Math.Max(420, SystemParameters.WorkArea.Height - 40);
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontSize = 14;
            Background = Res("PanelBrush");
            Foreground = Res("TextBrush");
            UseLayoutRounding = true;
            ThemeManager.Attach(this);

            var body = new StackPanel { Margin = new Thickness(24, 20, 24, 8) };

            // logo + header: brand name, version, origin
            var head = new StackPanel { Orientation = Orientation.Horizontal };
            head.Children.Add(new ContentControl
            {
                Style = (Style)System.Windows.Application.Current.FindResource("Logo"),
                Width = 40, Height = 40, VerticalAlignment = VerticalAlignment.Center, Focusable = false
            });
            var hv = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            hv.Children.Add(new TextBlock { Text = "AlriNor Privacy Protector", FontSize = 18, FontWeight = FontWeights.SemiBold });
            hv.Children.Add(new TextBlock
            {
                Text = AboutInfo.VersionLine(catalogVersion),
                Foreground = Res("SubtleBrush"), FontSize = 13
            });
            hv.Children.Add(new TextBlock { Text = L.T("about.for"), Foreground = Res("SubtleBrush"), FontSize = 13 });
            head.Children.Add(hv);
            body.Children.Add(head);

            Section(body, "about.purposeHead", L.T("about.purpose"));
            Section(body, "about.howHead", L.T("about.how").Replace("%ProgramData%", "%\u2060ProgramData%")); // word joiner: one unit, no mid-path line wrap
            Section(body, "about.warrantyHead", L.T("about.warranty"));

            body.Children.Add(Heading("about.licenseHead"));
            // Each license key becomes one bullet row. The bullet is docked left, and the text, as
            // the last child, fills the rest, so its wrapped lines stay indented past the bullet.
            foreach (var key in AboutInfo.LicenseKeys)
            {
                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                var bullet = new TextBlock { Text = "•", Margin = new Thickness(2, 0, 8, 0), Foreground = Res("SubtleBrush") };
                DockPanel.SetDock(bullet, Dock.Left);
                row.Children.Add(bullet);
                row.Children.Add(new TextBlock { Text = L.T(key), TextWrapping = TextWrapping.Wrap });
                body.Children.Add(row);
            }

            // This paragraph is added only when a binding note exists.
            if (AboutInfo.BindingNote != null)
                body.Children.Add(new TextBlock
                {
                    Text = AboutInfo.BindingNote, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 8, 0, 0), FontStyle = FontStyles.Italic
                });

            var foot = new TextBlock { Margin = new Thickness(0, 14, 0, 0), Foreground = Res("SubtleBrush"), FontSize = 13 };
            foot.Inlines.Add(new System.Windows.Documents.Run(L.T("about.copyright") + " · "));
            var link = new System.Windows.Documents.Hyperlink(
                    new System.Windows.Documents.Run("alrinor.example")) { Foreground = Res("AccentTextBrush") };
            // The footer link opens the imprint page in the language current at click time.
            link.Click += (s, e) => WebLink.Open(Brand.WebPage(L.Lang, Brand.ImprintPath), log, this);
            AutomationProperties.SetName(link, "alrinor.example");
            foot.Inlines.Add(link);
            body.Children.Add(foot);

            // With horizontal scrolling disabled, the body gets the viewer's width, so the
            // wrapping text blocks wrap instead of widening the window.
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = body,
                Focusable = false
            };

            // The button has no Click handler: closing relies on IsCancel, which WPF honours when
            // the window was opened with ShowDialog. IsDefault lets Enter trigger it as well.
            var close = new Button
            {
                Content = L.T("ui.close"), IsDefault = true, IsCancel = true,
                MinWidth = 96, Style = (Style)System.Windows.Application.Current.FindResource("PrimaryButton"),
                Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
            };
            // Close is docked right and added first, so the links panel added after it fills the
            // remaining width and can wrap.
            DockPanel.SetDock(close, Dock.Right);
            var buttonRow = new DockPanel { Margin = new Thickness(24, 10, 24, 18) };
            buttonRow.Children.Add(close);

            // links: support page + product page
            var links = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            var support = WebLink.SupportButton(true, (s, e) => WebLink.Support(log, this));
            support.Margin = new Thickness(0, 2, 10, 2);
            links.Children.Add(support);
            var web = new Button
            {
                Content = L.T("about.web"),
                Style = (Style)System.Windows.Application.Current.FindResource("LinkButton"),
                FontSize = 14,
                Margin = new Thickness(0, 2, 0, 2),
                VerticalAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetName(web, L.T("about.web"));
            web.Click += (s, e) => WebLink.Open(Brand.WebPage(L.Lang, Brand.ProductPath), log, this);
            links.Children.Add(web);
            buttonRow.Children.Add(links);

            // The button row is docked bottom and added before the scroll viewer. The viewer then
            // takes only the height that is left, so the buttons stay visible when MaxHeight caps
            // the window.
            var host = new DockPanel();
            DockPanel.SetDock(buttonRow, Dock.Bottom);
            host.Children.Add(buttonRow);
            host.Children.Add(scroll);
            Content = host;
            // Focus goes to Close once the window is loaded, so Enter or Escape works at once.
            Loaded += (s, e) => close.Focus();
        }

        /// <summary>
        /// Headings get 16 px above them to set them off from the previous section.
        /// </summary>
        static TextBlock Heading(string key)
        {
            return new TextBlock
            {
                Text = L.T(key), FontWeight = FontWeights.SemiBold, FontSize = 15,
                Margin = new Thickness(0, 16, 0, 4)
            };
        }

        /// <summary>
        /// This adds a heading and its wrapping body text to the panel, in that order.
        /// </summary>
        static void Section(System.Windows.Controls.Panel body, string headKey, string text)
        {
            body.Children.Add(Heading(headKey));
            body.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, LineHeight = 21 });
        }

        /// <summary>
        /// FindResource throws when the key is missing, so every brush key used here must exist in
        /// the application resources.
        /// </summary>
        static System.Windows.Media.Brush Res(string key) { return (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource(key); }
    }
}
