/*
 * Builds the simple mode's dialogs from SimpleDialog parts (heading, text, coloured bars, bullet
 * lists, buttons), and for most of them also shows the dialog and reads the answer. Each BuildX
 * method assembles one dialog and returns it unshown. The matching ConfirmX, AskX or Result
 * wrapper calls Ask and compares the result with Yes, so Back or any other outcome counts as no.
 * Texts are looked up by key through L in the current language. The apply dialog draws its lists
 * from the items SimpleLevels.ApplicableItems picks for the level and system. The cleanup dialog
 * hands its checkboxes back to the caller, which reads the ticked app ids once Ask returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WindowsPrivacy.Core;

namespace WindowsPrivacy {
    /// <summary>
    /// The dialogs of the simple mode: questions put together from ready parts, plus the list of
    /// changes worked out from SystemInfo.
    /// </summary>
    public static class SimpleDialogs {
        /// <summary>
        /// Button ids that the wrappers compare with the result of Ask; only Yes counts as consent.
        /// </summary>
        public const string Yes = "yes";
        public const string Back = "back";

        /// <summary>A level's text in the nominative or the accusative ("simple.l2.acc").</summary>
        public static string LevelKey(string level, string part) =>
            "simple.l" + (Array.IndexOf(SimpleLevels.Order, level) + 1) + "." + part;
        /// <summary>
        /// Looks up the key from LevelKey, whose number is the level's 1-based position in
        /// SimpleLevels.Order: the second level with part "acc" gives "simple.l2.acc", and a level
        /// missing from Order makes IndexOf return -1, so the key becomes "simple.l0.acc".
        /// </summary>
        public static string LevelText(string level, string part) => L.T(LevelKey(level, part));
        /// <summary>The level's name in the nominative ("Doporučená"): titles of lists.</summary>
        public static string LevelTitle(string level) => LevelText(level, "title");
        /// <summary>The level's name in the accusative ("doporučenou ochranu"): where it ends a sentence.</summary>
        public static string LevelAccusative(string level) => LevelText(level, "acc");

        /// <summary>The short forms of the changes behind the sentence (BreaksShort/NoticeShort).</summary>
        static List<string> Short(IEnumerable<CatalogItem> items,
                                  Func<CatalogItem, LocalizedText> pick) =>
            items.Select(pick).Where(t => t != null).Select(t => t.Get(L.Lang)).ToList();

        /// <summary>Asks whether to switch on the level's protection (false = back/cancelled).</summary>
        public static bool ConfirmApply(Window owner, Catalog c, SystemInfo sys, string level,
                                        bool needsUac, IList<CatalogItem> alsoRevert = null) =>
            BuildApply(owner, c, sys, level, needsUac, alsoRevert).Ask() == Yes;

        /// <summary>Asks whether to switch on the level's protection. Maximum gets a warning bar
        /// about the effects. alsoRevert: the changes that are reverted along the way.</summary>
        public static SimpleDialog BuildApply(Window owner, Catalog c, SystemInfo sys, string level,
                                              bool needsUac, IList<CatalogItem> alsoRevert = null) {
            // The literal "maximum" picks the warning bar, the break list without a heading and
            // the stronger button label below.
            bool max = level == "maximum";
            var dlg = new SimpleDialog(owner, L.F("simple.dlgApply", LevelAccusative(level)));
            // Both short lists come from these items; Short drops items that have no short text,
            // so the lists can be shorter than the item list.
            var items = SimpleLevels.ApplicableItems(c, sys, level);
            var br = Short(items, i => i.BreaksShort);
            var nt = Short(items, i => i.NoticeShort);
            // For maximum the warning bar stands in for the breaks heading, so the breaks list is
            // added with a null heading; every other level gets the heading.
            if (max) {
                dlg.Bar(L.T("simple.dlgMaxWarn"), SimpleDialog.BarKind.Warn);
                dlg.Bullets(null, br, mark: SimpleDialog.Mark.Breaks);
            } else dlg.Bullets(L.T("simple.breaksHead"), br, mark: SimpleDialog.Mark.Breaks);
            dlg.Bullets(L.T("simple.noticeHead"), nt, mark: SimpleDialog.Mark.Info);
            // Notes that depend on the system, each only once.
            foreach (string note in items.Where(i => i.OsNote != null && i.OsNote.Os == sys.OsTag)
                .Select(i => i.OsNote.Text.Get(L.Lang)).Distinct())
                dlg.Bar(note, SimpleDialog.BarKind.Warn);
            // The list of reverted changes appears only when the caller passes a non-empty list;
            // entries are item names in the current language, not short texts.
            if (alsoRevert != null && alsoRevert.Count > 0)
                dlg.Bullets(L.T("simple.dlgLowerText"), alsoRevert.Select(i => i.Name.Get(L.Lang)).ToList(),
                            mark: SimpleDialog.Mark.Dot);
            dlg.FooterText(L.T("simple.dlgCanRevert"));
            dlg.UacHint(needsUac);
            dlg.Button(Yes, max ? L.T("simple.dlgMaxButton") : L.T("simple.set"), primary: true);
            // Back buttons here and in the other confirm dialogs pass the same three flags (false,
            // true, true); the watch dialog's No passes false for all three.
            dlg.Button(Back, L.T("simple.back"), false, true, true);
            return dlg;
        }

        /// <summary>Asks whether to lower the level (false = back).</summary>
        public static bool ConfirmLower(Window owner, string level, LevelPlan plan, bool needsUac) =>
            BuildLower(owner, level, plan, needsUac).Ask() == Yes;

        /// <summary>
        /// Lists every item the plan reverts by name, but gives only the count of items it will
        /// apply: a plan with 3 items to apply adds "simple.dlgAlsoApply" formatted with 3.
        /// </summary>
        public static SimpleDialog BuildLower(Window owner, string level, LevelPlan plan, bool needsUac) {
            var dlg = new SimpleDialog(owner, L.F("simple.dlgLower", LevelAccusative(level)));
            dlg.Bullets(L.T("simple.dlgLowerText"), plan.ToRevert.Select(i => i.Name.Get(L.Lang)).ToList(),
                        mark: SimpleDialog.Mark.Dot);
            // The extra sentence is skipped when the plan applies nothing.
            if (plan.ToApply.Count > 0)
                dlg.Text(L.F("simple.dlgAlsoApply", plan.ToApply.Count));
            dlg.UacHint(needsUac);
            dlg.Button(Yes, L.T("simple.dlgLowerButton"), primary: true);
            dlg.Button(Back, L.T("simple.back"), false, true, true);
            return dlg;
        }

        /// <summary>Reverting everything: the numbers of changes go into the sentence.</summary>
        public static bool ConfirmRevertAll(Window owner, int settings, int removedApps,
                                            bool watchInstalled, bool needsUac) =>
            BuildRevertAll(owner, settings, removedApps, watchInstalled, needsUac).Ask() == Yes;

        /// <summary>
        /// The settings count always goes into the main sentence, even when it is zero; the warning
        /// bar about removed apps and the note about the watch appear only when they apply.
        /// </summary>
        public static SimpleDialog BuildRevertAll(Window owner, int settings, int removedApps,
                                                  bool watchInstalled, bool needsUac) {
            var dlg = new SimpleDialog(owner, L.T("simple.dlgRevertTitle"));
            dlg.Text(L.F("simple.dlgRevertText", settings));
            if (removedApps > 0) dlg.Bar(L.F("simple.dlgRevertApps", removedApps), SimpleDialog.BarKind.Warn);
            if (watchInstalled) dlg.Text(L.T("simple.dlgRevertWatch"));
            dlg.UacHint(needsUac);
            dlg.Button(Yes, L.T("simple.dlgRevertButton"), primary: true);
            dlg.Button(Back, L.T("simple.back"), false, true, true);
            return dlg;
        }

        /// <summary>The app removal dialog: ticks in the list, consent with the agree box.
        /// Returns the ids to remove (null = back/cancelled).</summary>
        public static List<string> ConfirmCleanup(Window owner, IList<CatalogItem> apps,
                                                  ICollection<string> installed, bool needsUac) {
            // BuildCleanup fills boxes, which are read only after Ask returns.
            List<CheckBox> boxes;
            var dlg = BuildCleanup(owner, apps, installed, needsUac, out boxes);
            // Anything but Yes returns null, so callers can tell cancelling apart from a result
            // list.
            if (dlg.Ask() != Yes) return null;
            // Ids come from each box's Tag, in the order of apps.
            return boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag).ToList();
        }

        public static SimpleDialog BuildCleanup(Window owner, IList<CatalogItem> apps,
                                                ICollection<string> installed, bool needsUac,
                                                out List<CheckBox> boxes) {
            var dlg = new SimpleDialog(owner, L.T("simple.dlgCleanupTitle"));
            dlg.Bar(L.T("simple.dlgCleanupWarn"), SimpleDialog.BarKind.Danger);
            dlg.Text(L.T("simple.dlgCleanupText"));
            var list = new List<CheckBox>();
            var stack = new StackPanel { Margin = new Thickness(0, 8, 0, 4) };
            foreach (var app in apps) {
                // An installed app starts ticked and enabled; an app that isn't installed is shown
                // unticked, disabled and with the not-installed suffix, so it cannot be chosen.
                // With apps A (installed) and B (not), only A can end up in the result.
                bool isInst = installed.Contains(app.Id);
                string label = app.Name.Get(L.Lang) +
                               (isInst ? "" : "  " + L.T("simple.notInstalled"));
                var cb = new CheckBox {
                    Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap },
                    IsChecked = isInst,
                    IsEnabled = isInst,
                    Tag = app.Id,
                    Margin = new Thickness(0, 6, 0, 0),
                    FontSize = 15
                };
                // Screen readers get the full label, suffix included, because the visible content
                // is a TextBlock rather than plain text.
                System.Windows.Automation.AutomationProperties.SetName(cb, label);
                list.Add(cb);
                stack.Children.Add(cb);
            }
            dlg.Add(stack);
            var agree = new CheckBox {
                Margin = new Thickness(0, 14, 0, 0),
                FontSize = 15
            };
            agree.Content = new TextBlock {
                Text = L.T("simple.dlgCleanupAgree"), TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.SemiBold
            };
            System.Windows.Automation.AutomationProperties.SetName(agree, L.T("simple.dlgCleanupAgree"));
            dlg.Add(agree);
            dlg.UacHint(needsUac);
            // The reference is kept so that the gate below can enable or disable this button.
            var go = dlg.Button(Yes, L.T("simple.dlgCleanupButton"), primary: true);
            dlg.Button(Back, L.T("simple.back"), false, true, true);
            // Enabled only with explicit consent AND at least one ticked app.
            Action gate = () => go.IsEnabled = agree.IsChecked == true &&
                                               list.Any(b => b.IsChecked == true);
            // Both Checked and Unchecked are handled for the agree box and every app box, since a
            // change in either direction can flip the result of the gate.
            agree.Checked += (s, e) => gate();
            agree.Unchecked += (s, e) => gate();
            foreach (var cb in list) {
                cb.Checked += (s, e) => gate();
                cb.Unchecked += (s, e) => gate();
            }
            // Sets the starting state: the agree box starts unticked, so the button starts
            // disabled even when installed apps are already ticked.
            gate();
            // The same list the gate reads is handed out, so the caller sees the final tick state
            // of each box.
            boxes = list;
            return dlg;
        }

        /// <summary>Asks whether to remove what removed apps left behind.</summary>
        public static SimpleDialog BuildLeftover(Window owner, IList<string> names, bool needsUac) {
            var dlg = new SimpleDialog(owner, L.T("leftover.dlgTitle"));
            // All names go into one sentence joined by ", ", for example "A, B".
            dlg.Text(L.F("leftover.dlgText", string.Join(", ", names)));
            dlg.FooterText(L.T("leftover.dlgBackup"));
            dlg.UacHint(needsUac);
            dlg.Button(Yes, L.T("leftover.dlgButton"), primary: true);
            // This dialog uses the generic cancel label instead of the simple mode's back label.
            dlg.Button(Back, L.T("ui.cancel"), false, true, true);
            return dlg;
        }

        /// <summary>A plain “OK”.</summary>
        public static void Info(Window owner, string heading, string text = null) =>
            BuildInfo(owner, heading, text).Ask();

        /// <summary>
        /// The bar is added only when both its kind and a non-empty text are given; the only button
        /// is labelled with the literal "OK", and Info ignores the answer.
        /// </summary>
        public static SimpleDialog BuildInfo(Window owner, string heading, string text = null,
                                             SimpleDialog.BarKind? bar = null, string barText = null) {
            var dlg = new SimpleDialog(owner, heading);
            if (bar.HasValue && !string.IsNullOrEmpty(barText)) dlg.Bar(barText, bar.Value);
            dlg.Text(text);
            dlg.Button(Yes, "OK", true, true, true);
            return dlg;
        }

        /// <summary>
        /// The bullet list gets no heading, and the warning bar follows it only when the warning
        /// text is non-empty.
        /// </summary>
        public static SimpleDialog BuildConfirm(Window owner, string heading, string text, string yes,
                                                IList<string> bullets = null, string warning = null) {
            var dlg = new SimpleDialog(owner, heading);
            dlg.Text(text);
            dlg.Bullets(null, bullets, mark: SimpleDialog.Mark.Dot);
            if (!string.IsNullOrEmpty(warning)) dlg.Bar(warning, SimpleDialog.BarKind.Warn);
            dlg.Button(Yes, yes, primary: true);
            dlg.Button(Back, L.T("ui.cancel"), false, true, true);
            return dlg;
        }

        /// <summary>Asks about the weekly check for changes (true = Yes).</summary>
        public static bool AskWatch(Window owner) => BuildWatch(owner).Ask() == Yes;

        /// <summary>
        /// The No answer uses the Back id, so AskWatch is true only for the Yes button.
        /// </summary>
        public static SimpleDialog BuildWatch(Window owner) {
            var dlg = new SimpleDialog(owner, L.T("simple.watchTitle"));
            dlg.Text(L.T("simple.watchText"));
            dlg.Button(Yes, L.T("simple.watchYes"), primary: true);
            dlg.Button(Back, L.T("simple.watchNo"), false, false, false);
            return dlg;
        }

        /// <summary>The result of applying: heading -> "everything worked"; failed -> a partial account.
        /// Returns true only when restarting now was chosen.</summary>
        public static bool Result(Window owner, string heading, int failed, bool offerRestart) =>
            BuildResult(owner, heading, failed, offerRestart).Ask() == Yes;

        /// <summary>
        /// When anything failed, the caller's heading is replaced: failed = 2 gives
        /// "simple.resPartial" formatted with 2, plus the sub-text; the heading is shown only when
        /// failed is 0.
        /// </summary>
        public static SimpleDialog BuildResult(Window owner, string heading, int failed, bool offerRestart) {
            var dlg = new SimpleDialog(owner,
                failed > 0 ? L.F("simple.resPartial", failed) : heading);
            if (failed > 0) dlg.Text(L.T("simple.resPartialSub"));
            // Only a restart offer adds a Yes button; otherwise the single button is Back labelled
            // "OK", so Result can be true only when restarting now was chosen.
            if (offerRestart) {
                dlg.Text(L.T("simple.resRestart"));
                dlg.Button(Yes, L.T("simple.resRestartNow"), primary: true);
                dlg.Button(Back, L.T("simple.resLater"), false, true, true);
            } else {
                dlg.Button(Back, "OK", true, true, true);
            }
            return dlg;
        }
    }
}
