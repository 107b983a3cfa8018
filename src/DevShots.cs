/*
 * Renders one named dialog in a real window so it can be captured as a PNG plus a text layout
 * report. Run builds the window through Build and waits until it has rendered and the dispatcher
 * is idle. It then has Save draw the content into the image and LayoutReport write clipping
 * findings beside it before closing the window. Build fills each dialog with sample data taken
 * from the session's catalog and system info. The "status" name instead stacks status cards on one
 * surface. LayoutReport walks the visual tree recursively and measures text with FormattedText at
 * the root's DPI.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WindowsPrivacy.Core;

namespace WindowsPrivacy
{
    /// <summary>Development tool: renders a dialog offscreen, writes it as a PNG together with a layout
    /// report, then exits.
    ///   names: level:recommended|maximum|basic-down, revertall, cleanup, watch, about, result-partial,
    ///          leftover, confirm-advanced, error-advanced, status</summary>
    public static class DevShots
    {
        /// <summary>
        /// Returns 2 without showing anything when Build does not know the name; otherwise it
        /// returns whatever app.Run returns for this window.
        /// </summary>
        public static int Run(System.Windows.Application app, AppSession s, string name, string path)
        {
            Window win = Build(name, s);
            if (win == null) return 2;
            win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Capture is deferred to ContentRendered so that the content already has its laid-out
            // ActualWidth and ActualHeight when Save and LayoutReport read them.
            win.ContentRendered += async (o, e) =>
            {
                await System.Threading.Tasks.Task.Delay(400);
                // Posting an empty action at ApplicationIdle priority completes only after
                // higher-priority layout and render work queued on the dispatcher has run; this
                // follows the fixed 400 ms delay.
                await win.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                Save(win, path);
                // The report is written next to the image with ".txt" appended, starting with the
                // current language; write failures are swallowed so the window is still closed.
                try { File.WriteAllText(path + ".txt", "lang=" + L.Lang + "\r\n" + LayoutReport((FrameworkElement)win.Content)); }
                catch { }
                win.Close();
            };
            return app.Run(win);
        }

        /// <summary>
        /// Returns null for an unrecognised name, which Run turns into exit code 2. needsUac is
        /// true whenever the process is not running as administrator, and it is passed to most of
        /// the dialogs.
        /// </summary>
        static Window Build(string name, AppSession s)
        {
            Catalog cat = s.Catalog; SystemInfo sys = s.Sys;
            bool needsUac = !sys.IsAdmin;
            switch (name)
            {
                case "level:recommended": return SimpleDialogs.BuildApply(null, cat, sys, "recommended", needsUac, null);
                case "level:maximum": return SimpleDialogs.BuildApply(null, cat, sys, "maximum", needsUac, null);
                case "level:basic-down":
                    var plan = new LevelPlan { Target = "basic" };
                    // Sample lowering plan: every item applicable at "recommended" that is not in
                    // the "basic" preset is listed for reverting.
                    plan.ToRevert.AddRange(SimpleLevels.ApplicableItems(cat, sys, "recommended").Where(i => !i.InPreset("basic")));
                    return SimpleDialogs.BuildLower(null, "basic", plan, needsUac);
                case "revertall": return SimpleDialogs.BuildRevertAll(null, 33, 2, true, needsUac);
                case "cleanup":
                    var pool = SimpleLevels.CleanupItems(cat, sys);
                    // Marks all but the last two cleanup items as installed, keeping at least one:
                    // 5 items take 3, 2 items take Max(1, 0) = 1, and an empty pool yields an
                    // empty list.
                    var installed = pool.Take(Math.Max(1, pool.Count - 2)).Select(a => a.Id).ToList();
                    return SimpleDialogs.BuildCleanup(null, pool, installed, needsUac, out _);
                case "watch": return new WatchDialog(true, "notify");
                case "about": return new AboutDialog(cat.Version, null);
                case "result-partial": return SimpleDialogs.BuildResult(null, L.T("simple.resOk"), 2, true);
                case "leftover": return SimpleDialogs.BuildLeftover(null, new[] { "AdvancedSystemCareService17" }, needsUac);
                case "confirm-advanced":
                    // Takes the first six catalog items that apply to this system, named in the
                    // current language. Any risk other than "safe" is appended in parentheses.
                    var advItems = cat.Items.Where(sys.Applies).Take(6).Select(i => i.Name.Get(L.Lang)
                        + (i.Risk == "safe" ? "" : "  (" + Report.RiskText(i.Risk) + ")")).ToList();
                    return SimpleDialogs.BuildConfirm(null, L.F("ui.confirmApply", advItems.Count), null,
                        L.T("ui.applyOne"), advItems, L.F("ui.confirmIrreversible", 1));
                case "error-advanced":
                    return SimpleDialogs.BuildInfo(null, L.T("st.error"), null, SimpleDialog.BarKind.Danger,
                        L.F("simple.detectFailed", "Access is denied."));
                case "status": return StatusVariants();
            }
            return null;
        }

        /// <summary>The status cards the main window can show, stacked on one surface.</summary>
        static Window StatusVariants()
        {
            var wrap = new System.Windows.Controls.StackPanel { Margin = new Thickness(24) };
            string lvl = SimpleDialogs.LevelTitle("recommended");
            // StatusTexts is called with a count of 33 for "ok" and 3 otherwise. "reverted" and
            // "failed" get their own action buttons, and "reverted" also gets a failed-items row.
            // "ok" replaces the subtitle with a support text and a support button.
            foreach (var v in new[] { "reverted", "partial", "ok", "found", "some", "failed" })
            {
                SimpleWindow.StatusTexts(v, lvl, v == "ok" ? 33 : 3, out string kind, out string head, out string sub);
                System.Windows.Controls.Button action = null;
                var extra = new List<UIElement>();
                if (v == "reverted") { action = new Button { Content = L.T("simple.reapply"),
                    Style = (Style)Application.Current.FindResource("PrimaryButton"), MinHeight = 40, Padding = new Thickness(18, 4, 18, 4) };
                    extra.Add(SimpleWindow.FailedRow(2, null)); }
                if (v == "failed") { action = new Button { Content = L.T("simple.details"),
                    Style = (Style)Application.Current.FindResource("LinkButton"), FontSize = 14, FontWeight = FontWeights.SemiBold }; }
                if (v == "ok") { sub = L.T("simple.statusOkSupport"); action = WebLink.SupportButton(false, null); }
                var card = SimpleWindow.StatusCard(kind, head, sub, action, extra);
                card.Margin = new Thickness(0, 0, 0, 10);
                wrap.Children.Add(card);
            }
            // The error card is built directly with kind "err" and a retry button, since "err" is
            // not among the loop's variants.
            var err = SimpleWindow.StatusCard("err", L.F("simple.detectFailed", "Access is denied."), null,
                new System.Windows.Controls.Button { Content = L.T("simple.retry"), Style = (Style)Application.Current.FindResource("PrimaryButton"),
                    MinHeight = 40, Padding = new Thickness(18, 4, 18, 4) }, null);
            wrap.Children.Add(err);
            // A second "ok" text set with a count of 0 supplies the kind and texts for a last card
            // that carries an unstable-items row instead of an action.
            SimpleWindow.StatusTexts("ok", lvl, 0, out string nt, out string nm, out string ns);
            var na = SimpleWindow.StatusCard(nt, nm, ns, null, new List<UIElement> { SimpleWindow.UnstableRow(2, null) });
            na.Margin = new Thickness(0, 10, 0, 0);
            wrap.Children.Add(na);
            wrap.Children.Add(SimpleWindow.Note("WarnBg", "WarnLineBrush",
                "Nalezeno: IObit Advanced SystemCare (služba AdvancedSystemCareService17). "
                + "Služba při údržbě přepisuje nastavení zpět.", 10, 0, false));
            // Fixed width with height sized to content, so the whole stack is laid out and
            // captured. Brushes come from application resources.
            var win = new Window { Title = "AlriNor Privacy Protector", Width = 860, SizeToContent = SizeToContent.Height,
                Content = wrap, Background = (Brush)Application.Current.FindResource("BgBrush"),
                Foreground = (Brush)Application.Current.FindResource("TextBrush"), FontSize = 15,
                UseLayoutRounding = true };
            ThemeManager.Attach(win);
            return win;
        }

        /// <summary>Brush of an element's own rendering, with the viewbox set to the element's bounds at its
        /// visual offset, so it can be drawn at its real laid-out size.</summary>
        internal static VisualBrush ExactBrush(FrameworkElement e)
        {
            // Absolute units make the viewbox use these DIP values directly rather than fractions
            // of the brush content. For example, offset (24, 24) and size 812×600 map exactly that
            // region onto the target rectangle.
            var off = VisualTreeHelper.GetOffset(e);
            return new VisualBrush(e) { Viewbox = new System.Windows.Rect(off.X, off.Y, e.ActualWidth, e.ActualHeight),
                                        ViewboxUnits = BrushMappingMode.Absolute };
        }

        /// <summary>Clipping found in the visual tree, reported as text lines: a TextBlock whose single line,
        /// widest word or wrapped height does not fit its box; a button-like control whose desired width
        /// exceeds its actual width; and a text or button element whose right edge reaches past an ancestor.</summary>
        internal static string LayoutReport(FrameworkElement root)
        {
            // Findings are collected here by Flag during the walk; identical lines are merged
            // afterwards.
            var found = new List<string>();
            // FormattedText needs the pixels per DIP of the root's own visual.
            double dip = VisualTreeHelper.GetDpi(root).PixelsPerDip;
            // Any exception during the walk replaces the whole report with "clipped=n/a" followed
            // by the exception type and message.
            try { Walk(root); }
            catch (Exception ex) { return "clipped=n/a" + System.Environment.NewLine + "error=" + ex.GetType().Name + ": " + ex.Message + System.Environment.NewLine; }
            // The count covers all distinct findings, but at most 40 of them are listed.
            var distinct = found.Distinct().ToList();
            return "clipped=" + distinct.Count + "\r\n"
                + string.Join("\r\n", distinct.Take(40)) + (distinct.Count > 0 ? "\r\n" : "");

            // Each finding is one line of the form clip=kind|need>have|text. Newlines in the text
            // become spaces, the text is cut to 60 characters, and null text becomes empty.
            // Example: ("line", 212.34, 180, "Apply") gives "clip=line|212.3>180|Apply".
            void Flag(string kind, FrameworkElement e, double need, double have, string text)
                => found.Add($"clip={kind}|{Fmt(need)}>{Fmt(have)}|{(text ?? "").Replace("\n", " ").Substring(0, Math.Min(60, (text ?? "").Length))}");
            void Walk(DependencyObject d)
            {
                if (d is FrameworkElement fe)
                {
                    // Returning here also skips the child loop, so an invisible element prunes its
                    // whole subtree.
                    if (!fe.IsVisible) return;
                    // List and combo items are skipped together with their content.
                    if (fe is ListViewItem || fe is ComboBoxItem) return;
                    // Skips unmeasured or empty TextBlocks and any TextBlock whose text equals the
                    // window title string.
                    if (fe is TextBlock tb && tb.ActualWidth > 0 && !string.IsNullOrEmpty(tb.Text) && tb.Text != "AlriNor Privacy Protector")
                    {
                        var ft = new FormattedText(
                            tb.Text, tb.Language.GetSpecificCulture(), tb.FlowDirection,
                            new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch),
                            tb.FontSize, Brushes.Transparent, dip);
                        // Text can only use the width inside the padding.
                        double avail = tb.ActualWidth - tb.Padding.Left - tb.Padding.Right;
                        if (tb.TextWrapping == TextWrapping.NoWrap)
                        {
                            // A 1 DIP tolerance absorbs rounding: a 181.5-wide line in 180
                            // available is flagged, while 180.8 is not.
                            if (ft.WidthIncludingTrailingWhitespace > avail + 1)
                                Flag("line", fe, ft.WidthIncludingTrailingWhitespace, avail, tb.Text);
                        }
                        else
                        {
                            // MinWidth is the width of the widest unbreakable word, so this
                            // catches a word that cannot fit even after wrapping.
                            if (ft.MinWidth > avail + 1)
                                Flag("word", fe, ft.MinWidth, avail, tb.Text);
                            ft.MaxTextWidth = Math.Max(1, avail + 2);   // rewrap as WPF does at this width; tolerates sub-pixel rounding
                            if (ft.Height > tb.ActualHeight + 1)
                                Flag("height", fe, ft.Height, tb.ActualHeight, tb.Text);
                        }
                    }
                    else if (fe is Control c && (c is Button || c is ComboBox || c is ToggleButton || c is CheckBox || c is RadioButton))
                    {
                        // DesiredSize includes the margins and ActualWidth does not, so the
                        // margins are removed before the two are compared.
                        double need = c.DesiredSize.Width - c.Margin.Left - c.Margin.Right;
                        if (need > c.ActualWidth + 1)
                            Flag(c.GetType().Name, c, need, c.ActualWidth, (c as ContentControl)?.Content?.ToString());
                    }
                    // Only TextBlocks, ComboBoxes and buttons with plain string content are
                    // checked against their ancestors' widths.
                    bool iscontrol = fe is TextBlock || fe is ComboBox || (fe is ButtonBase bb && bb.Content is string);
                    if (iscontrol && fe != root && fe.ActualWidth > 0)
                        try
                        {
                            // Climbs ancestor by ancestor. TransformToAncestor throws
                            // InvalidOperationException when the two are not connected, and the
                            // catch below ignores that element.
                            for (FrameworkElement anc = VisualTreeHelper.GetParent(fe) as FrameworkElement; anc != null; anc = VisualTreeHelper.GetParent(anc) as FrameworkElement)
                            {
                                if (anc is ScrollContentPresenter) break;        // content scrolled inside a ScrollViewer is not a cut
                                // Gets fe's bounds in the ancestor's coordinates; its right edge
                                // is compared with the ancestor's width, using the same 1 DIP
                                // tolerance.
                                Rect r = fe.TransformToAncestor(anc).TransformBounds(new Rect(0, 0, fe.ActualWidth, fe.ActualHeight));
                                if (anc.ActualWidth > 0 && r.Right > anc.ActualWidth + 1)
                                {
                                    Flag("cut:" + fe.GetType().Name + "/" + anc.GetType().Name, fe, r.Right, anc.ActualWidth,
                                        (fe as TextBlock)?.Text ?? (fe as ContentControl)?.Content?.ToString());
                                    // Only the nearest ancestor that cuts the element is reported.
                                    break;
                                }
                                // Climbing stops at the root, so window chrome above the content
                                // is never compared.
                                if (anc == root) break;
                            }
                        }
                        catch (InvalidOperationException) { }
                }
                // Children are visited whether or not the element was flagged. Nodes that are not
                // FrameworkElements are only passed through to their children.
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++) Walk(VisualTreeHelper.GetChild(d, i));
            }
        }

        /// <summary>
        /// Invariant culture keeps a dot as the separator in any UI language: 212.34 gives "212.3"
        /// and 180.0 gives "180".
        /// </summary>
        internal static string Fmt(double v) => v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

        static void Save(Window w, string path)
        {
            var root = (FrameworkElement)w.Content;
            var dpi = VisualTreeHelper.GetDpi(w);
            // The image covers the root plus its margins. The margin area is filled with the
            // window background, and the root is painted through ExactBrush at its margin offset.
            double ww = root.ActualWidth + root.Margin.Left + root.Margin.Right;
            double hh = root.ActualHeight + root.Margin.Top + root.Margin.Bottom;
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                dc.DrawRectangle(w.Background, null, new System.Windows.Rect(0, 0, ww, hh));
                dc.DrawRectangle(ExactBrush(root), null, new System.Windows.Rect(root.Margin.Left, root.Margin.Top, root.ActualWidth, root.ActualHeight));
            }
            // Pixel size is the DIP size times the DPI scale, rounded up. For example, 860 DIP at
            // scale 1.5 gives 1290 pixels with 144 DPI metadata.
            var bmp = new RenderTargetBitmap((int)Math.Ceiling(ww * dpi.DpiScaleX), (int)Math.Ceiling(hh * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            bmp.Render(dv);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            // File.Create overwrites an existing file at the path.
            using (var fs = File.Create(path)) enc.Save(fs);
        }
    }
}
