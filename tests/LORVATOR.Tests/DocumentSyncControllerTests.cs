using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Licensing;
using LORVATOR.Availability;
using Xunit;

namespace LORVATOR.Tests
{
    /// <summary>
    /// DocumentSyncController acting on the RevitModel (the stand-in runs each raised action at once) and
    /// following its events; also ActionEventHandler and ModelAvailability.
    /// </summary>
    public class DocumentSyncControllerTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts from a freshly built
        /// model and a controller that nothing else has touched.
        /// </summary>
        private readonly RevitModel _m = RevitModel.Build();
        private readonly DocumentSyncController _sync;

        public DocumentSyncControllerTests()
        {
            _sync = new DocumentSyncController(_m.Doc, _m.UiDoc);
        }

        /// <summary>
        /// Kept as an array so that Assert.Equal checks the order of the selection as well as its
        /// content.
        /// </summary>
        private ElementId[] Selected => _m.UiDoc.Selection.GetElementIds().ToArray();

        private static ElementIdHolder Holder(ElementId linkInstanceId, ElementId linkedElementId)
        {
            var holder = new ElementIdHolder();
            holder.SetLinkInstanceId(linkInstanceId);
            holder.SetLinkedElementId(linkedElementId);
            return holder;
        }

        [Fact]
        public void SelectElements_ReplacesTheSelection()
        {
            _sync.SelectElements(new[] { _m.Wall1.Id, _m.Door1.Id });

            Assert.Equal(new[] { _m.Wall1.Id, _m.Door1.Id }, Selected);
        }

        [Fact]
        public void SelectElementsAndLinks_SelectsHostAndResolvableLinkedElements()
        {
            // Only the first holder resolves. The unknown linked id, the null link instance and
            // the host wall used as a link instance are dropped, and so is InvalidElementId among
            // the host ids.
            _sync.SelectElementsAndLinks(
                new[] { _m.Wall1.Id, ElementId.InvalidElementId },
                new[] { Holder(_m.Link.Id, _m.LinkedWall.Id), Holder(_m.Link.Id, new ElementId(9999)), Holder(null, _m.LinkedWall.Id), Holder(_m.Wall1.Id, _m.LinkedWall.Id) });

            // The linked element is selected through its link instance id. Its own id is read back
            // from the second selection reference.
            Assert.Equal(new[] { _m.Wall1.Id, _m.Link.Id }, Selected);
            Reference linked = _m.UiDoc.Selection.References[1];
            Assert.Equal(_m.LinkedWall.Id, linked.LinkedElementId);
        }

        // The active plan is kept when it shows the element; otherwise the smallest-scale plan on the
        // element's level that does not hide its category and shows it.
        [Theory]
        [InlineData("Wall 1", "Level 1", 0)]
        [InlineData("Wall 2", "Level 2", 1)]
        public void ShowElement_WithSwitch_ActivatesAViewShowingIt(string name, string viewName, int activations)
        {
            // This plan is on Wall 2's level but hides walls, so it must be passed over and Wall 2
            // must land on "Level 2".
            ViewPlan hiding = _m.Doc.AddElement(new ViewPlan { Name = "Level 2 no walls", GenLevel = _m.Level2, Scale = 50 });
            hiding.SetCategoryHidden(_m.Walls.Id, true);
            int viewActivated = 0;
            _sync.AddViewActivated(() => viewActivated++);
            ElementId id = _m.Named(name).Id;

            _sync.ShowElement(id, true, false);

            Assert.Equal(viewName, _m.UiDoc.ActiveView.Name);
            // Plan 1 already shows Wall 1, so no activation event fires for it. Wall 2 causes
            // exactly one.
            Assert.Equal(activations, viewActivated);
            Assert.Equal(new[] { id }, _m.UiDoc.ShownElementIds);
            Assert.Equal(new[] { id }, Selected);
        }

        [Fact]
        public void IsolateElements_ThenClear_TogglesTheTemporaryIsolation()
        {
            _sync.IsolateElements(new[] { _m.Wall1.Id, _m.Door1.Id });

            Assert.True(_m.Plan1.IsTemporaryHideIsolateActive());
            Assert.Equal(new[] { _m.Wall1.Id, _m.Door1.Id }, new FilteredElementCollector(_m.Doc, _m.Plan1.Id).WhereElementIsNotElementType().ToElementIds().OrderBy(i => i.Value));

            _sync.ClearTemporaryIsolation();
            Assert.False(_m.Plan1.IsTemporaryHideIsolateActive());

            // With the view switch off and the last flag set, only the shown element stays visible
            // in the active plan.
            _sync.ShowElement(_m.HostedA.Id, false, true);
            Assert.Equal(new[] { _m.HostedA.Id }, new FilteredElementCollector(_m.Doc, _m.Plan1.Id).WhereElementIsNotElementType().ToElementIds());
        }

        [Fact]
        public void DeleteElements_ReportsEveryDeletedElement()
        {
            int deleted = -1;
            int changed = 0;
            _sync.AddElementsChanged(() => changed++);

            _sync.DeleteElements(new[] { _m.Wall1.Id }, n => deleted = n);

            Assert.Equal(4, deleted); // the wall, its door and its two hosted items
            Assert.Null(_m.Doc.GetElement(_m.Door1.Id));
            // One delete call raises a single change notification, however many elements it
            // removes.
            Assert.Equal(1, changed);
        }

        [Theory]
        [InlineData("Wall 1", "Width", "350 mm", true, "350 mm")]
        [InlineData("Wall 1", "Width", "abc", false, "200 mm")]
        [InlineData("Wall 1", "Comments", null, true, "")]
        [InlineData("Door 1", "Host", "7", false, "Wall 1")]
        [InlineData("Door 1", "Width", "1", false, null)]
        public void SetParameterValue_WritesByStorageType(string element, string parameter, string value, bool ok, string shown)
        {
            Element target = _m.Named(element);

            // A text that does not parse, or a parameter the element lacks, returns false and
            // leaves the value as it was. A null on a text parameter clears it to an empty string.
            Assert.Equal(ok, _sync.SetParameterValue(target.Id, parameter, value));
            Assert.Equal(shown, target.LookupParameter(parameter)?.AsValueString());
        }

        [Fact]
        public void SetParameterValues_WritesEachElementHavingIt_AndCommitsOnlyWhenSomethingWasWritten()
        {
            int commits = 0;
            _m.App.DocumentChanged += (s, e) => commits++;

            // Door 1 has no Comments parameter, so only the two walls are written and counted.
            Assert.Equal(2, _sync.SetParameterValues(new[] { _m.Wall1.Id, _m.Wall2.Id, _m.Door1.Id }, "Comments", "party"));
            Assert.Equal("party", _m.Wall2.LookupParameter("Comments").AsString());
            // Nothing is written here, so no transaction may be committed and the commit count
            // stays at one.
            Assert.Equal(0, _sync.SetParameterValues(new[] { _m.Door1.Id }, "Comments", "party"));
            Assert.Equal(1, commits);
        }

        [Fact]
        public void ElementsChanged_FiresForAddsAndDeletesInThisDocumentOnly()
        {
            int changed = 0;
            _sync.AddElementsChanged(() => changed++);
            Document other = _m.App.NewDocument("Other");

            // A parameter edit in this document and an add in another document must both leave the
            // counter at zero.
            Commit(_m.Doc, () => _m.Wall1.LookupParameter("Comments").Set("edited"));
            Commit(other, () => other.AddElement(new Wall { Name = "Elsewhere" }));
            Assert.Equal(0, changed);

            Commit(_m.Doc, () => _m.Doc.AddElement(new Wall { Name = "New", Category = _m.Walls }));
            Assert.Equal(1, changed);
        }

        [Fact]
        public void SelectionChanged_IsReportedOnIdling_OncePerChange_WhileThisDocumentIsActive()
        {
            var reported = new List<ICollection<ElementId>>();
            _sync.AddSelectionChanged(ids => reported.Add(ids));

            _m.UiDoc.Selection.SetElementIds(new[] { _m.Wall1.Id, _m.Wall2.Id });
            _m.App.RaiseIdling();
            // The same ids in a different order are not a new selection, so no second report
            // comes.
            _m.UiDoc.Selection.SetElementIds(new[] { _m.Wall2.Id, _m.Wall1.Id });
            _m.App.RaiseIdling();
            // Once another document is active, selection changes here go unreported even on
            // idling.
            _m.App.ActiveUIDocument = new UIDocument(_m.App.NewDocument("Other"));
            _m.UiDoc.Selection.SetElementIds(new[] { _m.Door1.Id });
            _m.App.RaiseIdling();

            Assert.Equal(new[] { _m.Wall1.Id, _m.Wall2.Id }, Assert.Single(reported));
        }

        [Fact]
        public void ViewActivated_FiresForViewsOfThisDocumentOnly()
        {
            int activated = 0;
            _sync.AddViewActivated(() => activated++);
            Document other = _m.App.NewDocument("Other");
            View otherView = other.AddElement(new ViewPlan { Name = "Elsewhere" });

            // Activating a view of another document is ignored. Only the sheet activation here
            // counts.
            new UIDocument(other).ActiveView = otherView;
            _m.UiDoc.ActiveView = _m.Sheet;

            Assert.Equal(1, activated);
        }

        [Fact]
        public void DocumentClosing_FiresForThisDocument_ThenTheControllerStops()
        {
            int closing = 0;
            _sync.AddDocumentClosing(() => closing++);

            _m.App.NewDocument("Other").Close();
            Assert.Equal(0, closing);

            _m.Doc.Close();
            // After its document closes, the controller ignores requests, so the selection stays
            // empty.
            _sync.SelectElements(new[] { _m.Wall1.Id });

            Assert.Equal(1, closing);
            Assert.Empty(Selected);
        }

        [Fact]
        public void ActionEventHandler_RunsOnlyTheLastQueuedActionOnce()
        {
            var handler = new ActionEventHandler();
            var ran = new List<string>();
            handler.QueueAction(app => ran.Add("first"));
            handler.QueueAction(app => ran.Add("second"));

            // The second queued action replaced the first, and the second Execute finds nothing
            // left to run.
            handler.Execute(null);
            handler.Execute(null);

            Assert.Equal(new[] { "second" }, ran);
        }

        [Fact]
        public void ModelAvailability_NeedsAnActiveDocument()
        {
            var availability = new ModelAvailability();
            var uiApp = new UIApplication(_m.App);

            Assert.True(availability.IsCommandAvailable(uiApp, new CategorySet()));
            // With no active UI document the command is unavailable, whatever the category set
            // holds.
            _m.App.ActiveUIDocument = null;
            Assert.False(availability.IsCommandAvailable(uiApp, new CategorySet()));
        }

        private static void Commit(Document doc, Action change)
        {
            // The events under test follow committed changes, so each change is wrapped in its own
            // transaction.
            using var t = new Transaction(doc, "change");
            t.Start();
            change();
            t.Commit();
        }
    }
}
