/*
 * Tests ItemVM, FindingVM and ThemeChoice without a window: status and risk text, change
 * notifications, the selection callback, marking a fix done, and choosing the theme. Each ItemVM
 * test builds one registry-based item on a synthetic system with build 19045. Expected strings
 * come from L.T and Report, so the tests follow the English message texts rather than fixed
 * literals.
 */
using System.Collections.Generic;
using System.Linq;
using WindowsPrivacy;
using WindowsPrivacy.Core;
using Xunit;

namespace AlriNor.PrivacyProtector.Tests
{
    /// <summary>The expert list's row models: plain classes, so they run without WPF.</summary>
    public class WpfTests
    {
        public WpfTests() { L.Lang = "en"; }

        private static CatalogItem Item(string os = null) => new CatalogItem
        {
            Id = "telemetry", Category = "privacy", Risk = "limits", Expert = true, Os = os,
            Name = new LocalizedText { { "en", "Telemetry" } },
            Actions = { new ActionDef { Type = ActionTypes.Registry, Path = @"HKLM\SOFTWARE\Policies\X", Name = "Allow", Value = 0 } }
        };

        [Fact]
        public void StatusTextFollowsCheckStateAndProblem()
        {
            // The null callback means no one is told when the user ticks the item.
            var vm = new ItemVM(Item(), SystemInfo.Synthetic(19045), null);
            var raised = new List<string>();
            vm.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
            Assert.Equal(L.T("st.unchecked"), vm.StatusText);
            // The risk text joins the risk label and the expert label with " · ".
            Assert.Equal(L.T("risk.limits") + " · " + L.T("ui.expert"), vm.RiskText);

            // detected as changed back after it was applied: the engine's aggregate, shown as the report says
            var action = vm.Item.Actions[0];
            var states = new List<ActionState> { new ActionState { Action = action, Status = ActionStatus.Different, Current = "1" } };
            // The status comes from ItemState.Aggregate, as in the engine: one Different action
            // with true gives Reverted.
            vm.State = new ItemState { Item = vm.Item, Actions = states, Status = ItemState.Aggregate(states, true) };
            Assert.Equal(ItemStatus.Reverted, vm.Status);
            Assert.Equal(Report.StatusText(ItemStatus.Reverted), vm.StatusText);
            Assert.Contains("StatusText", raised);
            Assert.Contains(Report.ActionStatusText(ActionStatus.Different), vm.Actions.Single().Text);

            raised.Clear();
            // HasProblem overrides the detected status in the text and raises StatusText again.
            vm.HasProblem = true;
            Assert.Equal(L.T("st.problem"), vm.StatusText);
            Assert.Contains("StatusText", raised);
        }

        [Fact]
        public void OnlyTheUsersTickTellsTheWindow()
        {
            int calls = 0;
            // The callback counts how often the window would be told.
            var vm = new ItemVM(Item(), SystemInfo.Synthetic(19045), () => calls++);
            var raised = new List<string>();
            vm.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            // A silent set still raises PropertyChanged so the row redraws, but it must not call
            // the callback.
            vm.SetSelectedSilently(true);
            Assert.True(vm.IsSelected);
            Assert.Equal(0, calls);
            Assert.Contains("IsSelected", raised);

            vm.IsSelected = false;
            // Setting the same value again is not a change.
            vm.IsSelected = false;   // no change, no second call
            Assert.Equal(1, calls);
            Assert.False(new ItemVM(Item("win11"), SystemInfo.Synthetic(19045), null).Applies);
        }

        [Fact]
        public void DoneFixShowsResultAndOffersNoFixAgain()
        {
            var finding = new Finding { Severity = FindingSeverity.Problem, Text = "Blocked by policy", FixLabel = "Repair", Fix = () => "ok" };
            var fvm = new FindingVM(finding);
            fvm.MarkDone("Repaired");
            Assert.Null(fvm.F.Fix);
            Assert.Contains("Repaired", fvm.Text);
            Assert.Equal("Repair", fvm.FixLabel);
            Assert.NotNull(finding.Fix);   // the finding itself stays as the scan made it
        }

        // Windows' theme decides unless /uitheme forces one; high contrast wins over light/dark.
        [Fact]
        public void ThemeFollowsWindowsUnlessForced()
        {
            // A 0 from Windows gives Dark. With null and an unknown forced value, Light is
            // expected.
            Assert.Equal(UiTheme.Dark, ThemeChoice.Resolve(0, false, null));
            Assert.Equal(UiTheme.Light, ThemeChoice.Resolve(null, false, "nonsense"));
            Assert.Equal(UiTheme.HighContrast, ThemeChoice.Resolve(0, true, null));
            // A recognised forced theme wins even over high contrast.
            Assert.Equal(UiTheme.Light, ThemeChoice.Resolve(0, true, "light"));
            // Parse trims and ignores case, so " HC " gives HighContrast.
            Assert.Equal(UiTheme.HighContrast, ThemeChoice.Parse(" HC "));
        }
    }
}
