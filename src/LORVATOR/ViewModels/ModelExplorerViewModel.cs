using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Licensing;
using LORVATOR.Models;

namespace LORVATOR.ViewModels
{
    /// <summary>
    /// Model Explorer window: the element tree, search, parameter rules, details panel and the
    /// actions that go to Revit through DocumentSyncController. Uses no WPF type.
    /// </summary>
    public class ModelExplorerViewModel : INotifyPropertyChanged, IDisposable
    {
        private readonly Document _document;
        private readonly UIDocument _uiDocument;
        private readonly DocumentSyncController _service;
        private readonly FilterService _filterService;
        private readonly ObservableCollection<string> _fieldNames;
        private FilterByChoice _filterBy;
        private string _searchText = string.Empty;
        private string _statusMessage;
        private List<FilterRule> _appliedRules;
        private List<ProjectElement> _elements;
        private ProjectElement _selectedElement;
        private List<ParameterItem> _parameters = new List<ParameterItem>();
        private bool _isDetailsPanelExpanded;

        public event PropertyChangedEventHandler PropertyChanged;

        public ModelExplorerViewModel(Document doc, UIDocument uiDoc, string statusMessage, DocumentSyncController service)
        {
            _document = doc;
            _uiDocument = uiDoc;
            _service = service;
            _statusMessage = statusMessage;
            _filterService = new FilterService(doc);
            // Field names are collected once from every element in the document. Rule rows share
            // this collection, and this class never updates it afterwards.
            _fieldNames = new ObservableCollection<string>(_filterService.CollectParameterNames(_filterService.GetAllElementIds()));

            AddRuleCommand = new RelayCommand<object>(_ => Rules.Add(new QueryRuleViewModel(_fieldNames, _filterService.GetFilterValues)));
            RemoveRuleCommand = new RelayCommand<QueryRuleViewModel>(row => Rules.Remove(row));
            // The snapshot in _appliedRules is what LoadElements filters by. Editing a row changes
            // nothing until Apply runs again.
            ApplyRulesCommand = new RelayCommand<object>(_ => { _appliedRules = Rules.Select(r => r.CreateRule()).ToList(); Refresh(); });
            // Null, not an empty list, means no rule filter.
            ClearRulesCommand = new RelayCommand<object>(_ => { Rules.Clear(); _appliedRules = null; Refresh(); });
            ToggleDetailsPanelCommand = new RelayCommand<object>(_ => IsDetailsPanelExpanded = !IsDetailsPanelExpanded);
            SelectCommand = new RelayCommand<object>(_ => _service.SelectElements(SelectedIds()));
            ShowCommand = new RelayCommand<object>(_ => Show());
            IsolateCommand = new RelayCommand<object>(_ => _service.IsolateElements(SelectedIds()));
            ResetIsolationCommand = new RelayCommand<object>(_ => _service.ClearTemporaryIsolation());
            DeleteCommand = new RelayCommand<object>(_ => _service.DeleteElements(SelectedIds(), n => StatusMessage = n + " elements deleted"));
            // The returned task is discarded, so an exception from it would go unobserved.
            SetValueCommand = new RelayCommand<ParameterItem>(row => _ = SetValueAsync(row));
            SetValueOnAllCommand = new RelayCommand<ParameterItem>(row => _ = SetValueOnAllAsync(row));

            // Method groups are passed so Dispose can remove the same handlers; delegates for the
            // same method and target compare equal.
            _service.AddElementsChanged(Refresh);
            _service.AddSelectionChanged(OnSelectionChanged);
            _service.AddViewActivated(OnViewActivated);

            // LoadElements, not Refresh, so the status message passed in is kept.
            LoadElements();
        }

        /// <summary>
        /// The tree: one Category node per category name, the element nodes under it.
        /// </summary>
        public List<ProjectElement> Elements
        {
            get => _elements;
            private set { _elements = value; OnChanged(); }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            private set { _statusMessage = value; OnChanged(); }
        }

        public string SearchText
        {
            get => _searchText;
            // Null is stored as empty, which LoadElements reads as no search.
            set { _searchText = value ?? string.Empty; OnChanged(); Refresh(); }
        }

        public DisplayMode DisplayMode
        {
            get => ModelExplorerSettings.Instance.DisplayMode;
            // Stored in the shared settings instance rather than in this view model.
            set { ModelExplorerSettings.Instance.DisplayMode = value; OnChanged(); Refresh(); }
        }

        public DisplayMode[] DisplayModes { get; } = Enum.GetValues<DisplayMode>();

        public FilterByChoice FilterBy
        {
            get => _filterBy;
            set { _filterBy = value; OnChanged(); Refresh(); }
        }

        public FilterByChoice[] FilterByChoices { get; } = Enum.GetValues<FilterByChoice>();

        public ObservableCollection<QueryRuleViewModel> Rules { get; } = new ObservableCollection<QueryRuleViewModel>();

        /// <summary>
        /// True: every rule must match (AND); false: any rule (OR).
        /// </summary>
        public bool MatchAll { get; set; } = true;

        public ProjectElement SelectedElement
        {
            get => _selectedElement;
            // Setting the selection reloads the details panel; a category node gives an empty
            // parameter list.
            set { _selectedElement = value; OnChanged(); LoadParameters(); }
        }

        /// <summary>
        /// The selected element's parameters; empty for a category node.
        /// </summary>
        public List<ParameterItem> Parameters
        {
            get => _parameters;
            private set { _parameters = value; OnChanged(); }
        }

        public bool IsDetailsPanelExpanded
        {
            get => _isDetailsPanelExpanded;
            set { _isDetailsPanelExpanded = value; OnChanged(); }
        }

        public ICommand AddRuleCommand { get; }
        public ICommand RemoveRuleCommand { get; }
        public ICommand ApplyRulesCommand { get; }
        public ICommand ClearRulesCommand { get; }
        public ICommand ToggleDetailsPanelCommand { get; }
        public ICommand SelectCommand { get; }
        public ICommand ShowCommand { get; }
        public ICommand IsolateCommand { get; }
        public ICommand ResetIsolationCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand SetValueCommand { get; }
        public ICommand SetValueOnAllCommand { get; }

        public void FocusPanelForElement(ProjectElement element)
        {
            SelectedElement = element;
            IsDetailsPanelExpanded = true;
        }

        public void Dispose()
        {
            _service.RemoveElementsChanged(Refresh);
            _service.RemoveSelectionChanged(OnSelectionChanged);
            _service.RemoveViewActivated(OnViewActivated);
        }

        /// <summary>
        /// Sets the edited value on the selected element; awaited off the UI thread, since the
        /// controller blocks until Revit runs the action.
        /// </summary>
        internal async Task SetValueAsync(ParameterItem row)
        {
            // The id is read before the await, so the value goes to the element that was selected
            // when the edit started.
            ElementId id = SelectedElement?.ElementId;
            if (row == null || id == null) return;
            bool ok = await Task.Run(() => _service.SetParameterValue(id, row.Name, row.Value));
            StatusMessage = ok ? row.Name + " set" : row.Name + " could not be set";
            // Re-reads the parameters so the panel shows the value as stored.
            LoadParameters();
        }

        internal async Task SetValueOnAllAsync(ParameterItem row)
        {
            if (row == null) return;
            // The ids are the tree as listed now, with search and rules applied, taken before the
            // work leaves the UI thread.
            List<ElementId> ids = ListedIds();
            int count = await Task.Run(() => _service.SetParameterValues(ids, row.Name, row.Value));
            StatusMessage = row.Name + " set on " + count + " elements";
            LoadParameters();
        }

        private void OnSelectionChanged(ICollection<ElementId> ids)
        {
            // Selection and view events only rebuild the tree when the current mode depends on
            // them.
            if (DisplayMode == DisplayMode.CurrentSelection) Refresh();
        }

        private void OnViewActivated()
        {
            if (DisplayMode == DisplayMode.ActiveView) Refresh();
        }

        private void Refresh()
        {
            LoadElements();
            // Replaces any earlier status, including a delete count, with the listed count.
            StatusMessage = ListedIds().Count + " elements listed";
        }

        private void LoadElements()
        {
            var warningMap = new Dictionary<ElementId, List<FailureMessage>>();
            // Maps element id to its warnings; an element named by several warnings gets each one.
            foreach (FailureMessage warning in _document.GetWarnings())
            {
                foreach (ElementId id in warning.GetFailingElements())
                {
                    if (!warningMap.TryGetValue(id, out List<FailureMessage> list))
                    {
                        warningMap[id] = list = new List<FailureMessage>();
                    }
                    list.Add(warning);
                }
            }

            // Search matches a case-insensitive substring of the name, or the element id exactly
            // as an invariant number string. For example, "12" finds id 12 but not 120.
            List<Element> elements = ElementCollectors.GetDisplayedElements(_document, DisplayMode, FilterBy, _uiDocument, warningMap)
                .Where(e => _searchText.Length == 0
                            || (e.Name ?? string.Empty).IndexOf(_searchText, StringComparison.OrdinalIgnoreCase) >= 0
                            || ElementLookup.GetIdValue(e.Id).ToString(CultureInfo.InvariantCulture) == _searchText)
                .ToList();
            if (_appliedRules != null)
            {
                // Rules run on the already searched set, so search and rules both narrow the list.
                var matched = new HashSet<ElementId>(_filterService.FilterElements(_appliedRules, MatchAll, elements.Select(e => e.Id)));
                elements = elements.Where(e => matched.Contains(e.Id)).ToList();
            }

            // Category nodes carry no ElementId; SelectedIds, Show and LoadParameters rely on that
            // to tell them from elements. Elements without a category group under "(No category)".
            // Groups and elements both sort case-insensitively.
            Elements = elements
                .GroupBy(e => e.Category?.Name ?? "(No category)")
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    var node = new ProjectElement { Name = g.Key, ElementType = LORVATOR.Models.ElementType.Category };
                    node.Children.AddRange(g.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).Select(e => new ProjectElement
                    {
                        Name = e.Name,
                        ElementId = e.Id,
                        ElementType = e is ViewSheet ? LORVATOR.Models.ElementType.Sheet : LORVATOR.Models.ElementType.Element
                    }));
                    return node;
                })
                .ToList();
        }

        private void LoadParameters()
        {
            Element element = _selectedElement?.ElementId != null ? ElementLookup.GetElement(_document, _selectedElement.ElementId) : null;
            // Parameters without a Definition are skipped. Strings are shown raw; other storage
            // types use the formatted display string.
            Parameters = element == null
                ? new List<ParameterItem>()
                : element.Parameters.Cast<Parameter>()
                    .Where(p => p.Definition != null)
                    .Select(p => new ParameterItem
                    {
                        Name = p.Definition.Name,
                        Value = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString(),
                        IsReadOnly = p.IsReadOnly
                    })
                    .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
        }

        private void Show()
        {
            // An element node is shown on its own; a category node shows all its listed children.
            if (SelectedElement?.ElementId != null)
            {
                _service.ShowElement(SelectedElement.ElementId, true, false);
            }
            else
            {
                _service.ShowElementsInView(SelectedIds());
            }
        }

        /// <summary>
        /// The selected element, or every element under a selected category node.
        /// </summary>
        private List<ElementId> SelectedIds()
        {
            if (SelectedElement == null) return new List<ElementId>();
            if (SelectedElement.ElementId != null) return new List<ElementId> { SelectedElement.ElementId };
            // A category node yields all its children's ids, which may be none.
            return SelectedElement.Children.Select(c => c.ElementId).ToList();
        }

        /// <summary>
        /// Every element in the tree, flattened from the category nodes; these are the ids
        /// SetValueOnAll writes to.
        /// </summary>
        private List<ElementId> ListedIds() => Elements.SelectMany(c => c.Children).Select(e => e.ElementId).ToList();

        private void OnChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
