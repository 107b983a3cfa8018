/*
 * Shows three protection-level cards, a status bar for the chosen or highest applied level, and
 * two tiles for app cleanup and undoing all changes, then runs whatever the user confirms. The
 * Loaded handler calls StartupAsync, which checks the system on a worker thread, and Render then
 * rebuilds the body from the session state; UpdateColumns only re-arranges the existing elements
 * when the width changes. A click passes MayChange and a confirmation dialog into RunAction, which
 * either runs Execute in-process when elevated or restarts the program elevated with an action
 * string such as "apply:basic" that StartupAsync later picks up. The flags _busy, _acting,
 * _switching and _closeAfterBusy coordinate reentry and closing with OnClosing. In screenshot mode
 * the window renders itself to a PNG, writes measurements and closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WindowsPrivacy.Core;

namespace WindowsPrivacy
{
    /// <summary>
    /// The simple interface: three protection levels, cleanup of preinstalled apps and
    /// undoing all changes. The expert page is one click away.
    /// </summary>
    public partial class SimpleWindow : Window
    {
        /// <summary>
        /// Thresholds in device-independent units, compared with ActualWidth. At 1000 wide the
        /// layout is not narrow but is compact; at 700 it is both.
        /// </summary>
        private const double NarrowWidth = 760;        // below this width: tiles stacked vertically
        private const double CompactWidth = 1200;      // below this: tighter spacing and side margins
        /// <summary>
        /// Added to the right padding of the header so its content lines up with the body, whose
        /// viewport loses this width to the vertical scroll bar.
        /// </summary>
        private const double ScrollBarWidth = 12;      // header indented on the right by the scroll bar

        /// <summary>
        /// Session state read and changed throughout: catalog, detected states, profile, engine,
        /// log and context. The same instance is handed to the expert window on a switch.
        /// </summary>
        private readonly AppSession _s;
        /// <summary>
        /// Never null after construction. SimpleAction is cleared on first read in StartupAsync.
        /// </summary>
        private readonly GuiOptions _opts;

        /// <summary>
        /// Keys of the form "&lt;level&gt;:breaks" and "&lt;level&gt;:all" for the disclosures the
        /// user has opened. Each Render creates new Expanders that read their initial state from
        /// this set, so open lists stay open across re-renders.
        /// </summary>
        private readonly HashSet<string> _expanded = new HashSet<string>();
        /// <summary>
        /// Action areas of the level cards, refilled by each Render. They are used only by
        /// FoldMetrics for the screenshot measurements.
        /// </summary>
        private readonly List<FrameworkElement> _actionCells = new List<FrameworkElement>();

        // The fixed 3-/2-column layout requires a correspondingly wide column;
        // narrower, everything is stacked vertically instead.
        // Only the panel is swapped when switching, not the elements: every card
        // and every disclosure thus also keeps the expanded or collapsed state the
        // user left it in.
        private ContentControl _cardsHost;
        /// <summary>
        /// Null until a Render gets past detection. UpdateColumns returns early while the card host
        /// is null.
        /// </summary>
        private ContentControl _tilesHost;

        /// <summary>
        /// Recreated by every Render. UpdateColumns moves these same element objects between a
        /// StackPanel and a UniformGrid.
        /// </summary>
        private List<GroupBorder> _cardList;
        private List<Border> _tileList;

        // null = not set yet; otherwise the width last chosen, so that the layout
        // does not switch on every size change.
        private bool? _narrow, _compact;

        /// <summary>
        /// A new source is created for each Execute run. Its token is placed in the session
        /// context, and OnClosing cancels it when the user confirms closing during a run.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Set by ShowBusy and cleared by HideBusy. While true, clicks, About, theme re-renders,
        /// language changes and switching to the expert page are ignored.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// True only while an operation is making changes (Execute or the leftover cleanup).
        /// OnClosing asks before closing only in that case.
        /// </summary>
        private bool _acting;
        /// <summary>
        /// Set just before Close when handing over to an elevated instance or the expert window, or
        /// after a screenshot, so OnClosing lets the window close without asking.
        /// </summary>
        private bool _switching;
        /// <summary>
        /// Set by OnClosing once the user has confirmed closing during a run. Execute and the
        /// leftover fix close the window as soon as their work has ended.
        /// </summary>
        private bool _closeAfterBusy;
        /// <summary>
        /// Stays false until SetUpBox has filled the language box, so selection changes made while
        /// the box is filled do not trigger a language switch.
        /// </summary>
        private bool _langReady;

        // Error of the last check; null as long as none has failed.
        private string _detectError;

        /// <summary>
        /// Sizes and subscribes only. Detection and any passed-in action wait for Loaded.
        /// </summary>
        public SimpleWindow(AppSession session, GuiOptions opts)
        {
            _s = session;
            // A null options object is replaced with defaults, so later reads of _opts need no
            // null check.
            _opts = opts ?? new GuiOptions();
            InitializeComponent();
            // The icon is loaded from the application's own resources through a pack URI.
            Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri("pack://application:,,,/app.ico"));
            ThemeManager.Attach(this);
            // ThemeManager.Changed is static, so the handler is removed on Closed; otherwise a
            // closed window would keep receiving re-render calls.
            ThemeManager.Changed += OnThemeChanged;
            Closed += delegate { ThemeManager.Changed -= OnThemeChanged; };
            // Never taller/wider than the work area — otherwise the button at the bottom
            // edge of the screen can no longer be reached.
            Rect wa = SystemParameters.WorkArea;
            // Screenshot sizes are applied first and clamped to at least MinWidth and MinHeight.
            if (_opts.ShotWidth > 0) Width = Math.Max(MinWidth, _opts.ShotWidth);
            if (_opts.ShotHeight > 0) Height = Math.Max(MinHeight, _opts.ShotHeight);
            // Both dimensions are limited to the work area minus 16. For example, a work area 1040
            // high and a Height of 1100 give 1024, unless MinHeight is larger, in which case
            // MinHeight wins.
            if (Height > wa.Height - 16) Height = Math.Max(MinHeight, wa.Height - 16);
            if (Width > wa.Width - 16) Width = Math.Max(MinWidth, wa.Width - 16);
            // Don't maximize when taking a screenshot — the window must have the requested size.
            if (string.IsNullOrEmpty(_opts.ShotPath)) WindowState = WindowState.Maximized;
            // The language box is filled before _langReady is set, so Lang_Changed ignores the
            // selections made here.
            UiLanguage.SetUpBox(LangBox);
            _langReady = true;
            // Every size change reaches UpdateColumns, which itself returns early when the width
            // class stays the same.
            SizeChanged += delegate { UpdateColumns(); };
            // Startup runs after Loaded, so ActualWidth is known for the first layout and dialogs
            // have a visible owner.
            Loaded += async delegate { await StartupAsync(); };
            Closing += OnClosing;
        }

        /// <summary>
        /// Looks up the brush at the moment of the call. Because Render is re-run on theme changes,
        /// new elements get the current theme's brushes. A missing key makes FindResource throw.
        /// </summary>
        private static Brush Res(string key) => (Brush)Application.Current.FindResource(key);

        /// <summary>
        /// True when the process is not elevated. Passed to each confirmation dialog and decides in
        /// RunAction between running here and restarting.
        /// </summary>
        private bool NeedsUac => !_s.Sys.IsAdmin;

        // --------------------------------------------------------------- Start/Auto

        private async Task StartupAsync()
        {
            // This first Render runs with nothing detected and no error, so the body stays empty
            // while the check runs behind the busy panel.
            Render();
            await DetectIfNeeded();

            // The action is read and cleared at once, so it is carried out at most once.
            string action = _opts.SimpleAction;
            _opts.SimpleAction = null;
            // An action passed on the command line runs only after a successful check, with
            // administrator rights, and only in a known form. For example, "apply:recommended"
            // passes through LevelOf; anything else is dropped without a message.
            if (!string.IsNullOrEmpty(action) && _s.Detected && _s.Sys.IsAdmin && IsKnownAction(action))
            {
                List<string> ids = null;
                // After an elevated restart, the cleanup selection arrives through a temporary
                // profile file. SafeLoadProfile may yield null, which the next test treats like an
                // empty selection.
                if (action == "cleanup" && !string.IsNullOrEmpty(_opts.SelectionFile))
                {
                    ids = MainWindow.SafeLoadProfile(_opts.SelectionFile, _s.Sys, _s.Log)?.Selected;
                }
                // A cleanup with no usable selection is not run; the dialog names the selection
                // file instead.
                if (action == "cleanup" && (ids == null || ids.Count == 0))
                    SimpleDialogs.Info(this, L.F("simple.selectionLost", _opts.SelectionFile));
                else
                    await Execute(action, ids);
            }

            // The screenshot is taken after any automatic action has finished.
            if (!string.IsNullOrEmpty(_opts.ShotPath))
                await RenderShotAndClose();
        }

        /// <summary>Checks the current state, unless already done — at startup and when
        /// retrying after a failed check.</summary>
        private async Task DetectIfNeeded()
        {
            // Once the session counts as detected this is a no-op, so the Retry button only
            // re-checks after a failed check.
            if (_s.Detected) return;
            // Logs the program version, catalog version and OS summary once per check.
            _s.Log.Info(L.F("ui.started", Report.Version, _s.Catalog.Version, _s.Sys.OsSummary));
            ShowBusy(L.T("simple.checking"), true);
            // Created on the UI thread, so Progress posts each report back to it while the worker
            // reports. The first report switches the bar from indeterminate to determinate.
            IProgress<double> progress = new Progress<double>(p => { BusyBar.IsIndeterminate = false; BusyBar.Value = p; });
            try
            {
                await Task.Run(() =>
                {
                    // Pending registry-audit state is recovered only when elevated, and any note
                    // it returns is logged as a warning.
                    if (_s.Sys.IsAdmin)
                    {
                        string note = RegistryAuditWatcher.RecoverPending(_s.Ctx.DataDir);
                        if (note != null) _s.Log.Warn(note);
                    }
                    // Each environment finding is logged: Problem as an error, Warning as a
                    // warning, anything else as info.
                    foreach (Finding f in _s.Engine.Diag.Environment.Findings)
                        _s.Log.Write(f.Severity == FindingSeverity.Problem ? LogLevel.Error
                            : f.Severity == FindingSeverity.Warning ? LogLevel.Warning : LogLevel.Info, f.Text);
                    // Math.Max(t, 1) avoids a division by zero when the total is 0. For example, d
                    // = 30 of t = 120 reports 25.
                    _s.DetectAll((d, t) => progress.Report(100.0 * d / Math.Max(t, 1)));
                });
                _s.Log.Info(L.T("ui.checkDone"));
                _detectError = null;
            }
            catch (Exception ex)
            {
                // The message is kept in _detectError, so Render shows a retry card instead of an
                // empty body.
                _s.Log.Error(ex.Message);
                _detectError = ex.Message;
            }
            // HideBusy must come before Render, because Render shows nothing for an undetected
            // state while _busy is set.
            HideBusy();
            Render();
        }

        /// <summary>A single action that a restart after a
        /// UAC prompt is allowed to carry out.</summary>
        private static bool IsKnownAction(string a)
        {
            // Accepts exactly "revertall", "cleanup", or "apply:" or "reapply:" followed by a
            // known level.
            return a == "revertall" || a == "cleanup" || LevelOf(a) != null;
        }

        /// <summary>
        /// Returns the level part of an apply or reapply action, otherwise null. "reapply:basic"
        /// gives "basic"; "apply:foo" gives null unless foo is a level. The prefix comparison is
        /// ordinal, so case must match.
        /// </summary>
        private static string LevelOf(string action)
        {
            foreach (string prefix in new[] { "apply:", "reapply:" })
                if (action.StartsWith(prefix, StringComparison.Ordinal)
                    && SimpleLevels.IsLevel(action.Substring(prefix.Length)))
                    return action.Substring(prefix.Length);
            return null;
        }

        /// <summary>
        /// Duration of the last Render in milliseconds, written into the screenshot measurement
        /// file.
        /// </summary>
        internal long LastRenderMs { get; private set; }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            // Checks and runs each end with a Render, which then builds with the new theme's
            // brushes.
            if (!_busy) Render();  // not during a check/run
        }

        /// <summary>
        /// Throws away and rebuilds the whole body from the session state. It runs at startup,
        /// after checks and runs, and on theme and language changes; expanded disclosures survive
        /// through _expanded.
        /// </summary>
        private void Render()
        {
            Stopwatch sw = Stopwatch.StartNew();
            // The title is a fixed string and is not taken from the language tables.
            Title = "AlriNor Privacy Protector";
            // The trailing chevron and spaces are trimmed from the text because a chevron glyph is
            // drawn next to it; the automation name keeps the full text.
            AdvancedButton.Content = Icons.WithText(
                L.T("simple.advanced").TrimEnd('›', ' '),
                Icons.Glyph(Icons.ChevronRight, "SubtleBrush", 12, 1.5, 0), false, 8);
            AutomationProperties.SetName(AdvancedButton, L.T("simple.advanced"));
            BuildHeaderLinks();
            // The hosts are cleared along with the body, so a resize during the rebuild does not
            // touch detached panels.
            Body.Children.Clear();
            _actionCells.Clear();
            _cardsHost = _tilesHost = null;
            // try/finally records LastRenderMs even on the early returns.
            try
            {
                if (!_s.Detected)
                {
                    // No error, or a check is in progress: show nothing.
                    if (_detectError == null || _busy) return;
                    var retry = SmallButton(L.T("simple.retry"), true);
                    // Retry goes through DetectIfNeeded, which renders again when it finishes.
                    retry.Click += async delegate
                    {
                        await DetectIfNeeded();
                    };
                    Body.Children.Add(StatusCard("err", L.F("simple.detectFailed", _detectError), null, retry));
                    return;
                }
                var states = _s.States;
                List<string> applied = _s.Profile.Applied;
                // A stored level that is not recognized counts as no choice.
                string chosen = SimpleLevels.IsLevel(_s.Profile.SimpleLevel) ? _s.Profile.SimpleLevel : null;
                // The highest level whose items all hold. Cards use it as the current level when
                // the user never chose one.
                string highest = SimpleLevels.HighestFullyApplied(_s.Catalog, _s.Sys, states, applied, _s.UnstableIds);

                bool statusHasPrimary;
                // statusHasPrimary is set only when the status bar offers a reapply button.
                // BuildCard then gives the chosen card's button the outline style instead of the
                // primary style.
                var status = BuildStatus(chosen, highest, out statusHasPrimary);
                if (status != null) Body.Children.Add(status);

                // Data-folder problems and Problem findings appear as warning notes above the
                // question.
                foreach (var problem in DataFolder.StartupProblems)
                    Body.Children.Add(Note("WarnBg", "WarnLineBrush", problem, 10, 0));
                foreach (Finding f in _s.Engine.Diag.Environment.Findings.Where(x => x.Severity == FindingSeverity.Problem))
                    Body.Children.Add(Note("WarnBg", "WarnLineBrush", f.Text, 10, 0));
                // Findings that name leftovers get a note with a fix button (LeftoverNote).
                foreach (Finding f in _s.Engine.Diag.Environment.Findings.Where(x => x.LeftoverNames != null))
                    Body.Children.Add(LeftoverNote(f));

                // The bottom margin depends on the status bar; without one, an intro text follows
                // with its own spacing.
                Body.Children.Add(new TextBlock
                {
                    Text = L.T("simple.question"),
                    FontSize = 22, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 22, 0, status == null ? 0 : 14)
                });
                if (status == null)
                    Body.Children.Add(new TextBlock
                    {
                        Text = L.T("simple.intro"),
                        Foreground = Res("SubtleBrush"), TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 4, 0, 14)
                    });

                // One card per level in SimpleLevels.Order. The chosen level, or otherwise the
                // highest fully applied one, is treated as current.
                _cardList = SimpleLevels.Order.Select(level => BuildCard(level, chosen ?? highest, statusHasPrimary)).ToList();
                _cardsHost = new ContentControl { Focusable = false, IsTabStop = false };
                Body.Children.Add(_cardsHost);

                _tileList = new List<Border> { BuildCleanupTile(), BuildRevertTile() };
                _tilesHost = new ContentControl { Focusable = false, IsTabStop = false, Margin = new Thickness(0, 20, 0, 0) };
                Body.Children.Add(_tilesHost);

                // Resetting both flags makes UpdateColumns lay out the fresh lists even when the
                // width class is unchanged. The new hosts also have no panel yet, which forces a
                // rebuild.
                _narrow = _compact = null;
                UpdateColumns();
            }
            finally { LastRenderMs = sw.ElapsedMilliseconds; }
        }

        /// <summary>
        /// Kept so UpdateHeaderLinks can switch them to compact form on resize.
        /// </summary>
        private Button _updatesLink, _aboutLink;

        private void BuildHeaderLinks()
        {
            HeaderLinks.Children.Clear();
            _updatesLink = WebLink.HeaderLink(L.T("ui.checkUpdates"), L.T("ui.checkUpdatesTip"),
                Icons.Update("SubtleBrush"), delegate { WebLink.Product(_s.Log, this); });
            _aboutLink = WebLink.HeaderLink(L.T("ui.about"), null,
                Icons.Info("SubtleBrush"), delegate { ShowAbout(); });
            HeaderLinks.Children.Add(_updatesLink);
            HeaderLinks.Children.Add(_aboutLink);
            UpdateHeaderLinks();
        }

        private void UpdateHeaderLinks()
        {
            // A width of 0, before the first layout, counts as wide.
            bool narrow = ActualWidth > 0 && ActualWidth < NarrowWidth;
            if (_updatesLink != null) WebLink.SetCompact(_updatesLink, narrow);
            if (_aboutLink != null) WebLink.SetCompact(_aboutLink, narrow);
        }

        private void ShowAbout()
        {
            // About is refused while a check or run is going on.
            if (_busy) return;
            new AboutDialog(_s.Catalog.Version, _s.Log) { Owner = this }.ShowDialog();
        }

        /// <summary>From <see cref="NarrowWidth"/> on, the level cards sit side by side in three
        /// columns and the tiles in two, below that stacked vertically; below
        /// <see cref="CompactWidth"/> with tighter spacing.</summary>
        private void UpdateColumns()
        {
            // The header links are adjusted on every size change, even before any cards exist.
            UpdateHeaderLinks();
            if (_cardsHost == null || _cardList == null) return;
            double w = ActualWidth;
            // NaN and 0, before the window is laid out, count as wide and not compact.
            bool narrow = !double.IsNaN(w) && 0 < w && w < NarrowWidth;
            bool compact = !double.IsNaN(w) && 0 < w && w < CompactWidth;
            // Returns when neither class changes. For example, resizing from 900 to 1100 keeps
            // narrow false and compact true.
            if (_narrow == narrow && _compact == compact) return;

            // Panels are rebuilt only when narrow flips or a host has no panel yet, as right after
            // Render. A change of compact alone only resets margins and paddings.
            bool rebuild = _narrow != narrow || !(_cardsHost.Content is Panel) || !(_tilesHost.Content is Panel);
            _narrow = narrow; _compact = compact;

            // Compact values 24, 14, 7 and 20 against 32, 20, 10 and 24 when wide.
            double sidePad = compact ? 24 : 32;          // side margin
            double gap = compact ? 14 : 20;              // spacing between the tiles
            double half = gap / 2;                       // offsets the negative margin of the card row
            double pad = compact ? 20 : 24;              // inner padding of the tiles
            // The right padding adds ScrollBarWidth, so header content stays aligned with the
            // body.
            HeaderBar.Padding = new Thickness(sidePad, 14, sidePad + ScrollBarWidth, 10);
            Body.Margin = new Thickness(sidePad, 4, sidePad, 28);

            if (rebuild)
            {
                (_cardsHost.Content as Panel)?.Children.Clear();
                Panel cardRow = narrow ? (Panel)new StackPanel()
                    : new UniformGrid { Columns = 3 };
                // Side by side, the cards share the height of their headers and button rows.
                Grid.SetIsSharedSizeScope(cardRow, !narrow);
                foreach (var card in _cardList) cardRow.Children.Add(card);
                _cardsHost.Content = cardRow;

                (_tilesHost.Content as Panel)?.Children.Clear();
                Panel tileRow = narrow ? (Panel)new StackPanel()
                    : new UniformGrid { Columns = 2 };
                foreach (var tile in _tileList) tileRow.Children.Add(tile);
                _tilesHost.Content = tileRow;
            }

            for (int i = 0; i < _cardList.Count; i++)
            {
                var card = _cardList[i];
                // Labeled cards have a 2-unit border, others 1. The extra thickness is taken off
                // the padding so content lines up. For example, pad 24 with border 2 gives
                // compensation 1, left padding 23 and top 21.
                double compensation = card.BorderThickness.Left - 1;
                card.Padding = new Thickness(pad - compensation, 22 - compensation,
                    pad - compensation, 14 - compensation);
                // When stacked, each card except the last gets a gap below it. Side by side, each
                // gets half the gap on both sides, so neighbours are a full gap apart.
                card.Margin = narrow ? new Thickness(0, 0, 0, i < _cardList.Count - 1 ? gap : 0)
                    : new Thickness(half, 0, half, 0);
            }
            // A negative half-gap margin on the host cancels the outer half margins, so the outer
            // card edges align with the body edges. With a gap of 20, cards have 10 on each side
            // and the host has -10.
            _cardsHost.Margin = narrow ? new Thickness(0) : new Thickness(-half, 0, -half, 0);

            // The tiles follow the same spacing rules as the cards.
            for (int i = 0; i < _tileList.Count; i++)
                _tileList[i].Margin = narrow ? new Thickness(0, 0, 0, i < _tileList.Count - 1 ? gap : 0)
                    : new Thickness(half, 0, half, 0);
            // The tile row also keeps a gap above it, in both layouts.
            _tilesHost.Margin = narrow ? new Thickness(0, gap, 0, 0) : new Thickness(-half, gap, -half, 0);
        }

        /// <summary>
        /// A left accent bar 3 wide with rounded right corners. The bg and line arguments are
        /// resource keys resolved at creation time.
        /// </summary>
        internal static Border Note(string bg, string line, string text, double top, double bottom, bool bold = false)
        {
            return new Border
            {
                Background = Res(bg),
                BorderBrush = Res(line),
                BorderThickness = new Thickness(3, 0, 0, 0),
                CornerRadius = new CornerRadius(0, 8, 8, 0),
                Padding = new Thickness(16, 10, 14, 10),
                Margin = new Thickness(0, top, 0, bottom),
                Child = new TextBlock
                {
                    Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 14,
                    Foreground = Res("TextBrush"),
                    FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal
                }
            };
        }

        /// <summary>Notice about leftovers, with a button that cleans them up.</summary>
        private UIElement LeftoverNote(Finding f)
        {
            // The text block is detached from the note before being placed in a stack with the
            // button, since an element can have only one parent.
            var note = Note("InfoBg", "InfoFg", f.Text, 10, 0);
            var text = note.Child;
            note.Child = null;
            var fix = SmallButton(f.FixLabel);
            fix.Margin = new Thickness(0, 10, 0, 0);
            fix.HorizontalAlignment = HorizontalAlignment.Left;
            fix.Click += async (s, e) =>
            {
                // Ignored while another check or run is in progress.
                if (_busy) return;
                // The callback switches _acting and the busy panel on and off around the cleanup.
                await LeftoverUi.RunAsync(this, _s, f, busy =>
                {
                    _acting = busy;   // the cleanup makes changes: closing asks first (OnClosing)
                    if (busy) ShowBusy(L.T("leftover.working"), true);
                    else HideBusy();
                });
                // If the user confirmed closing during the cleanup, the window closes now instead
                // of re-rendering.
                if (_closeAfterBusy) { Close(); return; }
                Render();
            };
            var stack = new StackPanel();
            stack.Children.Add(text);
            stack.Children.Add(fix);
            note.Child = stack;
            return note;
        }

        // Kind, heading and subline of a status bar for each variant.
        internal static void StatusTexts(string variant, string level, int n, out string kind, out string head, out string sub)
        {
            sub = null;
            switch (variant)
            {
                case "reverted":
                    kind = "warn"; head = L.F("simple.statusRevertedHead", n);
                    sub = L.F("simple.statusRevertedSub", level);
                    return;
                case "partial":
                    kind = "warn"; head = level; sub = L.F("simple.statusPartialSub", n);
                    return;
                case "ok":
                    kind = "ok"; head = L.F("simple.statusOk", level);
                    if (n > 0) sub = L.T("simple.statusOkSub");
                    return;
                case "found":
                    kind = "ok"; head = L.F("simple.statusFound", level);
                    return;
                case "some":
                    kind = "warn"; head = L.T("simple.statusSomeHead"); sub = L.F("simple.statusSomeSub", n);
                    return;
                case "failed":
                    kind = "warn"; head = L.F("simple.statusFailedHead", n);
                    return;
            }
            // Reached only when no case matched.
            throw new ArgumentOutOfRangeException(nameof(variant), variant, null);
        }

        /// <summary>
        /// Chooses one variant. With a chosen level: "reverted", then "partial", then "ok".
        /// Otherwise the highest level gives "found". Otherwise the basic level decides: fully held
        /// gives "found", partly held gives "some", and nothing held with problems gives "failed".
        /// With none of these, no bar is shown.
        /// </summary>
        private UIElement BuildStatus(string chosen, string highest, out bool hasPrimaryAction)
        {
            string variant;
            string level = null;
            int count = 0;
            Button action = null;
            hasPrimaryAction = false;
            // Number of problems recorded from the last run.
            int problems = _s.LastProblems.Count;
            int unstable = 0;

            if (chosen != null)
            {
                var status = SimpleLevels.Evaluate(_s.Catalog, _s.Sys, _s.States, _s.Profile.Applied, chosen, _s.UnstableIds);
                unstable = status.Unstable;
                level = SimpleDialogs.LevelTitle(chosen);
                if (status.Reverted > 0)
                {
                    variant = "reverted"; count = status.Reverted;
                    action = SmallButton(L.T("simple.reapply"), true);
                    action.Click += async delegate
                    {
                        // Busy state and MayChange are re-checked at click time, since things may
                        // have changed since the bar was built.
                        if (!_busy && MayChange()) await RunAction("reapply:" + chosen);
                    };
                    hasPrimaryAction = true;
                }
                else if (status.Missing > 0) { variant = "partial"; count = status.Missing; }
                else { variant = "ok"; count = status.Unknown == 0 && status.Unstable == 0 ? status.Total : 0; }
            }
            else if (highest != null)
            {
                variant = "found"; level = SimpleDialogs.LevelTitle(highest);
            }
            else
            {
                var basic = SimpleLevels.Evaluate(_s.Catalog, _s.Sys, _s.States, _s.Profile.Applied, "basic", _s.UnstableIds);
                int affected = basic.Missing + basic.Reverted;
                if (basic.Applied > 0 && affected == 0) { variant = "found"; level = SimpleDialogs.LevelTitle("basic"); }
                else if (basic.Applied > 0) { variant = "some"; count = affected; }
                else if (problems > 0) { variant = "failed"; count = problems; }
                else return null;
            }

            StatusTexts(variant, level, count, out string kind, out string head, out string sub);

            // Below the bar: rows for failed and unstable items.
            var rows = new List<UIElement>();
            // For "failed", the details link becomes the bar's own action; in every other case
            // problems get a separate row.
            if (variant == "failed")
                action = DetailsLink(delegate { SwitchToAdvanced(onlyProblems: true); });
            else if (problems > 0) rows.Add(FailedRow(problems, delegate { SwitchToAdvanced(onlyProblems: true); }));
            if (unstable > 0)
            {
                // unstable is only non-zero when chosen is set, so this lists the chosen level's
                // items that are also unstable, matched case-insensitively.
                var ofLevel = SimpleLevels.ApplicableItems(_s.Catalog, _s.Sys, chosen)
                    .Select(item => item.Id).Where(id => _s.UnstableIds.Contains(id, StringComparer.OrdinalIgnoreCase)).ToList();
                rows.Add(UnstableRow(unstable, delegate { SwitchToAdvanced(onlyProblems: true, onlyIds: ofLevel); }));
            }

            // Level fully applied without problems: a pointer to support, as a button
            // next to the result.
            if (variant == "ok" && count > 0 && action == null && problems == 0 && unstable == 0)
            {
                sub = L.T("simple.statusOkSupport");
                action = WebLink.SupportButton(false, delegate { WebLink.Support(_s.Log, this); });
            }
            return StatusCard(kind, head, sub, action, rows);
        }

        /// <summary>
        /// A null handler yields a link without a click action.
        /// </summary>
        private static Button DetailsLink(RoutedEventHandler details)
        {
            var link = new Button
            {
                Content = L.T("simple.details"),
                Style = (Style)Application.Current.FindResource("LinkButton"),
                FontSize = 14, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetName(link, L.T("simple.details"));
            if (details != null) link.Click += details;
            return link;
        }

        /// <summary>
        /// The link is docked right and added first, so the text, as the last child, fills the
        /// remaining width and wraps before the link.
        /// </summary>
        internal static UIElement FailedRow(int failed, RoutedEventHandler details)
        {
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var detailsLink = DetailsLink(details);
            detailsLink.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(detailsLink, Dock.Right);
            row.Children.Add(detailsLink);
            row.Children.Add(new TextBlock
            {
                Text = L.F("simple.statusFailed", failed),
                FontSize = 14, Foreground = Res("ErrFg"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center
            });
            return row;
        }

        /// <summary>
        /// Same layout as FailedRow, with the count in the warning colour.
        /// </summary>
        internal static UIElement UnstableRow(int count, RoutedEventHandler details)
        {
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var detailsLink = DetailsLink(details);
            detailsLink.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(detailsLink, Dock.Right);
            row.Children.Add(detailsLink);
            row.Children.Add(new TextBlock
            {
                Text = L.F("simple.statusUnstable", count),
                FontSize = 14, Foreground = Res("WarnFg"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center
            });
            return row;
        }

        /// <summary>
        /// Three columns: badge (auto), text (star) and optional action (auto). The subline is
        /// appended to the heading as a second, subtler run, and extra rows stack under the text.
        /// </summary>
        internal static Border StatusCard(string kind, string head, string sub, Button action,
                                           IEnumerable<UIElement> extra = null)
        {
            var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var textBlock = new TextBlock { TextWrapping = TextWrapping.Wrap };
            textBlock.Inlines.Add(new Run(head) { FontSize = 16, FontWeight = FontWeights.SemiBold });
            if (!string.IsNullOrEmpty(sub))
                textBlock.Inlines.Add(new Run("   " + sub) { FontSize = 14, Foreground = Res("SubtleBrush") });
            textStack.Children.Add(textBlock);
            if (extra != null)
                foreach (var e in extra) textStack.Children.Add(e);

            var cardGrid = new Grid();
            cardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var symbol = Icons.StatusBadge(kind, 36);
            symbol.Margin = new Thickness(0, 0, 14, 0);
            cardGrid.Children.Add(symbol);
            Grid.SetColumn(textStack, 1);
            cardGrid.Children.Add(textStack);
            if (action != null)
            {
                action.VerticalAlignment = VerticalAlignment.Center;
                action.Margin = new Thickness(14, 0, 0, 0);
                Grid.SetColumn(action, 2);
                cardGrid.Children.Add(action);
            }
            var card = new GroupBorder
            {
                Background = Res("PanelBrush"), BorderBrush = Res("LineBrush"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 12, 14, 12),
                Child = cardGrid
            };
            // The automation name joins the heading and subline with ". ", or uses the heading
            // alone.
            AutomationProperties.SetName(card, string.IsNullOrEmpty(sub) ? head : head + ". " + sub);
            return card;
        }

        /// <summary>
        /// Default left margin of 12, which callers may override. The automation name is the button
        /// text.
        /// </summary>
        private static Button SmallButton(string text, bool primary = false)
        {
            var button = new Button
            {
                Content = text, MinHeight = 40, Padding = new Thickness(18, 4, 18, 4),
                Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.SemiBold
            };
            if (primary) button.Style = (Style)Application.Current.FindResource("PrimaryButton");
            AutomationProperties.SetName(button, text);
            return button;
        }

        /// <summary>
        /// "basic" gets the ok colours with a check mark, "recommended" the accent colours with a
        /// star, and any other level the warning colours with no glyph.
        /// </summary>
        private static Border Badge(string level)
        {
            bool basic = level == "basic", rec = level == "recommended";
            string bg = basic ? "OkBg" : rec ? "AccentBrush" : "WarnBg";
            string fg = basic ? "OkFg" : rec ? "OnAccentBrush" : "WarnFg";
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            if (basic || rec)
            {
                FrameworkElement glyph = basic ? Icons.Glyph(Icons.Check, fg, 12, 1.6, 0) : Icons.Star(fg);
                glyph.Margin = new Thickness(0, 0, 5, 0);
                content.Children.Add(glyph);
            }
            content.Children.Add(new TextBlock
            {
                Text = SimpleDialogs.LevelText(level, "badge"), Foreground = Res(fg),
                FontWeight = FontWeights.SemiBold, FontSize = 13, TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            });
            return new Border
            {
                Background = Res(bg),
                BorderBrush = Res("StatusBorderBrush"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(10, 2, 10, 3),
                MinHeight = 24, HorizontalAlignment = HorizontalAlignment.Left, Child = content
            };
        }

        /// <summary>
        /// levelNumber is the 1-based position in SimpleLevels.Order, so the second level draws
        /// meter 2. A level not in the order would give 0.
        /// </summary>
        private GroupBorder BuildCard(string level, string current, bool statusHasPrimary)
        {
            int levelNumber = Array.IndexOf(SimpleLevels.Order, level) + 1;
            var status = SimpleLevels.Evaluate(_s.Catalog, _s.Sys, _s.States, _s.Profile.Applied, level, _s.UnstableIds);

            // labeled marks the current card, or the recommended card when nothing is current.
            // done needs at least one item with none missing or reverted, and yourChoice is a
            // current card not yet done. For example, Total 10 with Missing 2 shows the marker and
            // a finish button.
            bool chosen = level == current;
            bool labeled = chosen || (current == null && level == "recommended");
            bool done = chosen && status.Total > 0 && status.Missing == 0 && status.Reverted == 0;
            bool yourChoice = chosen && !done;
            string levelTitle = SimpleDialogs.LevelTitle(level);

            var inner = new Grid();
            // Rows 0 and 1 share their heights across cards in the same size scope, so side by
            // side the buttons line up even when headings wrap differently.
            inner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto, SharedSizeGroup = "SimpleCardHead" });
            inner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto, SharedSizeGroup = "SimpleCardAction" });
            inner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The star row takes up leftover height when UniformGrid stretches cards to equal
            // height.
            inner.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var head = new StackPanel();
            // LastChildFill is false, so the meter keeps its own size on the left while the marker
            // is docked right.
            var emblemRow = new DockPanel { MinHeight = 24, LastChildFill = false };
            if (yourChoice)
            {
                var marker = new Border
                {
                    Background = Res("AccentSoftBrush"), BorderBrush = Res("StatusBorderBrush"), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(10, 2, 10, 3), VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Text = L.T("simple.yourChoice"), Foreground = Res("AccentTextBrush"), FontSize = 13, FontWeight = FontWeights.SemiBold }
                };
                DockPanel.SetDock(marker, Dock.Right);
                emblemRow.Children.Add(marker);
            }
            var meter = Icons.Meter(levelNumber); meter.Margin = new Thickness(0);
            meter.VerticalAlignment = VerticalAlignment.Center;
            emblemRow.Children.Add(meter);
            head.Children.Add(emblemRow);
            head.Children.Add(new TextBlock
            {
                Text = levelTitle,
                FontSize = 22, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 8)
            });
            head.Children.Add(Badge(level));
            head.Children.Add(new TextBlock
            {
                Text = SimpleDialogs.LevelText(level, "promise"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0),
                LineHeight = 21.5, LineStackingStrategy = LineStackingStrategy.BlockLineHeight
            });

            inner.Children.Add(head);

            UIElement actionArea;
            if (done)
            {
                var confirm = new Border
                {
                    Background = Res("OkBg"), BorderBrush = Res("StatusBorderBrush"), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6), MinHeight = 48
                };
                var confirmContent = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                confirmContent.Children.Add(Icons.Glyph(Icons.Check, "OkFg", 12, 1.6, 14));
                // A leading check mark is trimmed from the text because the check is drawn as a
                // glyph.
                confirmContent.Children.Add(new TextBlock { Text = L.T("simple.setDone").TrimStart('✓', ' '), Foreground = Res("OkFg"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
                confirm.Child = confirmContent;
                actionArea = confirm;
            }
            else
            {
                string buttonText = chosen ? L.T("simple.finish") : L.T("simple.set");
                var primary = new Button { Content = buttonText, MinHeight = 48, FontSize = 15, FontWeight = FontWeights.SemiBold };
                // Only labeled cards get a style. The current card uses the outline style when the
                // status bar already has a reapply button; other cards keep the default button
                // style.
                if (labeled) primary.Style = (Style)Application.Current.FindResource(statusHasPrimary && chosen ? "AccentOutlineButton" : "PrimaryButton");
                AutomationProperties.SetName(primary, buttonText + " – " + levelTitle);
                // Each click passes this card's level to Level_Click.
                primary.Click += (s, e) => Level_Click(level);
                actionArea = primary;
            }
            var actionCell = new Border { Margin = new Thickness(0, 20, 0, 0), Child = actionArea };
            Grid.SetRow(actionCell, 1);
            inner.Children.Add(actionCell);
            // Collected only for the screenshot measurements.
            _actionCells.Add(actionCell);

            var listArea = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
            listArea.Children.Add(new Border { Height = 1, Background = Res("LineBrush"), Margin = new Thickness(0, 0, 0, 6) });
            var applicable = SimpleLevels.ApplicableItems(_s.Catalog, _s.Sys, level);
            // Counts the applicable items that have a short text about what they break.
            int breakCount = applicable.Count(i => i.BreaksShort != null);
            if (breakCount == 0)
            {
                var noBreaksRow = new DockPanel { MinHeight = 40 };
                var checkIcon = IconBox(Icons.Glyph(Icons.Check, "OkFg", 12, 1.6, 14));
                DockPanel.SetDock(checkIcon, Dock.Left);
                noBreaksRow.Children.Add(checkIcon);
                noBreaksRow.Children.Add(new TextBlock { Text = L.T("simple.noBreaks"), FontSize = 14, Foreground = Res("SubtleBrush"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
                listArea.Children.Add(noBreaksRow);
            }
            else
            {
                // Keys include the level, so each card remembers its own disclosures.
                listArea.Children.Add(Disclosure(level + ":breaks", IconBox(Icons.ListMark(false, "WarnFg")),
                    L.F("simple.breaksToggle", breakCount), levelTitle, BreaksList(level)));
            }
            listArea.Children.Add(Disclosure(level + ":all", IconBox(Icons.ListLines("SubtleBrush")),
                L.F("simple.listToggle", applicable.Count), levelTitle, ChangesList(level, applicable)));
            Grid.SetRow(listArea, 2);
            inner.Children.Add(listArea);

            var card = new GroupBorder
            {
                Background = Res("PanelBrush"), BorderBrush = Res(labeled ? "AccentBrush" : "LineBrush"),
                BorderThickness = new Thickness(labeled ? 2 : 1),
                CornerRadius = new CornerRadius(14),
                Child = inner
            };
            AutomationProperties.SetName(card, levelTitle + (done ? " – " + L.T("simple.setDone").TrimStart('✓', ' ')
                : yourChoice ? " – " + L.T("simple.yourChoice") : ""));
            return card;
        }

        /// <summary>Fixed column for the icon in front of a row.</summary>
        private static FrameworkElement IconBox(FrameworkElement icon)
        {
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.VerticalAlignment = VerticalAlignment.Center;
            return new Grid
            {
                Width = 16, Height = 16,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Children = { icon }
            };
        }

        /// <summary>
        /// The initial open state comes from _expanded under the given key, and the handlers below
        /// keep the set in sync.
        /// </summary>
        private Expander Disclosure(string key, FrameworkElement icon, string text, string levelTitle, UIElement content)
        {
            var header = new DockPanel();
            DockPanel.SetDock(icon, Dock.Left);
            header.Children.Add(icon);
            header.Children.Add(new TextBlock { Text = text, FontSize = 14, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 9, 0, 9) });
            var disclosure = new Expander
            {
                Style = (Style)Application.Current.FindResource("DisclosureExpander"),
                Header = header,
                Content = content,
                IsExpanded = _expanded.Contains(key)
            };
            AutomationProperties.SetName(disclosure, text + " – " + levelTitle);
            // Expanded and Collapsed are routed events, so the OriginalSource check ignores events
            // that bubble up from nested expanders.
            disclosure.Expanded += (s, e) => { if (e.OriginalSource == disclosure) _expanded.Add(key); };
            disclosure.Collapsed += (s, e) => { if (e.OriginalSource == disclosure) _expanded.Remove(key); };
            return disclosure;
        }

        private static TextBlock ListIntro(string text)
        {
            return new TextBlock
            {
                Text = text, FontSize = 13.5, Foreground = Res("SubtleBrush"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2)
            };
        }

        /// <summary>
        /// For a level with a predecessor, an intro counts the predecessor's breaking items, and
        /// only the items this level adds are listed. Notices from the added items follow under
        /// their own heading.
        /// </summary>
        private UIElement BreaksList(string level)
        {
            var stack = new StackPanel();
            string previous = SimpleLevels.Previous(level);
            if (previous != null)
            {
                int n = SimpleLevels.ApplicableItems(_s.Catalog, _s.Sys, previous).Count(i => i.BreaksShort != null);
                if (n > 0) stack.Children.Add(ListIntro(L.F(SimpleDialogs.LevelKey(previous, "sameAs"), n)));
            }
            var added = SimpleLevels.Added(_s.Catalog, _s.Sys, level);
            foreach (var item in added.Where(i => i.BreaksShort != null))
                stack.Children.Add(SimpleDialog.BulletLine(item.BreaksShort.Get(L.Lang), null, 14, SimpleDialog.Mark.Breaks));
            var notices = added.Where(i => i.NoticeShort != null).ToList();
            if (notices.Count > 0)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = L.T("simple.noticeHead"), FontSize = 13,
                    FontWeight = FontWeights.SemiBold, Foreground = Res("SubtleBrush"),
                    Margin = new Thickness(0, 10, 0, 0)
                });
                foreach (var item in notices)
                    stack.Children.Add(SimpleDialog.BulletLine(item.NoticeShort.Get(L.Lang), null, 14, SimpleDialog.Mark.Info));
            }
            return stack;
        }

        /// <summary>
        /// The first level lists all its items. Higher levels start with an intro counting the
        /// previous level's items and then list only the added ones.
        /// </summary>
        private UIElement ChangesList(string level, List<CatalogItem> all)
        {
            var stack = new StackPanel();
            string previous = SimpleLevels.Previous(level);
            IEnumerable<CatalogItem> items = all;
            if (previous != null)
            {
                stack.Children.Add(ListIntro(L.F(SimpleDialogs.LevelKey(previous, "allFrom"),
                    SimpleLevels.ApplicableItems(_s.Catalog, _s.Sys, previous).Count)));
                items = SimpleLevels.Added(_s.Catalog, _s.Sys, level);
            }
            foreach (var item in items)
                stack.Children.Add(SimpleDialog.BulletLine(item.Name.Get(L.Lang), Res("SubtleBrush"), 13.5, SimpleDialog.Mark.Dot));
            return stack;
        }

        /// <summary>Cleanup items that are neither applied nor not applicable.</summary>
        private HashSet<string> InstalledCleanupApps()
        {
            var installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var app in SimpleLevels.CleanupItems(_s.Catalog, _s.Sys))
            {
                ItemState state;
                _s.States.TryGetValue(app.Id, out state);
                if (state == null || (state.Status != ItemStatus.Applied && state.Status != ItemStatus.NotApplicable))
                    installed.Add(app.Id);
            }
            return installed;
        }

        /// <summary>One of the two quick-choice tiles: icon, text and button side by side.</summary>
        private static Border Tile(FrameworkElement icon, string title, string sub, Button button)
        {
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            var iconCircle = new Border
            {
                Width = 40, Height = 40, CornerRadius = new CornerRadius(20),
                Background = Res("BgBrush"), Child = icon,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0)
            };
            var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            textStack.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            textStack.Children.Add(new TextBlock { Text = sub, FontSize = 13.5, Foreground = Res("SubtleBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            button.Margin = new Thickness(14, 0, 0, 0);
            var tileDock = new DockPanel();
            DockPanel.SetDock(iconCircle, Dock.Left);
            DockPanel.SetDock(button, Dock.Right);
            tileDock.Children.Add(iconCircle);
            tileDock.Children.Add(button);
            tileDock.Children.Add(textStack);
            return new Border
            {
                Background = Res("PanelBrush"), BorderBrush = Res("LineBrush"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(18, 14, 16, 14),
                Child = tileDock
            };
        }

        private Border BuildCleanupTile()
        {
            // The subline names at most three installed apps, in catalog order. The button is
            // disabled when none remain.
            var installed = InstalledCleanupApps();
            var names = SimpleLevels.CleanupItems(_s.Catalog, _s.Sys)
                .Where(a => installed.Contains(a.Id)).Select(a => a.Name.Get(L.Lang)).Take(3).ToList();
            var button = SmallButton(L.T("simple.cleanupChoose"));
            button.IsEnabled = installed.Count > 0;
            AutomationProperties.SetName(button, L.T("simple.cleanupTitle"));
            button.Click += async (s, e) => await Cleanup_Click();
            string sub = installed.Count > 0
                ? L.F("simple.cleanupSub", string.Join(", ", names)) : L.T("simple.cleanupNone");
            return Tile(Icons.Apps("SubtleBrush"), L.T("simple.cleanupTitle"), sub, button);
        }

        private Border BuildRevertTile()
        {
            var button = SmallButton(L.T("simple.revertChoose"));
            AutomationProperties.SetName(button, L.T("simple.revertAll"));
            button.Click += async (s, e) => await RevertAll_Click();
            return Tile(Icons.Revert("SubtleBrush"), L.T("simple.revertAll"), L.T("simple.revertAllSub"), button);
        }

        /// <summary>Refuses changes while there is a reason against them or the backup
        /// is not writable, and states that reason.</summary>
        private bool MayChange()
        {
            string reason = _s.RefusalReason
                ?? (_s.Ctx.Backup.ReadOnly ? L.F("ui.backupUnavailable", _s.Ctx.Backup.FilePath) : null);
            if (reason == null) return true;
            SimpleDialogs.Info(this, reason);
            return false;
        }

        /// <summary>
        /// async void because it is called from a click handler.
        /// </summary>
        private async void Level_Click(string level)
        {
            if (_busy || !MayChange()) return;
            LevelPlan plan = SimpleLevels.Plan(_s.Catalog, _s.Sys, _s.States, _s.ChangedByProgram, level);
            // Nothing to do and already administrator: just record the level, without asking.
            bool confirmed = plan.ToApply.Count == 0 && plan.ToRevert.Count == 0 && _s.Sys.IsAdmin ? true
                : plan.ToApply.Count == 0 && plan.ToRevert.Count > 0 ? SimpleDialogs.ConfirmLower(this, level, plan, NeedsUac)
                : SimpleDialogs.ConfirmApply(this, _s.Catalog, _s.Sys, level, NeedsUac, plan.ToRevert);
            if (confirmed)
                await RunAction("apply:" + level);
        }

        private async Task RevertAll_Click()
        {
            if (_busy || !MayChange()) return;
            var changed = _s.Engine.ItemsChangedByProgram();
            bool watchInstalled = WatchInstalled();
            // With no changed items, no watcher and no chosen level there is nothing to undo, so
            // only an info dialog appears.
            if (changed.Count == 0 && !watchInstalled && _s.Profile.SimpleLevel == null)
            {
                SimpleDialogs.Info(this, L.T("simple.dlgRevertNothing"));
                return;
            }
            // Ids of catalog items with an "appx" action. The applied ones are counted for the
            // dialog; Execute later leaves them recorded as applied.
            var packages = new HashSet<string>(_s.Catalog.Items.Where(i => i.Actions.Any(a => a.Type == "appx")).Select(i => i.Id), StringComparer.OrdinalIgnoreCase);
            int packageCount = _s.Profile.Applied.Count(packages.Contains);
            if (SimpleDialogs.ConfirmRevertAll(this, changed.Count, packageCount, watchInstalled, NeedsUac))
                await RunAction("revertall");
        }

        private async Task Cleanup_Click()
        {
            if (_busy || !MayChange()) return;
            var eligible = SimpleLevels.CleanupItems(_s.Catalog, _s.Sys);
            // The dialog returns the confirmed ids, or null on cancel; an empty list also runs
            // nothing.
            var ids = SimpleDialogs.ConfirmCleanup(this, eligible, InstalledCleanupApps(), NeedsUac);
            if (ids != null && ids.Count > 0) await RunAction("cleanup", ids);
        }

        private static bool WatchInstalled()
        {
            // Any exception counts as not installed.
            try { return WatchTask.IsInstalled(); } catch { return false; }
        }

        // The chosen level is mirrored in the expert page's selection.
        private void SetSelection(string level)
        {
            // "maximum" is stored as preset "custom"; other levels are stored under their own
            // name.
            _s.Profile.Selected = SimpleLevels.ApplicableItems(_s.Catalog, _s.Sys, level).Select(i => i.Id).ToList();
            _s.Profile.Preset = level == "maximum" ? "custom" : level;
        }

        private async Task RunAction(string action, List<string> ids = null)
        {
            // With admin rights the action runs here; otherwise the program restarts elevated and
            // this window closes.
            if (_s.Sys.IsAdmin) await Execute(action, ids);
            else Elevate(action, ids);
        }

        /// <summary>
        /// Builds the command line for the elevated instance, including the target user SID and
        /// language. "/langchosen" is added when the profile's language resolves to the current
        /// one.
        /// </summary>
        private void Elevate(string action, List<string> ids)
        {
            string selectionTemp = null;
            string args = "/ui simple /simpleaction " + action +
                " /targetsid " + _s.Sys.TargetUserSid +
                " /lang " + L.Lang + (L.Resolve(_s.Profile.Lang) == L.Lang ? " /langchosen" : "");
            try
            {
                // The confirmed selection is passed to the elevated instance as a file.
                if (ids != null)
                {
                    // A GUID in the name keeps parallel hand-overs apart. The file is deleted here
                    // only when starting fails.
                    selectionTemp = Path.Combine(Path.GetTempPath(),
                        "AlriNor_PrivacyProtector_selection_" + Guid.NewGuid().ToString("N") + ".json");
                    new Profile { Selected = ids, Lang = L.Lang }.SaveForHandOver(selectionTemp);
                    args += " /selection \"" + selectionTemp + "\"";
                }
                // Any object returned by the start call is disposed at once.
                RunningFile.StartAgain(args, "runas")?.Dispose();
                // Set only after the start succeeded, so a failed start keeps the window open.
                _switching = true;     // no confirmation prompt when closing (OnClosing)
                Close();
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // Cancelled at the UAC prompt: nothing has changed, a normal refusal.
                if (selectionTemp != null) try { File.Delete(selectionTemp); } catch { }
                _s.Log.Warn(L.T("ui.elevationCancelled"));
                SimpleDialogs.Info(this, L.T("simple.uacCancelled"));
            }
            catch (Exception ex)
            {
                // File deletion errors are ignored; the original error is logged and shown.
                if (selectionTemp != null) try { File.Delete(selectionTemp); } catch { }
                _s.Log.Error(ex.Message);
                SimpleDialogs.Info(this, ex.Message);
            }
        }

        /// <summary>
        /// Carries out one action string. The work runs on a worker thread; then the busy state is
        /// cleared and the body rebuilt, and follow-up dialogs are offered only after a completed
        /// run.
        /// </summary>
        private async Task Execute(string action, List<string> ids)
        {
            // Checked again here because an action passed to an elevated restart reaches Execute
            // without a click.
            if (!MayChange()) return;          // the message states the reason
            var outcomes = new List<ActionOutcome>();
            bool finished = false;
            // The watcher state before the run decides later whether to offer the watcher and
            // whether revertall uninstalls it.
            bool watchBefore = WatchInstalled();
            string watchOffFailed = null;

            _cts = new CancellationTokenSource();
            // The token is published in the shared context for the engine and reset to None in the
            // finally block.
            _s.Ctx.Cancel = _cts.Token;
            _acting = true;
            // Cleared so a leftover close request from an earlier run cannot close the window.
            _closeAfterBusy = false;
            ShowBusy(L.T("simple.progress"), true);
            // At 100 the bar turns indeterminate again while re-detection runs.
            IProgress<double> rep = new Progress<double>(p => { BusyBar.IsIndeterminate = p >= 100; BusyBar.Value = p; });
            try
            {
                // UI elements are touched only through Dispatcher.Invoke and the Progress
                // callback.
                await Task.Run(() =>
                {
                    string level = LevelOf(action);   // one of the three levels
                    LevelPlan plan = null;
                    if (level != null)
                    {
                        // The plan is recomputed from the current states rather than reused from
                        // the dialog.
                        plan = SimpleLevels.Plan(_s.Catalog, _s.Sys, _s.States, _s.ChangedByProgram, level);
                        // "Reapply" reverts nothing, it only applies again.
                        if (action.StartsWith("reapply:", StringComparison.Ordinal)) plan.ToRevert.Clear();
                    }
                    List<CatalogItem> revertTargets = action == "revertall" ? _s.Engine.ItemsChangedByProgram() : null;

                    // Restore point before any change
                    if (level != null ? plan.ToApply.Count + plan.ToRevert.Count > 0 : action != "revertall" || revertTargets.Count > 0)
                    {
                        _s.Log.Info(L.T("ui.creatingRestorePoint"));
                        Dispatcher.Invoke(() => BusyText.Text = L.T("simple.progressRestorePoint"));
                        // A failure is only logged as a warning, and the run continues.
                        if (RestorePoint.Create("AlriNor Privacy Protector " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), out string restorePointMessage, _cts.Token))
                            _s.Log.Info(restorePointMessage);
                        else
                            _s.Log.Warn(restorePointMessage);  // only a warning: the run continues
                        Dispatcher.Invoke(() => BusyText.Text = L.T("simple.progress"));
                    }

                    var actionedItems = new List<CatalogItem>();
                    if (level != null)
                    {
                        // Whatever was already in place before the run is recorded as holding.
                        var holding = SimpleLevels.ApplicableItems(_s.Catalog, _s.Sys, level)
                            .Where(i => _s.States.TryGetValue(i.Id, out ItemState st) && st.Status == ItemStatus.Applied)
                            .Select(i => i.Id).ToList();
                        // Progress spans all actions, reverts first and then applies, with at
                        // least 1 as the total. With 3 revert actions and 7 apply actions, apply
                        // step d = 2 reports (3 + 2) / 10, which is 50.
                        int total = Math.Max(1, plan.ToApply.Sum(c => c.Actions.Count) + plan.ToRevert.Sum(c => c.Actions.Count));
                        int off = 0;
                        if (plan.ToRevert.Count > 0)
                        {
                            var outs = _s.Engine.RevertChanged(plan.ToRevert, (d, t) => rep.Report(100.0 * d / total));
                            // Reverts are recorded in the profile before the applies run.
                            _s.Profile.RecordReverted(outs);
                            outcomes.AddRange(outs);
                            off = plan.ToRevert.Sum(c => c.Actions.Count);
                        }
                        if (plan.ToApply.Count > 0)
                        {
                            var outs = _s.Engine.Apply(plan.ToApply, (d, t) => rep.Report(100.0 * (off + d) / total), false);
                            _s.Profile.RecordApplied(outs, _s.Catalog.Version, byUser: true);
                            _s.MarkReapplied(outs);
                            outcomes.AddRange(outs);
                        }
                        _s.Profile.RecordHolding(holding, _s.Catalog.Version);
                        // Set the chosen level, mirror the selection, drop the expert draft
                        _s.Profile.SimpleLevel = level;
                        SetSelection(level);
                        _s.ExpertSelection = null;
                        actionedItems.AddRange(plan.ToApply);
                        actionedItems.AddRange(plan.ToRevert);
                    }
                    else if (action == "revertall")
                    {
                        var reverts = _s.Engine.RevertChanged(revertTargets, (d, t) => rep.Report(100.0 * d / Math.Max(t, 1)));
                        _s.Profile.RecordReverted(reverts);
                        outcomes.AddRange(reverts);
                        // revertall clears the choice, the selection and the expert draft.
                        _s.Profile.Selected = new List<string>();
                        _s.Profile.SimpleLevel = null;
                        _s.Profile.Preset = "custom";
                        _s.ExpertSelection = null;
                        // Removed packages and failed items stay recorded; everything else counts as reverted.
                        var failedIds = new HashSet<string>(reverts.Where(o => o.IsProblem && o.Item != null).Select(o => o.Item.Id), StringComparer.OrdinalIgnoreCase);
                        _s.Profile.Applied.RemoveAll(delegate (string id)
                        {
                            if (failedIds.Contains(id)) return false;
                            var c = _s.Catalog.Find(id);
                            return !(c != null && c.Actions.Any(a => a.Type == "appx"));
                        });
                        actionedItems.AddRange(revertTargets);
                        // The watcher is one of the program's changes and is removed along with them.
                        if (watchBefore || WatchTask.HasInstalledCopy)
                        {
                            try
                            {
                                bool pending;
                                string watchOffMessage = WatchTask.Uninstall(out pending);
                                // A pending uninstall is logged as a warning, a completed one as
                                // ok.
                                if (pending) _s.Log.Warn(watchOffMessage); else _s.Log.Ok(watchOffMessage);
                            }
                            catch (Exception watchOffEx)
                            {
                                _s.Log.Error(watchOffEx.Message); watchOffFailed = watchOffEx.Message;
                            }
                        }
                        // only delete the state once the watcher has been removed
                        if (watchOffFailed == null) WatchState.Delete(_s.Ctx.DataDir, _s.Log);
                        _s.ReloadWatchState();
                    }
                    else if (action == "cleanup")
                    {
                        // Unknown ids and items not marked as cleanup are dropped.
                        var targets = (ids ?? new List<string>()).Select(_s.Catalog.Find)
                            .Where(c => c != null && c.Cleanup).ToList();
                        var outs = _s.Engine.Apply(targets, (d, t) => rep.Report(100.0 * d / Math.Max(t, 1)), false);
                        _s.Profile.RecordApplied(outs, _s.Catalog.Version, byUser: true);
                        outcomes.AddRange(outs);
                        actionedItems.AddRange(targets);
                    }

                    // The profile is saved before problems are recorded and states re-detected.
                    _s.SaveProfile();
                    _s.RecordProblems(actionedItems, outcomes);

                    Dispatcher.Invoke(() => BusyBar.IsIndeterminate = true);
                    // Re-check the handled items, as far as they are in the catalog
                    var redetect = actionedItems.Where(i => _s.Catalog.Find(i.Id) != null).ToList();
                    if (redetect.Count > 0) _s.SetStates(_s.Engine.Detect(redetect, _s.Profile.Applied));
                });
                finished = true;
            }
            catch (OperationCanceledException)
            {
                _s.Log.Warn(L.T("ui.cancelled"));
                _s.SaveProfile();
            }
            catch (Exception ex)
            {
                _s.Log.Error(ex.Message);
                SimpleDialogs.Info(this, ex.Message);
            }
            finally
            {
                // Runs on success, cancellation and error alike, then re-renders.
                _s.Ctx.Cancel = CancellationToken.None;
                _acting = false;
                HideBusy();
                Render();
            }
            // A close confirmed during the run is carried out before any follow-up dialog.
            if (_closeAfterBusy) { Close(); return; }   // already confirmed in the dialog
            // No follow-up dialogs after an error or cancellation.
            if (!finished) return;

            // Counts distinct items with a problem, not outcomes.
            int problems = outcomes.Where(o => o.IsProblem && o.Item != null).Select(o => o.Item.Id).Distinct().Count();

            // The watcher is offered only after a level run with no problems and no watcher
            // beforehand. "notify" mode is saved before the install is tried.
            if (LevelOf(action) != null && problems == 0 && !watchBefore && SimpleDialogs.AskWatch(this))
            {
                _s.Profile.WatchMode = "notify";
                _s.SaveProfile();
                try { _s.Log.Ok(WatchTask.Install(RunningFile.StartPath, _s.Sys.TargetUserSid, "notify")); }
                catch (Exception watchEx) { _s.Log.Error(watchEx.Message); SimpleDialogs.Info(this, L.F("simple.watchFailed", watchEx.Message)); }
            }

            if (watchOffFailed != null)
                SimpleDialogs.Info(this, L.F("simple.watchOffFailed", watchOffFailed));

            string resultText = action == "revertall" ? L.T("simple.resRevertOk")
                : action == "cleanup" ? L.T("simple.resCleanupOk") : L.T("simple.resOk");
            // Whether anything was actually done is passed to the result dialog. A true answer
            // restarts the computer.
            bool applied = outcomes.Any(o => o.Kind == OutcomeKind.Done);
            if (SimpleDialogs.Result(this, resultText, problems, applied))
            {
                try
                {
                    // shutdown.exe from the system directory with /r /t 0 restarts immediately.
                    var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "shutdown.exe"), "/r /t 0")
                    { UseShellExecute = false, CreateNoWindow = true };
                    Process.Start(psi);
                }
                catch (Exception ex) { _s.Log.Error(ex.Message); SimpleDialogs.Info(this, ex.Message); }
            }
        }

        /// <summary>
        /// The scroller is hidden rather than collapsed, so its layout is kept for the moment it
        /// shows again.
        /// </summary>
        private void ShowBusy(string text, bool indeterminate)
        {
            _busy = true;
            BusyText.Text = text;
            BusyBar.IsIndeterminate = indeterminate;
            BusyBar.Value = 0;
            BusyPanel.Visibility = Visibility.Visible;
            Scroller.Visibility = Visibility.Hidden;
            AdvancedButton.IsEnabled = false;
            LangBox.IsEnabled = false;
            HeaderLinks.IsEnabled = false;
        }

        /// <summary>
        /// Reverses ShowBusy and collapses the busy panel.
        /// </summary>
        private void HideBusy()
        {
            _busy = false;
            BusyBar.IsIndeterminate = false;
            BusyPanel.Visibility = Visibility.Collapsed;
            Scroller.Visibility = Visibility.Visible;
            AdvancedButton.IsEnabled = true;
            LangBox.IsEnabled = true;
            HeaderLinks.IsEnabled = true;
        }

        /// <summary>
        /// Asks only while changes are running and no switch is under way. The close is cancelled
        /// first, so an immediate close never interrupts a run.
        /// </summary>
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!_acting || _switching) return;
            e.Cancel = true;
            // A second close request while one is pending is swallowed without asking again.
            if (_closeAfterBusy) return;   // close request already pending
            var ask = new SimpleDialog(this, L.T("simple.closeBusy"));
            ask.Button("yes", L.T("ui.close"), false, false, false);
            ask.Button("back", L.T("simple.back"), true, true, true);
            if (ask.Ask() != "yes") return;
            // The run may have ended while the modal prompt was open; in that case the close
            // simply goes ahead.
            if (!_acting) { e.Cancel = false; return; }   // operation finished during the prompt
            _closeAfterBusy = true;
            // The window stays open until the run notices cancellation; Execute or the leftover
            // fix then sees _closeAfterBusy and closes.
            _cts?.Cancel();
        }

        /// <summary>Switches to the expert page.</summary>
        private void Advanced_Click(object sender, RoutedEventArgs e) => SwitchToAdvanced(false);

        /// <summary>Opens the expert page. <paramref name="onlyProblems"/> shows only what just
        /// ended with a problem; <paramref name="onlyIds"/> limits it to the given items.</summary>
        private void SwitchToAdvanced(bool onlyProblems, List<string> onlyIds = null)
        {
            if (_busy) return;
            var main = new MainWindow(_s, new GuiOptions { TargetSid = _opts.TargetSid, Lang = L.Lang,
                OnlyProblems = onlyProblems,
                OnlyIds = onlyIds != null ? new List<string>(onlyIds) : null });
            main.WindowState = WindowState == WindowState.Minimized ? WindowState.Normal : WindowState;
            // The expert window becomes the application's main window and is shown before this one
            // closes.
            Application.Current.MainWindow = main;
            main.Show();
            _switching = true;     // no confirmation prompt (OnClosing) when closing this view
            Close();
        }

        private void Lang_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Reacts only after the box is set up; UiLanguage.Defer decides when
            // ApplyChosenLanguage runs.
            if (_langReady) UiLanguage.Defer(LangBox, ApplyChosenLanguage);
        }

        /// <summary>
        /// Switches the language and re-renders, then rebuilds the environment findings on a worker
        /// thread because they carry localized texts.
        /// </summary>
        private async void ApplyChosenLanguage()
        {
            string tag = (LangBox.SelectedItem as LangInfo)?.Tag;
            if (tag == null || tag == L.Lang) return;
            // While busy, the box is set back to the current language.
            if (_busy)                                // never in the middle of a check/run
            {
                LangBox.SelectedItem = L.Info(L.Lang);
                return;
            }
            L.Lang = tag;
            _s.ChooseLanguage(tag);
            // The profile is saved only if it already existed.
            if (_s.ProfileExisted) _s.SaveProfile(); // only update what already exists
            UiLanguage.Apply();
            UiLanguage.SetBoxName(LangBox);
            UiLanguage.FitBox(LangBox);
            Render();

            // The environment findings carry texts in the chosen language: gather them again.
            if (!_s.Detected) return;
            try
            {
                await Task.Run(() =>
                {
                    // The discard reads the Environment property on the worker thread right after
                    // the reset.
                    _s.Engine.Diag.ResetEnvironment(); _ = _s.Engine.Diag.Environment;
                });
            }
            catch (Exception ex) { _s.Log.Warn(ex.Message); }
            // Re-renders only if no check or run started in the meantime.
            if (!_busy) Render();
        }

        // Screenshot: header and the whole content as PNG, plus a file with measurements;
        // then the window closes.
        private async Task RenderShotAndClose()
        {
            await Task.Delay(500);
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            double width = RootGrid.ActualWidth;
            double headerH = HeaderBar.ActualHeight;
            var m = Body.Margin;
            // Height is the header plus the body with its margins.
            double height = headerH + m.Top + Body.ActualHeight + m.Bottom;
            var bodyPoint = Body.TranslatePoint(new Point(0, 0), Scroller);
            var dpi = VisualTreeHelper.GetDpi(this);
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                dc.DrawRectangle(Res("BgBrush"), null, new Rect(0, 0, width, height));
                dc.DrawRectangle(DevShots.ExactBrush(HeaderBar), null, new Rect(0, 0, width, headerH));
                // The body is drawn at its X offset within the scroller, directly below the header
                // plus its top margin.
                dc.DrawRectangle(DevShots.ExactBrush(Body), null, new Rect(bodyPoint.X, headerH + m.Top, Body.ActualWidth, Body.ActualHeight));
            }
            // Pixel size scales with DPI. For example, 1280 units at a scale of 1.5 give 1920
            // pixels.
            var rtb = new RenderTargetBitmap((int)Math.Ceiling(width * dpi.DpiScaleX), (int)Math.Ceiling(height * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            rtb.Render(dv);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
            using (var fs = System.IO.File.Create(_opts.ShotPath)) enc.Save(fs);
            try
            {
                var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                // key=value lines. RenderCapability.Tier is shifted by 16 because the tier sits in
                // its high word.
                System.IO.File.WriteAllText(_opts.ShotPath + ".txt",
                    "render_ms=" + LastRenderMs
                    + "\r\ntheme=" + ThemeManager.Current
                    + "\r\nrender_mode=" + RenderOptions.ProcessRenderMode + "\r\nrender_tier=" + (RenderCapability.Tier >> 16)
                    + "\r\ndark_title_bar=" + (NativeMethods.GetDarkTitleBar(hwnd) is int dark ? dark.ToString() : "n/a")
                    + "\r\n"
                    + FoldMetrics()
                    + "lang=" + L.Lang + "\r\n"
                    + DevShots.LayoutReport(RootGrid));
            }
            catch (Exception ex) { _s.Log.Warn(ex.Message); }
            _switching = true;     // no confirmation prompt when closing (OnClosing)
            Close();
        }

        /// <summary>
        /// At most one decimal in invariant culture. 12.345 gives "12.3" and 7.0 gives "7".
        /// </summary>
        internal static string Invariant(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);

        // Position of the buttons and tiles within the visible area
        private string FoldMetrics()
        {
            if (_actionCells.Count == 0 || _tilesHost == null) return "";
            double Top(FrameworkElement e) => e.TranslatePoint(new Point(0, 0), Scroller).Y;
            double Bottom(FrameworkElement e) => e.TranslatePoint(new Point(0, e.ActualHeight), Scroller).Y;
            var screen = System.Windows.SystemParameters.WorkArea;
            // actions_top lists each card's action area; actions_bottom is the lowest of them.
            return "window=" + Invariant(ActualWidth) + "x" + Invariant(ActualHeight) + "\r\nwork_area=" + Invariant(screen.Width) + "x" + Invariant(screen.Height)
                + "\r\nviewport_h=" + Invariant(Scroller.ViewportHeight)
                + "\r\nactions_top=" + string.Join(",", _actionCells.Select(c => Invariant(Top(c))))
                + "\r\nactions_bottom=" + Invariant(_actionCells.Max(c => Bottom(c)))
                + "\r\ntiles_bottom=" + Invariant(Bottom(_tilesHost))
                + "\r\ncontent_h=" + Invariant(Body.ActualHeight + Body.Margin.Top + Body.Margin.Bottom) + "\r\n";
        }
    }
}
