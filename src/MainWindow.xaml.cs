/*
 * Builds the expert window's state from the session's catalog, engine, profile and log, and picks
 * the starting selection from a hand-over file, then the session's earlier expert selection, then
 * an existing profile, and otherwise the recommended preset. All items share one collection view
 * whose filter reads the category, search and problem fields; each setter of those fields
 * refreshes the view. Checks, applies, reverts, item Fix actions and diagnoses run through
 * RunBusy, which runs the work on a pool thread, hands its cancellation token to the engine
 * context and marshals list updates back through the Dispatcher. Apply and revert record their
 * outcomes in the profile, save it, re-detect the touched items and then show per-item findings. A
 * close requested during a writing run is held back until RunBusy has finished. Switching to
 * Simple mode or to an elevated instance hands the selection over and closes this window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using WindowsPrivacy.Core;

namespace WindowsPrivacy
{
    /// <summary>
    /// The expert view: every catalog item in one filterable list with its status, risk and findings, a per-item
    /// detail panel, the environment findings and a live log.
    ///
    /// The window is built from <see cref="ItemVM"/> objects (status, findings, checkbox, current detail) and
    /// <see cref="CategoryVM"/> (the category list).  Checks, applies, reverts and fixes run in the background
    /// through <see cref="RunBusy"/>, which sets <see cref="Busy"/> while a run is going.
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        // ---------------------------------------------------------------- state
        private readonly AppSession _session;
        /// <summary>
        /// Taken from the session in the constructor, so a Simple window built from the same
        /// session (see SimpleMode_Click) works on the same catalog, engine, logger and profile
        /// objects.
        /// </summary>
        private readonly Catalog _catalog;
        private readonly SystemInfo _sys;
        private readonly EngineContext _ctx;
        private readonly PrivacyEngine _engine;
        private readonly Logger _log;
        private readonly string _profilePath;
        private readonly GuiOptions _opts;
        /// <summary>
        /// The session's profile object; SaveProfileQuietly and the Simple-mode switch write the
        /// selection, preset and restore-point choice back into it.
        /// </summary>
        private Profile _profile;
        /// <summary>
        /// Replaced at the start of every RunBusy call; Cancel_Click and OnClosing cancel whichever
        /// run is current, and it is null until the first run starts.
        /// </summary>
        private CancellationTokenSource _cts;
        private bool _suppressPreset;     // setting the preset combo must not flip itself to Custom
        /// <summary>Closing while something is applied/reverted: ask once, remember the answer, close as soon as the
        /// run has finished.</summary>
        private bool _closeAfterBusy;
        /// <summary>An apply/revert is in progress (see <see cref="RunBusy"/>) – closing then asks once instead
        /// of killing the write halfway.</summary>
        private bool _changing;
        /// <summary>
        /// Stays false until the constructor has set up the language box, so Lang_Changed ignores
        /// the selection events raised while the box is filled.
        /// </summary>
        private bool _langReady;

        /// <summary>
        /// Default view over Items with FilterItem as its filter; the filter is not re-evaluated by
        /// itself, so every change to a filter input must call Refresh.
        /// </summary>
        public ICollectionView ItemsView { get; }
        /// <summary>
        /// One ItemVM per catalog item, in catalog order; DetectAll relies on this order when it
        /// hands out detected states by index.
        /// </summary>
        public ObservableCollection<ItemVM> Items { get; } = new ObservableCollection<ItemVM>();
        /// <summary>
        /// The first entry has a null id, and FilterItem and UpdateSummary treat a null id as no
        /// category restriction.
        /// </summary>
        public ObservableCollection<CategoryVM> Categories { get; } = new ObservableCollection<CategoryVM>();
        /// <summary>
        /// Holds only findings above Info severity; LoadEnvironment and ShowEnvFindings rebuild it
        /// completely.
        /// </summary>
        public ObservableCollection<FindingVM> EnvFindings { get; } = new ObservableCollection<FindingVM>();
        /// <summary>
        /// Capped at 3000 lines by OnLogLine, which drops the oldest lines first.
        /// </summary>
        public ObservableCollection<LogLine> LogLines { get; } = new ObservableCollection<LogLine>();

        /// <summary>Preset combo: index → language-independent preset key.</summary>
        public List<PresetNameVM> PresetNames { get; } = new List<PresetNameVM>
        {
            new PresetNameVM("preset.basic"), new PresetNameVM("preset.recommended"),
            new PresetNameVM("preset.maximum"), new PresetNameVM("preset.custom"),
        };
        /// <summary>
        /// The default true is overwritten in the constructor by the profile's choice, and again by
        /// a hand-over file's choice when one loads.
        /// </summary>
        private bool _createRestorePoint = true;
        /// <summary>
        /// Index into PresetNames: 0 basic, 1 recommended, 2 maximum, 3 custom, as mapped by
        /// PresetToIndex and IndexToPreset.
        /// </summary>
        private int _presetIndex;
        private bool _busy;
        private string _status = "";
        private double _progress;
        private bool _indeterminate;
        private CategoryVM _selectedCategory;
        private string _search = "";
        private bool _onlyProblems;
        private HashSet<string> _onlyIds;     // the problem items the filter is limited to
        /// <summary>
        /// The item in the detail panel; ApplyOne, RevertOne, Diagnose and Fix all act on it.
        /// </summary>
        private ItemVM _current;

        /// <summary>
        /// Must match the position of the custom entry in PresetNames and the default branch of
        /// PresetToIndex and IndexToPreset.
        /// </summary>
        private const int CustomIndex = 3;

        public MainWindow(AppSession session, GuiOptions opts)
        {
            _session = session;
            _catalog = session.Catalog;
            _sys = session.Sys;
            _opts = opts ?? new GuiOptions();
            _log = session.Log;
            // Removed again in Closed, so a logger that outlives this window stops calling into
            // it.
            _log.Line += OnLogLine;
            // Startup notes are passed straight to OnLogLine as warnings; they appear in the list
            // without going through the logger.
            foreach (var note in DataFolder.StartupNotes) OnLogLine(LogLevel.Warn, note);
            _ctx = session.Ctx;
            _engine = session.Engine;
            _profilePath = session.ProfilePath;
            _profile = session.Profile;
            // the profile's decision wins over the app's default
            _createRestorePoint = _profile.CreateRestorePoint;

            // Each ItemVM receives OnItemSelectionChanged, which turns the preset into Custom and
            // updates the counts when the user ticks or clears an item.
            foreach (var it in _catalog.Items) Items.Add(new ItemVM(it, _sys, OnItemSelectionChanged));
            // The all-categories entry goes first and becomes the initial selection, so the list
            // starts without a category restriction.
            Categories.Add(new CategoryVM(null));
            foreach (var c in _catalog.Categories) Categories.Add(new CategoryVM(c));
            _selectedCategory = Categories[0];

            ItemsView = CollectionViewSource.GetDefaultView(Items);
            ItemsView.Filter = FilterItem;

            // choose the starting selection by preset or by a profile
            Profile handOver = null;   // a selection file that belongs to this run – handed back to Expert
            // A selection file belonging to this run wins, then the selection the session kept
            // from an earlier expert window, then a profile that already existed on disk, and only
            // if none of these applies the recommended preset.
            if (!string.IsNullOrEmpty(_opts.SelectionFile))
            {
                // When loading yields null, the warning below is logged and the next source is
                // tried; the restore-point choice is taken from the file only when it loaded.
                handOver = SafeLoadProfile(_opts.SelectionFile, _sys, _log);
                if (handOver != null) _createRestorePoint = handOver.CreateRestorePoint;
                else _log.Warn(L.F("ui.selectionLostExpert", _opts.SelectionFile));
            }
            if (handOver == null && _session.ExpertSelection != null)
                handOver = new Profile { Selected = _session.ExpertSelection, Preset = _session.ExpertPreset };
            // A profile created fresh for this session does not count, so a first start gets the
            // recommended preset.
            if (handOver == null && _session.ProfileExisted) handOver = _profile;
            if (handOver != null)
            {
                // An id counts only when the item applies on this system; ids are compared
                // case-insensitively, and ids not in the catalog match no item and are ignored.
                foreach (var it in Items) it.SetSelectedSilently(handOver.Selected.Contains(it.Item.Id, StringComparer.OrdinalIgnoreCase) && it.Applies);
                // Assigned to the field, not the property, so the preset is not applied over the
                // selection just restored; an unknown or missing preset name lands on Custom.
                _presetIndex = PresetToIndex(handOver.Preset);
            }
            else
            {
                // Here the field assignment does not apply the preset either, so ApplyPreset is
                // called directly to select the recommended items.
                _presetIndex = PresetToIndex("recommended");
                ApplyPreset(_presetIndex);
            }

            // The named list, columns, language box and header panel used below only exist after
            // InitializeComponent.
            InitializeComponent();
            DataContext = this;
            Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri("pack://application:,,,/app.ico"));
            ThemeManager.Attach(this);
            UpdateColumnHeaders();
            // never open larger than the visible work area
            var work = SystemParameters.WorkArea;
            // Keeps a 16-pixel margin inside the work area, but never goes below MinHeight; for
            // example a 1100-high window on a 1040-high work area becomes 1024.
            if (Height > work.Height - 16) Height = Math.Max(MinHeight, work.Height - 16);
            if (Width > work.Width - 16) Width = Math.Max(MinWidth, work.Width - 16);
            // With a shot path the window keeps its normal clamped size for the render; every
            // other run opens maximized.
            if (string.IsNullOrEmpty(_opts.ShotPath)) WindowState = WindowState.Maximized;

            // the Name column follows the width of the list
            ItemsList.SizeChanged += (s, e) => FitNameColumn();
            // The id set only restricts the list while OnlyProblems is true; it is assigned first
            // because the OnlyProblems setter keeps it when switching on.
            if (_opts.OnlyIds != null && _opts.OnlyIds.Count > 0)
                _onlyIds = new HashSet<string>(_opts.OnlyIds, StringComparer.OrdinalIgnoreCase);
            // Set through the property, not the field, so the view is refreshed.
            if (_opts.OnlyProblems) OnlyProblems = true;
            BuildHeaderLinks();
            UiLanguage.SetUpBox(LangBox);
            _langReady = true;   // only now: initializing the box fires the changed event

            // space toggles the selected item
            ItemsList.PreviewKeyDown += (s, e) =>
            {
                // Space on a checkbox is left to the checkbox itself, which toggles on space, so
                // the item is not toggled twice; items that do not apply cannot be toggled.
                if (e.Key == System.Windows.Input.Key.Space && !(e.OriginalSource is CheckBox)
                    && ItemsList.SelectedItem is ItemVM vm && vm.Applies)
                { vm.IsSelected = !vm.IsSelected; e.Handled = true; }
            };

            // Startup detection is started once the window has loaded, so the window is on screen
            // while the first check runs.
            Loaded += async (s, e) => await StartupAsync();
            Closing += OnClosing;
            Closed += (s, e) => _log.Line -= OnLogLine;
        }

        /// <summary>Closing while something is applied/reverted: ask once, remember the answer, close as soon as the
        /// run has finished.</summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (!Busy) return;
            if (!_changing) { _cts?.Cancel(); return; }   // a scan may be cancelled quietly
            e.Cancel = true;                               // an apply or revert is underway
            // After the user has confirmed once, later close attempts are refused silently until
            // RunBusy closes the window.
            if (_closeAfterBusy) return;
            var ask = new SimpleDialog(this, L.T("simple.closeBusy"));
            ask.Button("yes", L.T("ui.close"), false, false, false);
            ask.Button("back", L.T("simple.back"), true, true, true);
            // Any answer other than yes, including dismissing the dialog, keeps the window open
            // and the run going.
            if (ask.Ask() != "yes") return;
            if (!Busy) { e.Cancel = false; return; }       // the run ended while the question was open
            // Cancelling makes the work stop at its next cancellation check; RunBusy, and
            // EnvFix_Click for a leftover run, then see this flag and close the window.
            _closeAfterBusy = true;
            _cts?.Cancel();
        }

        /// <summary>Loads the profile at <paramref name="path"/> only if it has the expected owner, so a file that
        /// others could write must not decide what an elevated run does (<see cref="Profile.LoadOwn"/>).</summary>
        internal static Profile SafeLoadProfile(string path, SystemInfo sys = null, Logger log = null)
            => Profile.LoadOwn(path, Profile.ExpectedOwner(sys), log);

        // ---------------------------------------------------------------- plumbing
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the name of the calling property, so setters call Raise()
        /// without an argument.
        /// </summary>
        private void Raise([CallerMemberName] string n = null)
        { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n)); }
        /// <summary>
        /// An empty property name tells WPF bindings that every property changed, which re-reads
        /// all bound texts after a language switch.
        /// </summary>
        private void RaiseAll() { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty)); }

        // ---------------------------------------------------------------- bound texts
        public string TxtLanguage    => L.T("ui.language");
        public string TxtRunAsAdmin  => L.T("ui.runAsAdmin");
        public string TxtNotAdmin    => L.T("ui.notAdmin");
        public string TxtRestorePoint=> L.T("ui.restorePoint");
        public string TxtPreset      => L.T("ui.preset");
        public string TxtCheck       => L.T("ui.check");
        public string TipCheck       => L.T("ui.tipCheck");
        public string TxtApply       => L.T("ui.apply");
        public string TipApply       => L.T("ui.tipApply");
        public string TxtRevert      => L.T("ui.revert");
        public string TipRevert      => L.T("ui.tipRevert");
        public string TxtSaveProfile => L.T("ui.saveProfile");
        public string TxtLoadProfile => L.T("ui.loadProfile");
        public string TxtWatch       => L.T("ui.watch");
        public string TipWatch       => L.T("ui.tipWatch");
        public string TxtExport      => L.T("ui.export");
        public string TxtCancel      => L.T("ui.cancel");
        public string TxtLog         => L.T("ui.log");
        public string TxtSearch      => L.T("ui.search");
        public string TxtOnlyProblems=> L.T("ui.onlyProblems");
        public string TxtSelectAll   => L.T("ui.selectAll");
        public string TxtSelectNone  => L.T("ui.selectNone");
        public string TxtPickItem    => L.T("ui.pickItem");
        public string TxtBreaks      => L.T("ui.breaks");
        public string TxtApplyOne    => L.T("ui.applyOne");
        public string TxtRevertOne   => L.T("ui.revertOne");
        public string TxtDiagnose    => L.T("ui.diagnose");
        public string TxtFindings    => L.T("ui.findings");
        public string TxtChanges     => L.T("ui.changes");
        public string TxtSimpleMode  => L.T("ui.simpleMode");

        /// <summary>
        /// The last part appears only when the user whose HKCU is changed is not the user running
        /// the app.
        /// </summary>
        public string SystemLine => _sys.OsSummary + " · "
            + (_sys.IsAdmin ? L.T("ui.admin") : L.T("ui.noAdmin"))
            + (_sys.TargetIsCurrentUser ? "" : " · HKCU → " + _sys.TargetUserName);
        public bool ShowAdminBanner => !_sys.IsAdmin;

        /// <summary>
        /// ShowEnv and EnvHeader are computed, so whoever rebuilds EnvFindings must raise both by
        /// hand, as LoadEnvironment and ShowEnvFindings do.
        /// </summary>
        public bool ShowEnv => EnvFindings.Count > 0;
        public string EnvHeader => L.F("ui.envHeader", EnvFindings.Count);
        private bool _envExpanded;
        public bool EnvExpanded { get => _envExpanded; set { _envExpanded = value; Raise(); } }
        public string TxtWatchShort  => L.T("ui.watchShort");

        // ---------------------------------------------------------------- language
        /// <summary>A language switch is deferred by <see cref="UiLanguage.Defer"/> and carried out in
        /// <see cref="ApplyChosenLanguage"/>.</summary>
        private void Lang_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_langReady) UiLanguage.Defer(LangBox, ApplyChosenLanguage);
        }
        /// <summary>Applies the chosen language, remembers it and refreshes every string already on screen.</summary>
        private void ApplyChosenLanguage()
        {
            // Returns when nothing is selected or the chosen language is already active, so
            // re-selecting the current language changes nothing.
            var tag = (LangBox.SelectedItem as LangInfo)?.Tag;
            if (tag == null || tag == L.Lang) return;
            L.Lang = tag;                    // own keys for everything rendered from here on
            _session.ChooseLanguage(tag);    // remember the chosen language
            UiLanguage.Apply();
            UiLanguage.SetBoxName(LangBox);
            UiLanguage.FitBox(LangBox);
            // Re-raises all bindings, rebuilds headers and column widths, and rescans the
            // environment in the background.
            RefreshLanguage();
        }

        // ---------------------------------------------------------------- properties
        public bool CreateRestorePoint { get => _createRestorePoint; set { _createRestorePoint = value; Raise(); } }
        public int PresetIndex
        {
            get => _presetIndex;
            set
            {
                // Setting the same index again does nothing, so re-selecting the current preset
                // does not overwrite manual changes made since.
                if (_presetIndex == value) return;
                _presetIndex = value;
                Raise();
                // Only the three real presets rewrite the selection; Custom (3) or -1 from a
                // cleared combo leave it alone, and while _suppressPreset is set the index changes
                // without touching any selection.
                if (!_suppressPreset && value >= 0 && value < CustomIndex) ApplyPreset(value);
            }
        }
        /// <summary>
        /// NotBusy is computed, so it is raised together with Busy for the controls bound to it.
        /// </summary>
        public bool Busy { get => _busy; set { _busy = value; Raise(); Raise(nameof(NotBusy)); } }
        public bool NotBusy => !_busy;
        public double Progress { get => _progress; set { _progress = value; Raise(); } }
        public bool ProgressIndeterminate { get => _indeterminate; set { _indeterminate = value; Raise(); } }
        public string StatusLine { get => _status; set { _status = value; Raise(); } }

        public CategoryVM SelectedCategory
        {
            get => _selectedCategory;
            set { _selectedCategory = value; Raise(); ItemsView?.Refresh(); }
        }
        /// <summary>
        /// Null becomes an empty string because FilterItem reads _search.Length.
        /// </summary>
        public string SearchText { get => _search; set { _search = value ?? ""; Raise(); ItemsView.Refresh(); } }
        public bool OnlyProblems
        {
            get => _onlyProblems;
            // Switching the filter off also drops the id restriction, so switching it on later
            // shows every problem item rather than an old id set.
            set { _onlyProblems = value; if (!value) _onlyIds = null; Raise(); ItemsView.Refresh(); }
        }

        public ItemVM CurrentItem { get => _current; set { _current = value; Raise(); Raise(nameof(HasCurrentItem)); Raise(nameof(NoCurrentItem)); } }
        public bool HasCurrentItem => _current != null;
        public bool NoCurrentItem => _current == null;

        // ---------------------------------------------------------------- list
        private bool FilterItem(object o)
        {
            // Every test must pass; the first failing one hides the item.
            var vm = (ItemVM)o;
            // The all-categories entry has a null id and skips this test.
            if (_selectedCategory?.Id != null && vm.Item.Category != _selectedCategory.Id) return false;
            // With an id restriction only the listed items can pass, and they still have to pass
            // the problem test below.
            if (_onlyProblems && _onlyIds != null && !_onlyIds.Contains(vm.Item.Id)) return false;
            // An item counts as a problem when a run gave it findings, or when its status is
            // NotApplied, Partial, Reverted or Error; items with any other status are hidden
            // unless HasProblem is set.
            if (_onlyProblems && !vm.HasProblem && vm.Status != ItemStatus.NotApplied && vm.Status != ItemStatus.Partial
                && vm.Status != ItemStatus.Reverted && vm.Status != ItemStatus.Error) return false;
            if (_search.Length > 0)
            {
                // The length test uses the raw text but matching uses the trimmed one; a search of
                // only spaces trims to an empty needle, which IndexOf finds at position 0, so
                // every item passes.
                var needle = _search.Trim();
                var cmp = CultureInfo.InvariantCulture.CompareInfo;
                // Name and description are matched with an invariant, case-ignoring comparison and
                // the id ordinally ignoring case; a hit in any one of the three is enough.
                if (cmp.IndexOf(vm.Name, needle, CompareOptions.IgnoreCase) < 0
                    && cmp.IndexOf(vm.Desc, needle, CompareOptions.IgnoreCase) < 0
                    && vm.Item.Id.IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Null, custom and any unknown name fall into the default branch and map to CustomIndex.
        /// </summary>
        private static int PresetToIndex(string preset)
        {
            switch (preset)
            {
                case "basic": return 0;
                case "recommended": return 1;
                case "maximum": return 2;
                default: return CustomIndex;
            }
        }

        /// <summary>
        /// Inverse of PresetToIndex for 0 to 2; any other index, including -1, gives custom.
        /// </summary>
        private static string IndexToPreset(int i)
        {
            switch (i)
            {
                case 0: return "basic";
                case 1: return "recommended";
                case 2: return "maximum";
                default: return "custom";
            }
        }

        /// <summary>
        /// Replaces the whole selection: items in the preset that apply on this system are selected
        /// and all others cleared, then the counts are redone.
        /// </summary>
        private void ApplyPreset(int index)
        {
            var preset = IndexToPreset(index);
            foreach (var vm in Items) vm.SetSelectedSilently(vm.Applies && vm.Item.InPreset(preset));
            UpdateSummary();
        }

        /// <summary>
        /// Any manual selection change moves the combo to Custom; the flag is set around the
        /// assignment so the setter cannot apply a preset over the user's selection.
        /// </summary>
        private void OnItemSelectionChanged()
        {
            if (_presetIndex != CustomIndex)
            {
                _suppressPreset = true;
                PresetIndex = CustomIndex;
                _suppressPreset = false;
            }
            UpdateSummary();
        }

        private void FitNameColumn()
        {
            // An auto-sized column has a NaN Width, so its ActualWidth is used instead.
            double W(GridViewColumn c) => double.IsNaN(c.Width) ? c.ActualWidth : c.Width;
            // Example: a 1000-wide list with columns 40, 150 and 200 and a 17-wide scroll bar
            // leaves 1000 − 390 − 17 − 12 = 581 for Name; a remainder of 120 or less leaves the
            // Name width unchanged.
            var rest = ItemsList.ActualWidth - W(ColCheck) - W(ColStatus) - W(ColRisk)
                       - SystemParameters.VerticalScrollBarWidth - 12;
            if (rest > 120) ColName.Width = rest;
        }

        private void UpdateColumnHeaders()
        {
            ColName.Header = L.T("ui.colName");
            ColStatus.Header = L.T("ui.colStatus");
            ColRisk.Header = L.T("ui.colRisk");
            var statusKeys = new[] { "st.applied", "st.partial", "st.notApplied", "st.reverted", "st.na", "st.unknown", "st.error", "st.unchecked", "st.problem", "ui.colStatus" };
            // Status and Risk widths follow the widest translated label, so they fit in every
            // language: status at least 120, risk at least 180, with risk labels measured both
            // plain and with the expert suffix.
            ColStatus.Width = Math.Max(120, UiLanguage.TextWidth(statusKeys.Select(k => L.T(k)), 12) + 36);
            var risks = new[] { "risk.safe", "risk.limits", "risk.irreversible" }.Select(k => L.T(k)).ToList();
            ColRisk.Width = Math.Max(180, UiLanguage.TextWidth(risks.Concat(risks.Select(r => r + " · " + L.T("ui.expert"))), 13) + 24);
            // Name is refitted last because it takes whatever width the other columns leave.
            FitNameColumn();
        }

        private void BuildHeaderLinks()
        {
            // Cleared first because RefreshLanguage calls this again to rebuild the links with
            // translated texts.
            HeaderLinks.Children.Clear();
            HeaderLinks.Children.Add(WebLink.SupportButton(true, (s, e) => WebLink.Support(_log, this)));
            HeaderLinks.Children.Add(WebLink.HeaderLink(L.T("ui.checkUpdates"), L.T("ui.checkUpdatesTip"), Icons.Update("SubtleBrush"),
                (s, e) => WebLink.Product(_log, this)));
            HeaderLinks.Children.Add(WebLink.HeaderLink(L.T("ui.about"), null, Icons.Info("SubtleBrush"),
                (s, e) => new AboutDialog(_catalog.Version, _log) { Owner = this }.ShowDialog()));
        }

        private void RefreshLanguage()
        {
            // RaiseAll also makes the preset combo re-read its items and index; while the flag is
            // set a resulting index change cannot apply a preset, and the finally resets the flag
            // even if a refresh throws.
            _suppressPreset = true;
            try
            {
                RaiseAll();
                BuildHeaderLinks();
                foreach (var vm in Items)
                {
                    vm.RaiseAll();
                    foreach (var a in vm.Actions) a.RaiseAll();
                }
                foreach (var c in Categories) c.RaiseAll();
                foreach (var p in PresetNames) p.RaiseAll();
                UpdateColumnHeaders();
            }
            finally { _suppressPreset = false; }
            // Runs after the flag is reset; the environment rescan is started without waiting and
            // does nothing while a run is busy.
            UpdateSummary();
            ItemsView.Refresh();
            RescanEnvironmentAsync();
        }

        private void UpdateSummary()
        {
            // Items that do not apply on this system are left out of every count except the last
            // status-line figure.
            var applicable = Items.Where(i => i.Applies).ToList();
            foreach (var cat in Categories)
            {
                var inCat = applicable.Where(i => cat.Id == null || i.Item.Category == cat.Id).ToList();
                // Written as applied/applicable, e.g. 4 applicable items of which 3 are Applied
                // give "3/4"; the all-categories entry counts every applicable item.
                cat.CountText = inCat.Count(i => i.Status == ItemStatus.Applied) + "/" + inCat.Count;
            }
            // Category counts are always updated, but the status line only when idle, so a running
            // job's status text is not overwritten.
            if (Busy) return;
            // Arguments in order: selected items, applicable items, applied, not applied or
            // partial, reverted, and items that do not apply here.
            StatusLine = L.F("ui.statusLine",
                Items.Count(i => i.IsSelected),
                applicable.Count,
                applicable.Count(i => i.Status == ItemStatus.Applied),
                applicable.Count(i => i.Status == ItemStatus.NotApplied || i.Status == ItemStatus.Partial),
                applicable.Count(i => i.Status == ItemStatus.Reverted),
                Items.Count - applicable.Count);
        }

        private void OnLogLine(LogLevel level, string text)
        {
            // Log lines also arrive from work on pool threads, so each line is queued to the UI
            // thread with BeginInvoke instead of blocking the caller.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The time is taken when the queued action runs; after adding, the oldest lines
                // are removed until at most 3000 remain.
                LogLines.Add(new LogLine { Time = DateTime.Now.ToString("HH:mm:ss "), Text = text, Level = level });
                while (LogLines.Count > 3000) LogLines.RemoveAt(0);
                // Scrolls so the newest line stays visible.
                if (LogList != null && LogLines.Count > 0) LogList.ScrollIntoView(LogLines[LogLines.Count - 1]);
            }));
        }

        // ---------------------------------------------------------------- runs
        private async Task RunBusy(string status, Action<CancellationToken, IProgress<double>> work, bool changes = false)
        {
            // A fresh token source per run; the engine context receives its token so engine code
            // sees a cancel, and the finally resets it to None.
            _cts = new CancellationTokenSource();
            _ctx.Cancel = _cts.Token;
            // A true changes flag marks a writing run, which OnClosing does not interrupt without
            // asking.
            _changing = changes;
            Busy = true;
            StatusLine = status;
            Progress = 0;
            // The bar stays indeterminate until the first report; Progress<T> created here on the
            // UI thread posts reports back to it, so the handler may set bound properties
            // directly.
            ProgressIndeterminate = true;
            var progress = new Progress<double>(p => { ProgressIndeterminate = false; Progress = p; });
            try
            {
                // The work runs on a pool thread; anything it does to ItemVMs or the view must go
                // through Dispatcher.Invoke, as the callers' lambdas do.
                await Task.Run(() => work(_cts.Token, progress));
            }
            catch (OperationCanceledException)
            {
                // A cancellation is only logged; any other exception is logged and shown, and
                // neither reaches the awaiting click handler.
                _log.Warn(L.T("ui.cancelled"));
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
                Info(ex.Message, MessageBoxImage.Error);
            }
            finally
            {
                // Cleared before UpdateSummary so the summary rewrites the status line again.
                Busy = false;
                _changing = false;
                ProgressIndeterminate = false;
                _ctx.Cancel = CancellationToken.None;
                UpdateSummary();
            }
            // A close confirmed during a writing run happens here, after Busy is false, so
            // OnClosing lets it through.
            if (_closeAfterBusy) Close();
        }

        /// <summary>
        /// True only when the dialog returns yes; dismissing it counts as no.
        /// </summary>
        private bool Confirm(string heading, string yes, string text = null, IList<string> names = null, string warning = null)
            => SimpleDialogs.BuildConfirm(this, heading, text, yes, names, warning).Ask() == "yes";

        private void Info(string text, MessageBoxImage icon = MessageBoxImage.Information)
        {
            // Errors show the full text under a generic error heading; warnings that split into
            // heading and body get a warning bar; everything else, including a warning without a
            // body, shows heading and optional body plainly.
            if (icon == MessageBoxImage.Error)
            {
                SimpleDialogs.BuildInfo(this, L.T("st.error"), null, SimpleDialog.BarKind.Danger, text).Ask();
                return;
            }
            SplitHeading(text, out var head, out var body);
            if (icon == MessageBoxImage.Warning && body != null)
            {
                SimpleDialogs.BuildInfo(this, head, null, SimpleDialog.BarKind.Warn, body).Ask();
                return;
            }
            SimpleDialogs.BuildInfo(this, head, body, null, null).Ask();
        }

        /// <summary>Splits a message into a heading and a body: at the first blank line, or for a long text at the
        /// end of an early first sentence.</summary>
        internal static void SplitHeading(string text, out string head, out string body)
        {
            text = (text ?? "").Trim();
            int cut = text.IndexOf("\n\n", StringComparison.Ordinal);
            // Texts of 70 characters or fewer without a blank line stay whole.
            if (cut < 0 && text.Length > 70)
            {
                int dot = text.IndexOf(". ", StringComparison.Ordinal);
                // Example: a 100-character text with ". " at index 40 gives cut 41, so the heading
                // keeps its period; a first ". " at index 0 or at 90 and beyond leaves the text
                // whole.
                if (dot > 0 && dot < 90) cut = dot + 1;
            }
            if (cut < 0) { head = text; body = null; return; }
            head = text.Substring(0, cut).Trim();
            body = text.Substring(cut).Trim();
            // Text that ends at the cut gives an empty body, which becomes null so callers show
            // the heading only.
            if (body.Length == 0) body = null;
        }

        /// <summary>
        /// Items whose risk is not "safe" get their translated risk in parentheses, so the
        /// confirmation list marks the risky ones.
        /// </summary>
        private static List<string> ListNames(IEnumerable<ItemVM> items)
            => items.Select(i => i.Name + (i.Item.Risk == "safe" ? "" : "  (" + i.RiskText + ")")).ToList();

        private async Task StartupAsync()
        {
            _log.Info(L.F("ui.started", Report.Version, _catalog.Version, _sys.OsSummary));
            if (!_sys.TargetIsCurrentUser) _log.Info(L.F("env.otherUser", _sys.TargetUserName));
            // When the session already holds detected states, they are taken over instead of
            // detecting again; otherwise a full detection runs.
            if (_session.Detected)
            {
                await RunBusy(L.T("ui.checking"), (ct, p) =>
                {
                    LoadEnvironment();
                    // Invoked on the UI thread because TakeSessionStates changes ItemVMs and
                    // refreshes the view.
                    Dispatcher.Invoke(new Action(TakeSessionStates));
                });
            }
            else
            {
                await RunBusy(L.T("ui.checking"), (ct, p) =>
                {
                    // RecoverPending is called only when elevated and before detection; a non-null
                    // return is logged as a warning.
                    if (_sys.IsAdmin)
                    {
                        var recovered = RegistryAuditWatcher.RecoverPending(_ctx.DataDir);
                        if (recovered != null) _log.Warn(recovered);
                    }
                    LoadEnvironment();
                    DetectAll(p);
                });
            }
            // A shot run renders and closes only after the startup check has finished.
            if (!string.IsNullOrEmpty(_opts.ShotPath)) await RenderShotAndClose();
        }

        /// <summary>Takes over the states and problems the session already knows (e.g. from a Simple run).</summary>
        private void TakeSessionStates()
        {
            foreach (var vm in Items)
            {
                // Items the session has no state for keep their current state.
                if (_session.States.TryGetValue(vm.Item.Id, out var state)) vm.State = state;
                // Each problem outcome becomes a Problem finding with its text, followed by the
                // outcome's own findings, the same layout ShowOutcomes builds after a run.
                if (_session.LastProblems.TryGetValue(vm.Item.Id, out var problems) && problems.Count > 0)
                {
                    vm.HasProblem = true;
                    var findings = new List<Finding>();
                    foreach (var o in problems)
                    {
                        findings.Add(new Finding { Severity = FindingSeverity.Problem, Text = OutcomeText(o) });
                        findings.AddRange(o.Findings);
                    }
                    vm.SetFindings(findings);
                }
            }
            // Entries whose key starts with "orphan:" match no ItemVM, so they are only logged;
            // the key itself is used as the label when the outcome has no item.
            foreach (var orphan in _session.LastProblems.Where(k => k.Key.StartsWith("orphan:", StringComparison.Ordinal)))
                foreach (var o in orphan.Value)
                    _log.Error(L.Label(o.Item?.Name.Get(L.Lang) ?? orphan.Key, OutcomeText(o)));
            ItemsView.Refresh();
            UpdateSummary();
            // With the OnlyProblems option the first item with a problem opens in the detail
            // panel.
            if (_opts.OnlyProblems) CurrentItem = Items.FirstOrDefault(i => i.HasProblem);
        }

        private void SimpleMode_Click(object sender, RoutedEventArgs e)
        {
            // Switching is blocked while a run is going.
            if (Busy) return;
            // Selection and preset go into the session, not to disk; an expert window opened later
            // from this session picks them up in its constructor. The restore-point choice is
            // written into the profile object.
            _session.ExpertSelection = Items.Where(i => i.IsSelected).Select(i => i.Item.Id).ToList();
            _session.ExpertPreset = IndexToPreset(_presetIndex);
            _profile.CreateRestorePoint = CreateRestorePoint;
            var simple = new SimpleWindow(_session, new GuiOptions { TargetSid = _opts.TargetSid, Lang = L.Lang });
            // A minimized window hands over Normal, so the Simple window does not start minimized.
            simple.WindowState = WindowState == WindowState.Minimized ? WindowState.Normal : WindowState;
            // The Simple window becomes the application's main window before this one closes.
            Application.Current.MainWindow = simple;
            simple.Show();
            Close();
        }

        /// <summary>Renders the window into the PNG given by the shot option, writes a layout report beside it and closes.</summary>
        private async Task RenderShotAndClose()
        {
            // An optional item id opens that item in the detail panel and scrolls the list to it
            // before rendering.
            if (!string.IsNullOrEmpty(_opts.ShotItem))
            {
                var vm = Items.FirstOrDefault(i => i.Item.Id == _opts.ShotItem);
                if (vm != null)
                {
                    CurrentItem = vm;
                    ItemsList.ScrollIntoView(vm);
                }
            }
            // The delay and the no-op queued at ApplicationIdle priority let layout and rendering
            // finish before the bitmap is taken.
            await Task.Delay(800);
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            var root = (FrameworkElement)Content;
            var dpi = VisualTreeHelper.GetDpi(this);
            // Pixel size is the size in device-independent units times the DPI scale, rounded up;
            // e.g. 1200 wide at 150 % gives 1800 pixels.
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(root.ActualWidth * dpi.DpiScaleX), (int)Math.Ceiling(root.ActualHeight * dpi.DpiScaleY),
                dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            // The background brush is drawn first; parts of the root without their own background
            // would otherwise be transparent in the Pbgra32 image.
            var background = new DrawingVisual();
            using (var dc = background.RenderOpen())
                dc.DrawRectangle((Brush)FindResource("BgBrush"), null, new Rect(0, 0, root.ActualWidth, root.ActualHeight));
            bitmap.Render(background);
            bitmap.Render(root);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bitmap));
            using (var fs = File.Create(_opts.ShotPath)) png.Save(fs);
            // The layout report is written beside the PNG with ".txt" appended; any failure there
            // is ignored and the window still closes.
            try { File.WriteAllText(_opts.ShotPath + ".txt", "lang=" + L.Lang + "\r\n" + DevShots.LayoutReport(root)); }
            catch { }
            Close();
        }

        /// <summary>
        /// Called from work on pool threads: the environment is read on the calling thread and only
        /// the collection updates are invoked on the UI thread.
        /// </summary>
        private void LoadEnvironment()
        {
            var env = _engine.Diag.Environment;
            Dispatcher.Invoke(() =>
            {
                EnvFindings.Clear();
                foreach (var f in env.Findings.Where(x => x.Severity != FindingSeverity.Info)) EnvFindings.Add(new FindingVM(f));
                // The panel opens by itself when there is a problem or a finding carrying leftover
                // names, which EnvFix_Click can act on.
                EnvExpanded = EnvFindings.Any(x => x.Severity == FindingSeverity.Problem || x.F.LeftoverNames != null);
                Raise(nameof(ShowEnv));
                Raise(nameof(EnvHeader));
            });
            // Every finding, Info included, goes to the log at a matching level, although only
            // non-Info findings are listed.
            foreach (var f in env.Findings)
                _log.Write(f.Severity == FindingSeverity.Problem ? LogLevel.Error
                         : f.Severity == FindingSeverity.Warning ? LogLevel.Warn : LogLevel.Info, f.Text);
        }

        private async Task RescanEnvironmentAsync()
        {
            // Skipped while a run is busy, so it cannot reset the environment under a running
            // check.
            if (Busy) return;
            await Task.Run(() =>
            {
                // Reset and the read right after it happen on the pool thread, so the read in
                // ShowEnvFindings on the UI thread gets the result computed here.
                _engine.Diag.ResetEnvironment();
                _ = _engine.Diag.Environment;
            });
            ShowEnvFindings();
        }

        /// <summary>
        /// Same filter as LoadEnvironment but without logging and without changing EnvExpanded; it
        /// must run on the UI thread.
        /// </summary>
        private void ShowEnvFindings()
        {
            EnvFindings.Clear();
            foreach (var f in _engine.Diag.Environment.Findings.Where(x => x.Severity != FindingSeverity.Info)) EnvFindings.Add(new FindingVM(f));
            Raise(nameof(ShowEnv));
            Raise(nameof(EnvHeader));
        }

        private async void EnvFix_Click(object sender, RoutedEventArgs e)
        {
            var fvm = (sender as FrameworkElement)?.DataContext as FindingVM;
            // Acts only on findings that carry leftover names, and not while another run is busy.
            if (fvm?.F.LeftoverNames == null || Busy) return;
            // The callback sets the same flags as RunBusy, so closing asks instead of stopping the
            // write, and the status line shows the work.
            var result = await LeftoverUi.RunAsync(this, _session, fvm.F, busy =>
            {
                Busy = busy;
                _changing = busy;   // a leftover fix writes: closing asks, as for apply/revert
                ProgressIndeterminate = busy;
                if (busy) StatusLine = L.T("leftover.working");
            });
            // A close confirmed during this work is carried out as soon as the run returns.
            if (_closeAfterBusy) { Close(); return; }
            // A non-null result is shown in the status line and the environment list is redrawn;
            // null only restores the summary line.
            if (result != null)
            {
                ShowEnvFindings();
                StatusLine = result;
            }
            else UpdateSummary();
        }

        /// <summary>
        /// Runs on a pool thread inside RunBusy.
        /// </summary>
        private void DetectAll(IProgress<double> p)
        {
            var items = Items.Select(i => i.Item).ToList();
            // Reports a percentage, e.g. 30 of 120 items done gives 25.
            var states = _engine.Detect(items, _profile.Applied, (done, total) => p?.Report(100.0 * done / total));
            // States are stored in the session and the session is marked detected before the list
            // is updated.
            _session.SetStates(states);
            _session.ReloadWatchState();
            _session.Detected = true;
            Dispatcher.Invoke(() =>
            {
                // states[i] is paired with Items[i], relying on Detect returning one state per
                // item in input order.
                for (int i = 0; i < states.Count; i++) Items[i].State = states[i];
                ItemsView.Refresh();
                UpdateSummary();
            });
            int reverted = states.Count(s => s.Status == ItemStatus.Reverted);
            if (reverted > 0) _log.Warn(L.F("ui.revertedSince", reverted));
            _log.Info(L.T("ui.checkDone"));
        }

        private void RedetectItems(IEnumerable<ItemVM> vms)
        {
            // Materialized once so the same ordered list feeds Detect and the pairing below.
            var list = vms.ToList();
            // Detects only the given items without progress reports, then pairs results with
            // inputs by position like DetectAll.
            var states = _engine.Detect(list.Select(v => v.Item).ToList(), _profile.Applied, null);
            _session.SetStates(states);
            Dispatcher.Invoke(() =>
            {
                for (int i = 0; i < list.Count; i++) list[i].State = states[i];
                ItemsView.Refresh();
                UpdateSummary();
            });
        }

        /// <summary>
        /// Stores the current selection, preset and restore-point choice in the profile and saves
        /// it without asking; reads ItemVMs, so work on pool threads calls it through
        /// Dispatcher.Invoke.
        /// </summary>
        private void SaveProfileQuietly()
        {
            _profile.Selected = Items.Where(i => i.IsSelected).Select(i => i.Item.Id).ToList();
            _profile.Preset = IndexToPreset(_presetIndex);
            _profile.CreateRestorePoint = CreateRestorePoint;
            // Cleared so an expert window opened later starts from the saved profile instead of an
            // older in-session selection.
            _session.ExpertSelection = null;
            _session.SaveProfile();
        }

        private async void Check_Click(object sender, RoutedEventArgs e)
        {
            // All problem marks and findings are removed, in the list and in the session's record,
            // before the new check, so nothing from an earlier run remains.
            _session.LastProblems.Clear();
            foreach (var vm in Items)
            {
                vm.HasProblem = false;
                vm.SetFindings(Enumerable.Empty<Finding>());
            }
            await RunBusy(L.T("ui.checking"), (ct, p) =>
            {
                // Resetting first makes the environment be scanned again rather than reusing the
                // earlier result.
                _engine.Diag.ResetEnvironment();
                LoadEnvironment();
                DetectAll(p);
            });
        }

        private bool MayChange()
        {
            // A non-null refusal reason blocks every change and is shown as an error.
            var refusal = _session.RefusalReason;
            if (refusal == null) return true;
            Info(refusal, MessageBoxImage.Error);
            return false;
        }

        private bool EnsureAdmin(string why)
        {
            // When already elevated only the refusal check remains.
            if (_sys.IsAdmin) return MayChange();
            // Not elevated: offers a restart as administrator and returns false either way, so the
            // current action never runs in this instance; the elevated instance receives the
            // selection through Elevate.
            if (Confirm(L.T("ui.askElevate"), L.T("ui.runAsAdmin"), why)) Elevate();
            return false;
        }

        private void RunAsAdmin_Click(object sender, RoutedEventArgs e) => Elevate();

        /// <summary>Hands the current selection over in a file and starts the app again elevated.</summary>
        private void Elevate()
        {
            // A new unique file name in the temp folder for each attempt; it is deleted again
            // whenever the start fails.
            var selection = Path.Combine(Path.GetTempPath(), "AlriNor_PrivacyProtector_selection_" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                new Profile
                {
                    Preset = IndexToPreset(_presetIndex),
                    Selected = Items.Where(i => i.IsSelected).Select(i => i.Item.Id).ToList(),
                    Lang = L.Lang,
                    CreateRestorePoint = CreateRestorePoint,
                }.SaveForHandOver(selection);
                // The new instance gets the expert view, the selection file, the target user's SID
                // and the current language; /langchosen is added when the profile's language
                // resolves to the language now in use.
                RunningFile.StartAgain("/ui advanced /selection \"" + selection + "\" /targetsid " + _sys.TargetUserSid + " /lang " + L.Lang
                    + (L.Resolve(_profile.Lang) == L.Lang ? " /langchosen" : ""), "runas")?.Dispose();
                // This instance closes only once the elevated start succeeded.
                Close();
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)   // the elevation prompt was declined
            {
                try { File.Delete(selection); } catch { }
                _log.Warn(L.T("ui.elevationCancelled"));
            }
            catch (Exception ex)
            {
                try { File.Delete(selection); } catch { }
                _log.Error(ex.Message);
                Info(ex.Message, MessageBoxImage.Error);
            }
        }

        private async void Apply_Click(object sender, RoutedEventArgs e)
        {
            // Items already Applied are left out, so applying again only touches the rest.
            var items = Items.Where(i => i.IsSelected && i.Applies && i.Status != ItemStatus.Applied).ToList();
            await ApplyItems(items, true);
        }

        private async void ApplyOne_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentItem == null) return;
            await ApplyItems(new List<ItemVM> { CurrentItem }, true);
        }

        private async Task ApplyItems(List<ItemVM> items, bool askEach)
        {
            // Order of checks: something to apply, elevation and refusal, then a confirmation
            // listing the items with a warning counting the irreversible ones.
            if (items.Count == 0) { Info(L.T("ui.nothingToApply")); return; }
            if (!EnsureAdmin(L.T("ui.needAdminApply"))) return;
            var irreversible = items.Where(i => i.Item.Risk == "irreversible").ToList();
            var warning = irreversible.Count > 0 ? L.F("ui.confirmIrreversible", irreversible.Count) : null;
            if (!Confirm(L.F("ui.confirmApply", items.Count), L.T("ui.applyOne"), null, ListNames(items), warning)) return;

            List<ActionOutcome> outcomes = null;
            // Read on the UI thread before the work starts and captured for the pool thread.
            bool restorePoint = CreateRestorePoint;
            await RunBusy(L.T("ui.applying"), (ct, p) =>
            {
                if (restorePoint)
                {
                    _log.Info(L.T("ui.creatingRestorePoint"));
                    // A failed restore point is only logged as a warning and the apply goes ahead;
                    // the token lets its creation be cancelled.
                    if (RestorePoint.Create("AlriNor Privacy Protector " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), out var msg, ct))
                        _log.Info(msg);
                    else
                        _log.Warn(msg);
                }
                try
                {
                    // Math.Max keeps a total of zero from dividing by zero; e.g. 3 of 12 actions
                    // done reports 25.
                    outcomes = _engine.Apply(items.Select(i => i.Item).ToList(), (d, t) => p.Report(100.0 * d / Math.Max(t, 1)), false);
                    // Outcomes are recorded in the profile and the session, and the profile is
                    // saved, before the re-detection.
                    _profile.RecordApplied(outcomes, _catalog.Version, true);
                    _session.MarkReapplied(outcomes);
                    Dispatcher.Invoke(new Action(SaveProfileQuietly));
                }
                finally
                {
                    // Runs in finally, also after a failure or cancellation, so the list shows
                    // what actually changed; the token is reset first so the re-detection is not
                    // cancelled by the same request.
                    _ctx.Cancel = CancellationToken.None;
                    RedetectItems(items);
                }
            }, changes: true);
            // Outcomes are shown only when the engine returned them and no close is pending.
            if (outcomes != null && !_closeAfterBusy) ShowOutcomes(items, outcomes, false);
        }

        private void ShowOutcomes(List<ItemVM> items, List<ActionOutcome> outcomes, bool revert)
        {
            int problems = 0;
            foreach (var vm in items)
            {
                // Outcomes are matched to items by object identity, not by id.
                var bad = outcomes.Where(o => ReferenceEquals(o.Item, vm.Item) && o.IsProblem).ToList();
                // Items without problem outcomes get HasProblem reset to false.
                vm.HasProblem = bad.Count > 0;
                var findings = new List<Finding>();
                foreach (var o in bad)
                {
                    problems++;
                    findings.Add(new Finding { Severity = FindingSeverity.Problem, Text = OutcomeText(o) });
                    findings.AddRange(o.Findings);
                }
                // Skipped actions with a message appear as Info findings, but only for a revert.
                var skipped = outcomes.Where(o => ReferenceEquals(o.Item, vm.Item) && o.Kind == OutcomeKind.Skipped && !string.IsNullOrEmpty(o.Message)).ToList();
                if (revert)
                    foreach (var o in skipped)
                        findings.Add(new Finding { Severity = FindingSeverity.Info, Text = o.Action.Describe() + ": " + o.Message });
                vm.SetFindings(findings);
            }
            // The session keeps these problems so a later window can take them over through
            // TakeSessionStates.
            _session.RecordProblems(items.Select(i => i.Item), outcomes);
            ItemsView.Refresh();
            UpdateSummary();
            int done = outcomes.Count(o => o.Kind == OutcomeKind.Done);
            // Success shows the done count, the restart notice when any outcome carries exactly
            // that translated message, and for apply a restart hint after a blank line.
            if (problems == 0)
            {
                Info(L.F(revert ? "ui.revertDone" : "ui.applyDone", done)
                     + (outcomes.Any(o => o.Message == L.T("msg.restartNeeded")) ? "\n" + L.T("msg.restartNeeded") : "")
                     + (revert ? "" : "\n\n" + L.T("ui.restartHint")));
                return;
            }
            // With problems the warning is shown, the list switches to all problem items with any
            // earlier id restriction dropped, and the first failing item opens.
            Info(L.F("ui.applyProblems", done, problems), MessageBoxImage.Warning);
            _onlyIds = null;
            OnlyProblems = true;
            var first = items.FirstOrDefault(i => i.HasProblem);
            if (first != null) CurrentItem = first;
        }

        private static string OutcomeText(ActionOutcome o)
        {
            string kind;
            switch (o.Kind)
            {
                case OutcomeKind.Failed: kind = L.T("oc.failed"); break;
                case OutcomeKind.NotPersisted: kind = L.T("oc.notPersisted"); break;
                case OutcomeKind.RevertedLater: kind = L.T("oc.revertedLater"); break;
                default: kind = o.Kind.ToString(); break;
            }
            // Three kinds have translated labels and any other kind shows its enum name; the
            // result reads "action – label: message", with the message part left out when empty.
            return o.Action.Describe() + " – " + kind + (string.IsNullOrEmpty(o.Message) ? "" : ": " + o.Message);
        }

        private async void Revert_Click(object sender, RoutedEventArgs e)
        {
            // Items whose status is NotApplied or NotApplicable are skipped; every other status
            // among selected, applicable items is reverted.
            var items = Items.Where(i => i.IsSelected && i.Applies && i.Status != ItemStatus.NotApplied && i.Status != ItemStatus.NotApplicable).ToList();
            await RevertItems(items);
        }

        private async void RevertOne_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentItem == null) return;
            await RevertItems(new List<ItemVM> { CurrentItem });
        }

        private async Task RevertItems(List<ItemVM> items)
        {
            if (items.Count == 0) { Info(L.T("ui.nothingToRevert")); return; }
            // Revert uses the same elevation text as apply.
            if (!EnsureAdmin(L.T("ui.needAdminApply"))) return;
            // Unlike apply, the confirmation carries no irreversible warning.
            if (!Confirm(L.F("ui.confirmRevert", items.Count), L.T("ui.revertOne"), null, ListNames(items))) return;

            List<ActionOutcome> outcomes = null;
            bool restorePoint = CreateRestorePoint;
            await RunBusy(L.T("ui.reverting"), (ct, p) =>
            {
                if (restorePoint)
                {
                    _log.Info(L.T("ui.creatingRestorePoint"));
                    if (RestorePoint.Create("AlriNor Privacy Protector revert " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), out var msg, ct))
                        _log.Info(msg);
                    else
                        _log.Warn(msg);
                }
                try
                {
                    outcomes = _engine.Revert(items.Select(i => i.Item).ToList(), (d, t) => p.Report(100.0 * d / Math.Max(t, 1)));
                    // The profile records the revert outcomes and is saved before the re-detection
                    // in finally.
                    _profile.RecordReverted(outcomes);
                    Dispatcher.Invoke(new Action(SaveProfileQuietly));
                }
                finally
                {
                    _ctx.Cancel = CancellationToken.None;
                    RedetectItems(items);
                }
            }, changes: true);
            if (outcomes != null && !_closeAfterBusy) ShowOutcomes(items, outcomes, true);
        }

        private async void Diagnose_Click(object sender, RoutedEventArgs e)
        {
            var vm = CurrentItem;
            if (vm == null) return;
            List<Finding> pre = null;
            // Existing findings are kept only when the item already has a problem; otherwise the
            // new preflight findings replace them.
            var keep = vm.Findings.Where(f => vm.HasProblem).Select(f => f.F).ToList();
            await RunBusy(L.T("ui.diagnosing"), (ct, p) =>
            {
                // Re-detected first so Preflight works on the item's fresh state.
                RedetectItems(new[] { vm });
                pre = _engine.Diag.Preflight(vm.Item, vm.State);
            });
            // Preflight findings whose text equals a kept finding's are dropped; if the run failed
            // or was cancelled, pre stays null and the findings stay as they were.
            if (pre != null) vm.SetFindings(keep.Concat(pre.Where(x => keep.All(k => k.Text != x.Text))));
        }

        private async void Fix_Click(object sender, RoutedEventArgs e)
        {
            var fvm = (sender as FrameworkElement)?.DataContext as FindingVM;
            // Captured before the confirmation dialog so the re-detection targets the item whose
            // finding is acted on.
            var item = CurrentItem;
            // Needs a finding with a Fix, no running job and the session's permission; no
            // elevation is requested here.
            if (fvm?.F.Fix == null || Busy || !MayChange()) return;
            if (!Confirm(L.F("ui.confirmFix", fvm.FixLabel), L.T("ui.confirmFixYes"), fvm.F.FixNeedsRestart ? L.T("fix.restartAfter") : null)) return;
            string result = null;
            await RunBusy(fvm.FixLabel, (ct, p) =>
            {
                // An exception from the Fix becomes the result text, so it is logged and MarkDone
                // still gets a message.
                try { result = fvm.F.Fix(); }
                catch (Exception ex) { result = L.F("diag.generic", ex.Message); }
                _log.Info(result);
                // Re-detected so the item's status shows the effect.
                if (item != null) RedetectItems(new[] { item });
            }, changes: true);
            // Also runs after a cancelled run, in which case result may still be null.
            fvm.MarkDone(result);
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Only items visible through the filtered view are affected, and irreversible items
            // are never ticked by select-all.
            foreach (ItemVM vm in ItemsView)
                if (vm.Applies && vm.Item.Risk != "irreversible") vm.SetSelectedSilently(true);
            // Called once after the loop, so the switch to Custom and the summary happen once.
            OnItemSelectionChanged();
        }

        private void SelectNone_Click(object sender, RoutedEventArgs e)
        {
            // Items hidden by the filter keep their selection.
            foreach (ItemVM vm in ItemsView) vm.SetSelectedSilently(false);
            OnItemSelectionChanged();
        }

        /// <summary>
        /// Does nothing before the first run, when no token source exists.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

        // ---------------------------------------------------------------- files
        private void SaveProfile_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog { Filter = L.T("ui.profileFilter"), FileName = "privacy-protector-selection.json" };
            if (dlg.ShowDialog(this) != true) return;
            // A new profile object: the session's profile is left unchanged apart from supplying
            // its watch mode.
            var profile = new Profile
            {
                Preset = IndexToPreset(_presetIndex),
                Selected = Items.Where(i => i.IsSelected).Select(i => i.Item.Id).ToList(),
                Lang = L.Lang,
                CreateRestorePoint = CreateRestorePoint,
                WatchMode = _profile.WatchMode,
            };
            try
            {
                profile.Save(dlg.FileName, false);
                _log.Ok(L.F("ui.profileSaved", dlg.FileName));
            }
            catch (Exception ex)
            {
                Info(ex.Message, MessageBoxImage.Error);
            }
        }

        private void LoadProfile_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = L.T("ui.profileFilter") };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                // Loaded without the owner check of SafeLoadProfile; the file only sets the
                // selection in the list, nothing is applied.
                var profile = Profile.Load(dlg.FileName, null);
                // Ids not in the catalog are collected for a warning; the logged count below still
                // includes them.
                var unknown = profile.Selected.Where(id => _catalog.Find(id) == null).ToList();
                foreach (var vm in Items)
                    vm.SetSelectedSilently(vm.Applies && profile.Selected.Contains(vm.Item.Id, StringComparer.OrdinalIgnoreCase));
                // Suppression keeps the loaded preset name from re-applying that preset over the
                // loaded selection.
                _suppressPreset = true;
                PresetIndex = PresetToIndex(profile.Preset);
                _suppressPreset = false;
                UpdateSummary();
                _log.Ok(L.F("ui.profileLoaded", dlg.FileName, profile.Selected.Count));
                if (unknown.Count > 0) _log.Warn(L.F("ui.profileUnknown", string.Join(", ", unknown)));
            }
            catch (Exception ex)
            {
                Info(ex.Message, MessageBoxImage.Error);
            }
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog { Filter = L.T("ui.reportFilter"), FileName = "Privacy_Report_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt" };
            if (dlg.ShowDialog(this) != true) return;
            // Items never checked have no state and are left out of the report.
            var states = Items.Where(i => i.State != null).Select(i => i.State).ToList();
            var selected = new HashSet<string>(Items.Where(i => i.IsSelected).Select(i => i.Item.Id), StringComparer.OrdinalIgnoreCase);
            var text = Report.Build(_catalog, _sys, states, selected, _engine.Diag.Environment.Findings);
            // Items with problems get an extra section listing their findings after the report
            // text.
            var withProblems = Items.Where(i => i.HasProblem).ToList();
            if (withProblems.Count > 0)
            {
                var sb = new StringBuilder(text);
                sb.AppendLine().AppendLine("=== " + L.T("ui.findings") + " ===");
                foreach (var vm in withProblems)
                {
                    sb.AppendLine(vm.Name);
                    foreach (var f in vm.Findings) sb.AppendLine("   • " + f.Text);
                }
                text = sb.ToString();
            }
            try
            {
                Report.Save(dlg.FileName, text);
                _log.Ok(L.F("ui.reportSaved", dlg.FileName));
            }
            catch (Exception ex)
            {
                Info(ex.Message, MessageBoxImage.Error);
            }
        }

        private void Watch_Click(object sender, RoutedEventArgs e)
        {
            // Installing or removing the watch task needs elevation and the session's permission.
            if (!EnsureAdmin(L.T("ui.needAdminWatch"))) return;
            bool installed = false;
            // If the installed check throws, the dialog is offered as not installed.
            try { installed = WatchTask.IsInstalled(); } catch { }
            var dlg = new WatchDialog(installed, _profile.WatchMode) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            try
            {
                if (dlg.Enable)
                {
                    // The mode is saved in the profile before the task is installed.
                    _profile.WatchMode = dlg.Mode;
                    SaveProfileQuietly();
                    _log.Ok(WatchTask.Install(RunningFile.StartPath, _sys.TargetUserSid, dlg.Mode));
                }
                else
                {
                    // An incomplete removal is logged as a warning, a complete one as success.
                    var msg = WatchTask.Uninstall(out bool incomplete);
                    if (incomplete) _log.Warn(msg);
                    else _log.Ok(msg);
                }
                // Reloaded after either change so the session knows the current watch state.
                _session.ReloadWatchState();
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
                Info(ex.Message, MessageBoxImage.Error);
            }
        }
    }
}
