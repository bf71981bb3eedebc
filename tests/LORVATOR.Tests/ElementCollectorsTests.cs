using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using App.Licensing;
using LORVATOR.Models;
using Xunit;

namespace LORVATOR.Tests
{
    /// <summary>ElementCollectors over the RevitModel: display modes, category choices and the exclusion rules.</summary>
    public class ElementCollectorsTests
    {
        private readonly RevitModel _m = RevitModel.Build();

        private string Displayed(DisplayMode mode, FilterByChoice choice)
        {
            // GroupBy runs first because an element can fail in several warnings, and ToDictionary
            // throws on a repeated key.
            var warningMap = _m.Doc.GetWarnings()
                .SelectMany(w => w.GetFailingElements().Select(id => (id, w)))
                .GroupBy(p => p.id)
                .ToDictionary(g => g.Key, g => g.Select(p => p.w).ToList());
            return string.Join("|", ElementCollectors.GetDisplayedElements(_m.Doc, mode, choice, _m.UiDoc, warningMap).Select(e => e.Name));
        }

        // The whole model keeps both items hosted on Wall 1 and drops the excluded category and types;
        // plan 1 shows level 1 and its own note; selection and warnings bypass the category choice.
        [Theory]
        [InlineData(DisplayMode.EntireProject, FilterByChoice.All, "Wall 1|Wall 2|Door 1|Door 2|Hosted A|Hosted B|Hosted C|Note")]
        [InlineData(DisplayMode.EntireProject, FilterByChoice.Walls, "Wall 1|Wall 2")]
        [InlineData(DisplayMode.EntireProject, FilterByChoice.ModelElements, "Wall 1|Wall 2|Door 1|Door 2|Hosted A|Hosted B|Hosted C")]
        [InlineData(DisplayMode.EntireProject, FilterByChoice.WithoutWarnings, "Wall 1|Door 1|Door 2|Hosted A|Hosted B|Hosted C|Note")]
        [InlineData(DisplayMode.ActiveView, FilterByChoice.All, "Wall 1|Door 1|Hosted A|Hosted B|Note")]
        [InlineData(DisplayMode.CurrentSelection, FilterByChoice.Walls, "Door 2|Excluded item")]
        [InlineData(DisplayMode.Warnings, FilterByChoice.Doors, "Wall 2")]
        public void GetDisplayedElements_FollowsModeAndChoice(DisplayMode mode, FilterByChoice choice, string expected)
        {
            // The selection holds a door, an element of an excluded category and an id with no
            // element. The unknown id is dropped, while the excluded item still shows in selection
            // mode.
            _m.UiDoc.Selection.SetElementIds(new List<ElementId> { _m.Door2.Id, _m.Excluded.Id, new ElementId(9999) });

            Assert.Equal(expected, Displayed(mode, choice));
        }

        [Fact]
        public void GetDisplayedElements_EmptySelectionOrNoActiveView_GiveNothing()
        {
            Assert.Empty(ElementCollectors.GetDisplayedElements(_m.Doc, DisplayMode.CurrentSelection, FilterByChoice.All, _m.UiDoc));
            // No UIDocument is passed, so there is no active view to collect from.
            Assert.Empty(ElementCollectors.GetDisplayedElements(_m.Doc, DisplayMode.ActiveView, FilterByChoice.All));
        }

        // Distinct hosted items are all kept, whether they share a host or have no readable host.
        [Fact]
        public void GetDisplayedElements_KeepsDistinctHostedItems()
        {
            // Single throws unless exactly one category carries this id.
            Category hosted = _m.Doc.Settings.Categories.Cast<Category>().Single(c => c.Id.Value == RevitModel.HostedCategoryId);
            _m.Doc.AddElement(new Element { Name = "Loose E", Category = hosted });
            _m.Doc.AddElement(new Element { Name = "Loose F", Category = hosted });

            var names = ElementCollectors.GetDisplayedElements(_m.Doc, DisplayMode.EntireProject, FilterByChoice.All)
                .Where(e => e.Category.Id.Value == RevitModel.HostedCategoryId).Select(e => e.Name);

            Assert.Equal(new[] { "Hosted A", "Hosted B", "Hosted C", "Loose E", "Loose F" }, names);
        }

        [Theory]
        [InlineData(CategoryType.Model, -2000011, "Walls", true)]
        [InlineData(CategoryType.Annotation, -2003101, "Excluded by id", false)]
        [InlineData(CategoryType.AnalyticalModel, -2000011, "<Sketch>", false)]
        [InlineData(CategoryType.Internal, -2001352, "Allowed internal", true)]
        [InlineData(CategoryType.Internal, -2000011, "Other internal", false)]
        [InlineData(CategoryType.Invalid, -2000011, "Invalid", false)]
        public void IsCategoryIncluded_FollowsTypeNameAndId(CategoryType type, long id, string name, bool expected)
        {
            // Inclusion depends on type, name and id together. The same id passes as a model
            // category but not as an internal or invalid one, and an internal category passes only
            // with the other id.
            Category category = _m.Doc.AddCategory((BuiltInCategory)id, name, type);

            Assert.Equal(expected, ElementCollectors.IsCategoryIncluded(category));
        }

        [Fact]
        public void CurtainPanelWalls_AreLeftOut()
        {
            Category panels = _m.Doc.AddCategory(BuiltInCategory.OST_CurtainWallPanels, "Curtain Panels");
            _m.Doc.AddElement(new Wall { Name = "Panel wall", Category = panels });
            _m.Doc.AddElement(new Element { Name = "Panel", Category = panels });

            // The wall placed in the curtain-panel category is left out, so only the plain element
            // remains.
            Assert.Equal("Panel", Displayed(DisplayMode.EntireProject, FilterByChoice.CurtainPanels));
        }
    }
}
