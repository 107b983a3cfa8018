using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using WindowsPrivacy.Core;

namespace WindowsPrivacy
{
    /// <summary>Base of the expert view's rows: property change notification, and <see cref="RaiseAll"/>
    /// to re-read every text after a language switch.</summary>
    public abstract class Notifier : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void Raise([CallerMemberName] string name = null)
        { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }
        public void RaiseAll() { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty)); }
    }

    /// <summary>One catalogue item in the expert list: selection, detected state, findings.</summary>
    public class ItemVM : Notifier
    {
        private readonly Action _selectionChanged;
        private bool _selected;
        private ItemState _state;
        private bool _problem;
        private List<FindingVM> _findings = new List<FindingVM>();

        public ItemVM(CatalogItem item, SystemInfo sys, Action selectionChanged)
        {
            Item = item;
            Applies = sys.Applies(item);
            _selectionChanged = selectionChanged;
            Actions = item.Actions.Select(a => new ActionVM(a)).ToList();
        }

        public CatalogItem Item { get; }
        public bool Applies { get; }
        public string Name => Item.Name.Get(L.Lang);
        public string Desc => Item.Desc.Get(L.Lang);
        public string RiskText => Report.RiskText(Item.Risk) + (Item.Expert ? " · " + L.T("ui.expert") : "");
        public IEnumerable<ActionVM> Actions { get; }
        public IEnumerable<FindingVM> Findings => _findings;

        /// <summary>Ticked by the user: tells the window, which then leaves the chosen preset.</summary>
        public bool IsSelected
        {
            get => _selected;
            set
            {
                if (_selected == value) return;
                _selected = value;
                Raise();
                _selectionChanged?.Invoke();
            }
        }

        /// <summary>Ticks or clears the box for a preset or a loaded selection, without telling the window.</summary>
        public void SetSelectedSilently(bool value)
        {
            if (_selected == value) return;
            _selected = value;
            Raise(nameof(IsSelected));
        }

        /// <summary>Result of the last detection; null until the item was checked.</summary>
        public ItemState State
        {
            get => _state;
            set
            {
                _state = value;
                foreach (var a in Actions) a.State = value?.Actions.FirstOrDefault(s => s.Action == a.Def);
                Raise();
                Raise(nameof(Status));
                Raise(nameof(StatusText));
            }
        }

        public ItemStatus Status => _state?.Status ?? ItemStatus.Unknown;

        /// <summary>The last apply or revert of this item went wrong.</summary>
        public bool HasProblem
        {
            get => _problem;
            set { _problem = value; Raise(); Raise(nameof(StatusText)); }
        }

        public string StatusText => _problem ? L.T("st.problem")
            : _state == null ? L.T("st.unchecked") : Report.StatusText(_state.Status);

        public void SetFindings(IEnumerable<Finding> findings)
        {
            _findings = findings.Select(f => new FindingVM(f)).ToList();
            Raise(nameof(Findings));
        }
    }

    /// <summary>One action of an item in the detail panel, with its detected state once known.</summary>
    public class ActionVM : Notifier
    {
        private ActionState _state;

        public ActionVM(ActionDef def) { Def = def; }

        public ActionDef Def { get; }

        public ActionState State
        {
            get => _state;
            set { _state = value; Raise(nameof(Text)); }
        }

        /// <summary>The action, followed by its state as the report writes it.</summary>
        public string Text
        {
            get
            {
                var s = _state;
                if (s == null) return Def.Describe();
                return Def.Describe() + "  →  " + Report.ActionStatusText(s.Status)
                       + (!s.IsOk && s.Current != null ? " (" + L.T("rep.now") + " " + s.Current + ")" : "")
                       + (s.Detail != null ? " – " + s.Detail : "");
            }
        }
    }

    /// <summary>An entry of the category list; a null category stands for all categories.</summary>
    public class CategoryVM : Notifier
    {
        private readonly CatalogCategory _category;
        private string _count = "";

        public CategoryVM(CatalogCategory category) { _category = category; }

        public string Id => _category?.Id;
        public string Name => _category == null ? L.T("ui.allCategories") : _category.Name.Get(L.Lang);

        /// <summary>"applied/total" of the applicable items.</summary>
        public string CountText
        {
            get => _count;
            set { _count = value; Raise(); }
        }
    }

    /// <summary>A finding of an item or of the environment, with the button of its fix.</summary>
    public class FindingVM : Notifier
    {
        public FindingVM(Finding f) { F = f; }

        public Finding F { get; private set; }
        public FindingSeverity Severity => F.Severity;
        public string Text => F.Text;
        public string FixLabel => F.FixLabel;

        /// <summary>The fix has run: the finding shows its result and offers the fix no more (a copy
        /// without Fix, so the button disappears and the shared finding stays as it was).</summary>
        public void MarkDone(string result)
        {
            F = new Finding
            {
                Severity = F.Severity, FixLabel = F.FixLabel, LeftoverNames = F.LeftoverNames,
                Text = string.IsNullOrEmpty(result) ? F.Text : F.Text + "  →  " + result
            };
            RaiseAll();
        }
    }

    /// <summary>One line of the live log.</summary>
    public class LogLine
    {
        public string Time { get; set; }
        public string Text { get; set; }
        public LogLevel Level { get; set; }
    }

    /// <summary>A preset's name in the preset combo, re-read after a language switch.</summary>
    public class PresetNameVM : Notifier
    {
        private readonly string _key;

        public PresetNameVM(string key) { _key = key; }

        public string Text => L.T(_key);
    }
}
