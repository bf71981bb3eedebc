/*
 * Tests that drive a ModelExplorerViewModel over the RevitModel document, with plan 1 as the
 * active view, and check its category tree through Tree(), which flattens it to "Category: child,
 * child" groups joined by " | ". xUnit builds a new class instance for each test, so each test
 * gets a fresh model and view model. Tests cover display modes, search, query rules, document
 * commands, the details panel, Revit event handling before and after Dispose, and a
 * save-and-reload of the settings file. Setting the display mode writes to the shared
 * ModelExplorerSettings.Instance, so the class joins the "ModelExplorerSettings" collection to
 * keep tests that touch it from running in parallel.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using App.Licensing;
using LORVATOR.Models;
using LORVATOR.ViewModels;
using Xunit;

namespace LORVATOR.Tests
{
    /// <summary>
    /// The Model Explorer view model over the small stand-in model of RevitModel (plan 1 active).
    /// </summary>
    [Collection("ModelExplorerSettings")]
    public class ModelExplorerViewModelTests
    {
        /// <summary>
        /// The whole-project tree with no filter, in the exact form Tree() produces. The Delete
        /// test derives its expected tree by removing ", Door 2" from this string.
        /// </summary>
        private const string AllElements = "Doors: Door 1, Door 2 | Hosted: Hosted A, Hosted B, Hosted C | Notes: Note | Walls: Wall 1, Wall 2";

        private readonly RevitModel _m = RevitModel.Build();
        private readonly ModelExplorerViewModel _vm;

        public ModelExplorerViewModelTests()
        {
            // The sync controller is built over the same document and UI document as the view
            // model, so the commands and the events act on one model.
            _vm = new ModelExplorerViewModel(_m.Doc, _m.UiDoc, "Licensed", new DocumentSyncController(_m.Doc, _m.UiDoc));
            // Both are pinned so every test starts from the whole project with no category filter.
            _vm.DisplayMode = DisplayMode.EntireProject;
            _vm.FilterBy = FilterByChoice.All;
        }

        [Theory]
        [InlineData(DisplayMode.EntireProject, FilterByChoice.All, AllElements)]
        [InlineData(DisplayMode.ActiveView, FilterByChoice.All, "Doors: Door 1 | Hosted: Hosted A, Hosted B | Notes: Note | Walls: Wall 1")]
        [InlineData(DisplayMode.Warnings, FilterByChoice.All, "Walls: Wall 2")]
        [InlineData(DisplayMode.EntireProject, FilterByChoice.Doors, "Doors: Door 1, Door 2")]
        public void Tree_FollowsDisplayModeAndCategoryChoice(DisplayMode mode, FilterByChoice choice, string expected)
        {
            // In plan 1, ActiveView drops Door 2, Hosted C and Wall 2. Warnings keeps only Wall 2.
            _vm.DisplayMode = mode;
            _vm.FilterBy = choice;

            Assert.Equal(expected, Tree());
            // The chosen mode must also reach the shared settings instance.
            Assert.Equal(mode, ModelExplorerSettings.Instance.DisplayMode);
        }

        [Fact]
        public void Search_MatchesNameIgnoringCaseOrId()
        {
            // The lower-case "wall 1" still matches "Wall 1", so name matching ignores case.
            _vm.SearchText = "wall 1";
            Assert.Equal("Walls: Wall 1", Tree());
            Assert.Equal("1 elements listed", _vm.StatusMessage);

            // Door 2's numeric id, given as text, matches that element by id rather than by name.
            _vm.SearchText = _m.Door2.Id.Value.ToString();
            Assert.Equal("Doors: Door 2", Tree());
        }

        [Fact]
        public void RuleRow_LabelsRunTheirOperators_AndClearRestoresTree()
        {
            // Door 2 gets a Comments value that contains "exterior" but does not equal it, which
            // tells Equals apart from Has a value.
            _m.Door2.AddParameter("Comments", StorageType.String, "exterior door");
            _vm.AddRuleCommand.Execute(null);
            QueryRuleViewModel row = Assert.Single(_vm.Rules);
            // Choosing the level field fills ValueOptions with the model's level names.
            row.Field = FilterService.LevelKey;
            Assert.Equal(new[] { "Level 1", "Level 2" }, row.ValueOptions);

            Assert.Contains("Comments", row.AvailableFields);
            row.Field = "Comments";
            row.SelectedOperatorLabel = "Equals";
            // Equals compares without regard to case: "EXTERIOR" matches Wall 1's "exterior" but
            // not Door 2's "exterior door".
            row.Value = "EXTERIOR";
            _vm.ApplyRulesCommand.Execute(null);
            Assert.Equal("Walls: Wall 1", Tree());

            // This operator needs no value. It keeps exactly the elements that carry Comments:
            // Door 2, Wall 1 and Wall 2.
            row.SelectedOperatorLabel = "Has a value";
            Assert.False(row.NeedsValue);
            _vm.ApplyRulesCommand.Execute(null);
            Assert.Equal("Doors: Door 2 | Walls: Wall 1, Wall 2", Tree());

            _vm.ClearRulesCommand.Execute(null);
            Assert.Empty(_vm.Rules);
            Assert.Equal(AllElements, Tree());
        }

        [Fact]
        public void Actions_ReachTheDocument()
        {
            // Selecting a category node selects all of its children. The ids are sorted because
            // the selection's order is not part of the check.
            _vm.SelectedElement = _vm.Elements.Single(c => c.Name == "Walls");
            _vm.SelectCommand.Execute(null);
            Assert.Equal(new[] { _m.Wall1.Id, _m.Wall2.Id }, _m.UiDoc.Selection.GetElementIds().OrderBy(id => id.Value));

            _vm.SelectedElement = Node("Wall 1");
            _vm.IsolateCommand.Execute(null);
            // After isolating, a collector scoped to plan 1 sees only Wall 1.
            Assert.Equal(new[] { _m.Wall1.Id }, new FilteredElementCollector(_m.Doc, _m.Plan1.Id).WhereElementIsNotElementType().ToElementIds());
            _vm.ResetIsolationCommand.Execute(null);
            Assert.False(_m.Plan1.IsTemporaryHideIsolateActive());

            _vm.SelectedElement = Node("Door 2");
            // Door 2 is not in the active view, so Show switches to plan 2 and shows the element
            // there.
            _vm.ShowCommand.Execute(null);
            Assert.Same(_m.Plan2, _m.UiDoc.ActiveView);
            Assert.Equal(new[] { _m.Door2.Id }, _m.UiDoc.ShownElementIds);

            // Delete removes the element from the document, reports a count, and rebuilds the tree
            // without it.
            _vm.DeleteCommand.Execute(null);
            Assert.Null(_m.Doc.GetElement(_m.Door2.Id));
            Assert.Equal("1 elements deleted", _vm.StatusMessage);
            Assert.Equal(AllElements.Replace(", Door 2", ""), Tree());
        }

        [Fact]
        public async Task DetailsPanel_FocusesElementAndSetsValues()
        {
            ProjectElement node = Node("Wall 1");
            // Focusing selects the node, expands the details panel and fills Parameters from the
            // element.
            _vm.FocusPanelForElement(node);
            Assert.Same(node, _vm.SelectedElement);
            Assert.True(_vm.IsDetailsPanelExpanded);
            ParameterItem comments = _vm.Parameters.Single(p => p.Name == "Comments");
            Assert.Equal("exterior", comments.Value);

            comments.Value = "one";
            // SetValueAsync writes only to the selected element.
            await _vm.SetValueAsync(comments);
            Assert.Equal("one", _m.Wall1.LookupParameter("Comments").AsString());

            comments.Value = "all";
            // Here the value also reaches Wall 2, and the status counts two elements.
            await _vm.SetValueOnAllAsync(comments);
            Assert.Equal("Comments set on 2 elements", _vm.StatusMessage);
            Assert.Equal("all", _m.Wall2.LookupParameter("Comments").AsString());
        }

        [Fact]
        public void FollowsRevitEvents_UntilDisposed()
        {
            // In CurrentSelection mode, a selection change shows up only after the next Idling
            // event.
            _vm.DisplayMode = DisplayMode.CurrentSelection;
            _m.UiDoc.Selection.SetElementIds(new List<ElementId> { _m.Door1.Id });
            _m.App.RaiseIdling();
            Assert.Equal("Doors: Door 1", Tree());

            _vm.DisplayMode = DisplayMode.ActiveView;
            // In ActiveView mode, changing the active view rebuilds the tree without any Idling
            // event.
            _m.UiDoc.ActiveView = _m.Plan2;
            Assert.Equal("Doors: Door 2 | Hosted: Hosted C | Walls: Wall 2", Tree());

            // A committed transaction that adds a level-2 wall appears in the plan 2 tree.
            AddWall("Wall 3");
            Assert.Equal("Doors: Door 2 | Hosted: Hosted C | Walls: Wall 2, Wall 3", Tree());

            // After Dispose, no document change, view change or idling selection may raise
            // PropertyChanged.
            _vm.Dispose();
            int changes = 0;
            _vm.PropertyChanged += (s, e) => changes++;
            AddWall("Wall 4");
            _m.UiDoc.ActiveView = _m.Plan1;
            Assert.Equal(0, changes);

            _vm.DisplayMode = DisplayMode.CurrentSelection;
            // The count is reset after setting DisplayMode so that the property's own notification
            // is not counted.
            changes = 0;
            _m.UiDoc.Selection.SetElementIds(new List<ElementId> { _m.Wall1.Id });
            _m.App.RaiseIdling();
            Assert.Equal(0, changes);
        }

        [Fact]
        public void Settings_SurviveSaveAndReload_DefaultWhenUnreadable()
        {
            // A random temp directory keeps the file apart from the real settings, and the finally
            // block removes it.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string path = Path.Combine(dir, "settings.json");
            try
            {
                // Loading a path that does not exist yet still returns settings tied to that path,
                // and Save writes there.
                ModelExplorerSettings settings = ModelExplorerSettings.Load(path);
                settings.DisplayMode = DisplayMode.Warnings;
                settings.WindowHeight = 654;
                settings.LicenseServerUrl = "http://127.0.0.1:1/";
                settings.Save();

                ModelExplorerSettings reloaded = ModelExplorerSettings.Load(path);
                Assert.Equal((DisplayMode.Warnings, 654d, "http://127.0.0.1:1/"),
                             (reloaded.DisplayMode, reloaded.WindowHeight, reloaded.LicenseServerUrl));

                // When the JSON cannot be read, Load falls back to defaults, checked here against
                // a fresh instance's LicenseServerUrl.
                File.WriteAllText(path, "{ not json");
                Assert.Equal(new ModelExplorerSettings().LicenseServerUrl, ModelExplorerSettings.Load(path).LicenseServerUrl);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        private string Tree() => string.Join(" | ", _vm.Elements.Select(c => c.Name + ": " + string.Join(", ", c.Children.Select(e => e.Name))));

        /// <summary>
        /// Single throws if the name is missing or appears twice, so node names in the model must
        /// be unique.
        /// </summary>
        private ProjectElement Node(string name) => _vm.Elements.SelectMany(c => c.Children).Single(e => e.Name == name);

        private void AddWall(string name)
        {
            // The wall is added inside a committed transaction so the change reaches the view
            // model the way an edit in Revit would.
            using (var t = new Transaction(_m.Doc, "Add"))
            {
                t.Start();
                _m.Doc.AddElement(new Wall { Name = name, Category = _m.Walls, LevelId = _m.Level2.Id });
                t.Commit();
            }
        }
    }
}
