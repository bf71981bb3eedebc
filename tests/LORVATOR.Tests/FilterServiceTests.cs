using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using App.Licensing;
using Xunit;

namespace LORVATOR.Tests
{
    /// <summary>FilterService over the RevitModel's walls and doors.</summary>
    public class FilterServiceTests
    {
        private readonly RevitModel _m = RevitModel.Build();
        private readonly FilterService _service;

        public FilterServiceTests()
        {
            _service = new FilterService(_m.Doc);
        }

        private ElementId[] WallsAndDoors => new[] { _m.Wall1.Id, _m.Wall2.Id, _m.Door1.Id, _m.Door2.Id };

        /// <summary>
        /// Names are joined in the order the ids are passed, walls first, which fixes the order of
        /// the expected strings.
        /// </summary>
        private string Filter(bool matchAll, params FilterRule[] rules) =>
            string.Join("|", _service.FilterElements(rules, matchAll, WallsAndDoors).Select(id => _m.Doc.GetElement(id).Name));

        [Fact]
        public void CollectParameterNames_ListsBuiltInsThenInstanceAndTypeNamesSorted()
        {
            // The id 9999 resolves to no element and adds no names.
            List<string> names = _service.CollectParameterNames(new[] { _m.Door1.Id, _m.Wall1.Id, new ElementId(9999) });

            Assert.Equal(FilterService.IdKey, names[0]);
            // The built-in keys come first, led by IdKey, and take the first twelve places. The
            // parameter names of both elements follow, sorted.
            Assert.Equal(new[] { "Comments", "Fire Rating", "Host", "Mark", "Width" }, names.Skip(12));
        }

        [Theory]
        [InlineData(true, "Wall 2")]
        [InlineData(false, "Wall 2|Door 2")]
        public void FilterElements_JoinsRulesWithAndOrOr(bool matchAll, string expected)
        {
            var onLevel2 = new FilterRule { ParameterName = FilterService.LevelKey, Operator = ItemKind.Equal, Value = "level 2" };
            var wide = new FilterRule { ParameterName = "Width", Operator = ItemKind.GreaterThan, Value = "250" };
            // A rule with a blank parameter name is ignored and does not fail the AND. Wall 2
            // still matches with matchAll set.
            var blank = new FilterRule { ParameterName = " ", Operator = ItemKind.Equal, Value = "x" };

            // Under AND only Wall 2 is both on level 2 and wider than 250. Under OR, Door 2 joins
            // through its level. The level value matches regardless of case.
            Assert.Equal(expected, Filter(matchAll, onLevel2, wide, blank));
        }

        [Fact]
        public void FilterElements_WithOnlyBlankRules_MatchesNothing()
        {
            // When every rule is blank, nothing matches, even under OR.
            Assert.Empty(Filter(false, new FilterRule { ParameterName = "", Operator = ItemKind.Contains }));
        }

        // Member0..9: contains, not contains, equals, not equals, greater, less, has value, empty, yes, no.
        // "Width" reads "200 mm" / "300 mm": compared as numbers when both sides parse, else as text.
        [Theory]
        [InlineData("Mark", ItemKind.Contains, "d", "Door 1|Door 2")]
        [InlineData("Mark", ItemKind.DoesNotContain, "1", "Wall 1|Wall 2|Door 2")]
        [InlineData("Mark", ItemKind.Equal, "d1", "Door 1")]
        [InlineData("Mark", ItemKind.DoesNotEqual, "d1", "Wall 1|Wall 2|Door 2")]
        [InlineData("Width", ItemKind.GreaterThan, "3", "Wall 1|Wall 2")]
        [InlineData("Width", ItemKind.LessThan, "1,000.5 mm", "Wall 1|Wall 2|Door 1|Door 2")]
        [InlineData("Width", ItemKind.GreaterThan, "250 mm", "Wall 2")]
        [InlineData("Width", ItemKind.HasValue, null, "Wall 1|Wall 2")]
        [InlineData("Width", ItemKind.HasNoValue, null, "Door 1|Door 2")]
        [InlineData("__builtin:Pinned__", ItemKind.IsYes, null, "Door 1")]
        [InlineData("__builtin:Pinned__", ItemKind.IsNo, null, "Wall 1|Wall 2|Door 2")]
        [InlineData("Fire Rating", ItemKind.Equal, "60", "Wall 1|Wall 2")]
        [InlineData("__builtin:FamilyName__", ItemKind.Contains, "basic", "Wall 1|Wall 2")]
        [InlineData("Host", ItemKind.Equal, "wall 1", "Door 1")]
        public void FilterElements_AppliesEachOperator(string parameter, ItemKind op, string value, string expected)
        {
            // Text operators ignore case ("basic", "wall 1"). "3" and "250 mm" are compared as
            // numbers against the 200 and 300 widths. Host is compared by the host's name.
            Assert.Equal(expected, Filter(true, new FilterRule { ParameterName = parameter, Operator = op, Value = value }));
        }

        [Theory]
        [InlineData("__builtin:Pinned__", "Yes|No")]
        [InlineData("__builtin:Level__", "Level 1|Level 2")]
        [InlineData("__builtin:Category__", "Doors|Excluded|Hosted|Notes|Walls")]
        [InlineData("__builtin:View__", "Level 1|Level 2|Plans")]
        [InlineData("__builtin:Workset__", "")]
        [InlineData("Width", null)]
        public void GetFilterValues_GivesTheFixedValueLists(string parameter, string expected)
        {
            // Built-in keys give sorted, distinct value lists. The workset list is empty in this
            // model, and an ordinary parameter gives null, meaning no fixed list.
            List<string> values = _service.GetFilterValues(parameter);

            Assert.Equal(expected, values == null ? null : string.Join("|", values));
        }

        [Fact]
        public void Worksets_AreListedAndResolvedOnceWorkshared()
        {
            Workset b = _m.Doc.AddWorkset("Shell");
            _m.Doc.AddWorkset("core");
            _m.Wall2.WorksetId = b.Id;

            // Workset names are sorted ignoring case, so "core" comes before "Shell", and the rule
            // value "shell" matches "Shell".
            Assert.Equal(new[] { "core", "Shell" }, _service.GetFilterValues(FilterService.WorksetKey));
            Assert.Equal("Wall 2", Filter(true, new FilterRule { ParameterName = FilterService.WorksetKey, Operator = ItemKind.Equal, Value = "shell" }));
        }
    }
}
