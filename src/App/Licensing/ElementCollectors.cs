/*
 * Builds lists of Revit element instances for display. GetDisplayedElements picks a source by
 * DisplayMode: the active view, the current selection, pre-scanned warning ids, or the whole
 * model. For the view and model sources, ApplyPrimaryFilter narrows the collector by category,
 * ApplyFilterByChoice then filters the materialized list, and RemoveDuplicateHostedElements drops
 * repeated listings in one category. Selection and warning modes resolve their ids directly and
 * return without category filtering or deduplication. The category decisions in IsGoodModelElement
 * and IsCategoryIncluded, and the per-choice category lists, all read the static read-only tables
 * declared further down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LORVATOR.Models;

namespace App.Licensing
{
    /// <summary>
    /// Collects and filters Revit model elements based on display mode and category choice.
    /// Does NOT depend on any WPF UI types — takes models and returns data.
    /// </summary>
    public static class ElementCollectors
    {
        /// <summary>
        /// Creates a standard instance-only Revit collector for a document.
        /// </summary>
        public static FilteredElementCollector CollectNonTypeElements(Document doc)
        {
            // WhereElementIsNotElementType drops element types, so only placed instances come
            // back.
            return new FilteredElementCollector(doc).WhereElementIsNotElementType();
        }

        /// <summary>Creates an instance-only collector limited to one view.</summary>
        public static FilteredElementCollector CollectNonTypeElementsInView(Document doc, ElementId viewId)
        {
            // Passing the view id limits the collector to elements visible in that view.
            return new FilteredElementCollector(doc, viewId).WhereElementIsNotElementType();
        }

        /// <summary>Creates an instance-only collector limited to explicit element ids.</summary>
        public static FilteredElementCollector CollectNonTypeElementsByIds(Document doc, ICollection<ElementId> elementIds)
        {
            // Returns null instead of a collector for a null or empty id set, so callers must
            // check for null before chaining further filters.
            if (elementIds == null || elementIds.Count == 0)
                return null;

            return new FilteredElementCollector(doc, elementIds)
                .WhereElementIsNotElementType();
        }

        /// <summary>
        /// Main collection entry point.
        /// It branches by DisplayMode first, then applies the category and
        /// warning filters and removes duplicate hosted copies before returning results.
        /// </summary>
        public static List<Element> GetDisplayedElements(
            Document doc,
            DisplayMode scope,
            FilterByChoice primaryFilter,
            UIDocument uidoc = null,
            Dictionary<ElementId, List<FailureMessage>> warningMap = null)
        {
            FilteredElementCollector collector = null;

            switch (scope)
            {
                case DisplayMode.ActiveView:
                    // A null uidoc or a document with no active view gives an empty list rather
                    // than falling back to the whole model.
                    var view = uidoc?.ActiveView;
                    if (view == null)
                        return new List<Element>();
                    collector = CollectNonTypeElementsInView(doc, view.Id);
                    break;

                case DisplayMode.CurrentSelection:
                    // The null-conditional chain turns a missing UIDocument or selection into
                    // null, which is treated the same as an empty selection.
                    var selIds = uidoc?.Selection?.GetElementIds()?.ToList();
                    if (selIds == null || selIds.Count == 0)
                        return new List<Element>();
                    // Selection mode bypasses the collector and the category filters;
                    // only elements that could not be resolved are dropped.
                    return selIds.Select(id => ElementLookup.GetElement(doc, id)).Where(e => e != null).ToList();

                // The warning map's keys are the only source here, so primaryFilter is ignored
                // entirely in this mode.
                case DisplayMode.Warnings:
                    if (warningMap == null || warningMap.Count == 0)
                        return new List<Element>();
                    // Warning mode is resolved by pre-scanned ElementIds and returned
                    // without the category filters.
                    return warningMap.Keys.Select(id => ElementLookup.GetElement(doc, id))
                        .Where(e => e != null).ToList();

                default: // the whole model
                    collector = CollectNonTypeElements(doc);
                    break;
            }

            if (collector != null)
                collector = ApplyPrimaryFilter(collector, primaryFilter);

            // ToList runs the Revit query. Category narrowing was already pushed into the
            // collector, so only matching elements are materialized.
            var list = collector?.ToList() ?? new List<Element>();
            if (list.Count == 0) return list;

            // The second pass applies rules a collector cannot express: category type, the
            // exclusion tables and warning membership. For a single-category choice such as Walls,
            // it falls to the default branch of ApplyFilterByChoice.
            list = ApplyFilterByChoice(list, primaryFilter, warningMap);
            if (list.Count == 0) return list;

            // Runs last, so only elements that survived both filters are checked for repeats.
            list = RemoveDuplicateHostedElements(list);

            return list;
        }

        // An element of this category that is listed more than once is kept once; distinct elements
        // sharing a host are all kept.
        private static List<Element> RemoveDuplicateHostedElements(List<Element> list)
        {
            // Keyed by the element's own id: its host id and host value string come from the element
            // itself, so adding them to the key would tell no two listings apart.
            var seenKeys = new HashSet<long>();
            // Capacity is preset to the input count, the largest the result can be.
            var uniqueElements = new List<Element>(list.Count);

            foreach (var el in list)
            {
                // Only elements whose category id equals DedupedCategoryId are tracked; all
                // others, including those with no category, pass straight through.
                if (el?.Category != null && ElementLookup.GetIdValue(el.Category.Id) == DedupedCategoryId)
                {
                    long uniqueKey = ElementLookup.GetIdValue(el.Id);
                    // HashSet.Add returns false for an id already seen, so later listings are
                    // skipped. For example, ids 5, 7, 5 in that category yield 5, 7.
                    if (!seenKeys.Add(uniqueKey))
                        continue;
                }

                // Input order is preserved; the first listing of each element is the one kept.
                uniqueElements.Add(el);
            }

            return uniqueElements;
        }

        /// <summary>Collects the whole model and applies the category choice to it.</summary>
        public static List<Element> GetFilteredElements(Document doc, FilterByChoice filterByChoice)
        {
            // Uses the same two stages as the whole-model branch but with no warning map. So
            // WithWarnings yields an empty list, WithoutWarnings keeps every element that passes
            // IsGoodModelElement, and no deduplication runs.
            return ApplyFilterByChoice(ApplyPrimaryFilter(CollectNonTypeElements(doc), filterByChoice).ToList(), filterByChoice, null);
        }

        private static FilteredElementCollector ApplyPrimaryFilter(FilteredElementCollector collector, FilterByChoice filterByChoice)
        {
            // Single-category choices are looked up first. For example, Doors maps to OST_Doors
            // through OfCategory, and only choices missing from CategoryByChoice reach the switch.
            if (CategoryByChoice.TryGetValue(filterByChoice, out BuiltInCategory category))
                return collector.OfCategory(category);

            switch (filterByChoice)
            {
                case FilterByChoice.MEP:
                    return collector.WherePasses(new ElementMulticategoryFilter(MepCategories));

                case FilterByChoice.Furniture:
                    return collector.WherePasses(new ElementMulticategoryFilter(new List<BuiltInCategory>
                    {
                        BuiltInCategory.OST_Furniture,
                        BuiltInCategory.OST_FurnitureSystems
                    }));

                case FilterByChoice.Structural:
                    return collector.WherePasses(new ElementMulticategoryFilter(StructuralCategories));

                case FilterByChoice.Columns:
                    return collector.WherePasses(new ElementMulticategoryFilter(ColumnCategories));

                case FilterByChoice.CurtainPanels:
                    return collector.WherePasses(new ElementMulticategoryFilter(CurtainPanelCategories));

                // Choices such as All, ModelElements, Annotations and the warning choices leave
                // the collector unnarrowed; their rules run later on the list.
                default:
                    return collector;
            }
        }

        private static List<Element> ApplyFilterByChoice(List<Element> elementList, FilterByChoice filterByChoice, Dictionary<ElementId, List<FailureMessage>> warningMap = null)
        {
            switch (filterByChoice)
            {
                case FilterByChoice.ModelElements:
                    // The pattern "el is Element e" also drops null entries before the category
                    // checks.
                    return elementList.Where(el => el is Element e && e.Category != null && e.Category.CategoryType == CategoryType.Model && IsGoodModelElement(e)).ToList();

                case FilterByChoice.Annotations:
                    return elementList.Where(el => el is Element e && e.Category != null && e.Category.CategoryType == CategoryType.Annotation && IsGoodModelElement(e)).ToList();

                case FilterByChoice.WithWarnings:
                    // Without a map, no element can be known to have warnings, so the result is
                    // empty.
                    if (warningMap == null) return new List<Element>();
                    return elementList.Where(el => el is Element e && IsGoodModelElement(e) && warningMap.ContainsKey(e.Id)).ToList();

                case FilterByChoice.WithoutWarnings:
                    // Without a map, every element that passes IsGoodModelElement counts as
                    // warning-free.
                    if (warningMap == null) return elementList.Where(el => el is Element e && IsGoodModelElement(e)).ToList();
                    return elementList.Where(el => el is Element e && IsGoodModelElement(e) && !warningMap.ContainsKey(e.Id)).ToList();

                case FilterByChoice.All:
                    return elementList.Where(el => el is Element e && IsGoodModelElement(e)).ToList();

                default:
                    // Covers the single-category and multi-category choices. It requires only a
                    // category and excludes curtain panel walls, skipping the name and id
                    // exclusion tables that IsGoodModelElement applies.
                    return elementList.Where(el => el is Element e && e.Category != null && !IsCurtainPanelWall(e)).ToList();
            }
        }


        #region === Categories to Exclude ===
        /// <summary>
        /// Compared against the numeric value of an element's category id in
        /// RemoveDuplicateHostedElements.
        /// </summary>
        private const long DedupedCategoryId = -2000575;

        /// <summary>
        /// Built-in categories that IsCategoryIncluded rejects even when their type is model,
        /// annotation or analytical.
        /// </summary>
        private static readonly HashSet<BuiltInCategory> ExcludedSystemCategories = new HashSet<BuiltInCategory>
        {
            (BuiltInCategory)(-2003101),
            (BuiltInCategory)(-2001271),
            (BuiltInCategory)(-2001272),
            (BuiltInCategory)(-2000045),
            (BuiltInCategory)(-2000552),
            (BuiltInCategory)(-2000700),
            (BuiltInCategory)(-2008163)
        };

        /// <summary>
        /// Matched case-insensitively against Category.Name, both in IsGoodModelElement and again
        /// in IsCategoryIncluded.
        /// </summary>
        private static readonly HashSet<string> ExcludedCategoryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "<Sketch>", "<Room Separator>", "<Space Separator>", "<Area Boundary>",
            "<Center Lines>", "<Center Line>", "<Toposurface Edge>",
            "<Structural Area Reinforcement Cover>"
        };
        #endregion

        #region === Category Checks ===
        /// <summary>
        /// Checks an element by its category; curve elements with a parent
        /// category are judged by that parent.
        /// </summary>
        private static bool IsGoodModelElement(Element el)
        {
            // An element without a category never counts as displayable.
            if (el?.Category == null) return false;

            // Excluded by category name
            if (ExcludedCategoryNames.Contains(el.Category.Name))
                return false;

            // A curve element whose category has a parent is judged by the parent category. Its
            // inclusion then follows the parent's type and ids rather than the subcategory's own.
            if (el is CurveElement && el.Category.Parent != null)
            {
                if (!IsCategoryIncluded(el.Category.Parent)) return false;
            }
            else
            {
                if (!IsCategoryIncluded(el.Category)) return false;
            }

            // Curtain panel walls are left out
            if (IsCurtainPanelWall(el))
                return false;

            return true;
        }

        private static bool IsCurtainPanelWall(Element el)
        {
            // Only Wall instances can match; any other element in the curtain panel category
            // returns false here.
            if (!(el is Wall)) return false;

            var bic = GetBuiltInCategory(el);
            return bic.HasValue && bic.Value == BuiltInCategory.OST_CurtainWallPanels;
        }

        /// <summary>
        /// Model, annotation and analytical categories pass unless excluded by name or id;
        /// internal categories pass only when explicitly allowed.
        /// </summary>
        public static bool IsCategoryIncluded(Category category)
        {
            if (category == null) return false;

            CategoryType type = category.CategoryType;
            // These three category types pass unless listed by name in ExcludedCategoryNames or by
            // id in ExcludedSystemCategories.
            if (type == CategoryType.Model || type == CategoryType.Annotation || type == CategoryType.AnalyticalModel)
            {
                if (ExcludedCategoryNames.Contains(category.Name))
                    return false;

                var bic = GetBuiltInCategory(category.Id);
                if (bic.HasValue && ExcludedSystemCategories.Contains(bic.Value))
                    return false;

                return true;
            }

            // Internal categories are rejected unless their id is in AllowedSystemCategories.
            if (type == CategoryType.Internal)
            {
                var bic = GetBuiltInCategory(category.Id);
                return bic.HasValue && AllowedSystemCategories.Contains(bic.Value);
            }

            // Any other category type is rejected.
            return false;
        }
        #endregion

        /// <summary>
        /// Gets the BuiltInCategory for any Element by its Category.Id.
        /// </summary>
        public static BuiltInCategory? GetBuiltInCategory(Element el)
        {
            if (el?.Category == null)
                return null;
            return GetBuiltInCategory(el.Category.Id);
        }

        /// <summary>Converts an ElementId into a BuiltInCategory-nullable enum.</summary>
        private static BuiltInCategory? GetBuiltInCategory(ElementId catId)
        {
            // A null id yields null, which callers treat as "no built-in category".
            if (catId == null) return null;
            try
            {
                // Casting a number to an enum does not check that it is a defined member, so any
                // id gives a BuiltInCategory value; set lookups on such a value simply miss.
                return (BuiltInCategory)catId.Value;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Internal categories that are still included.</summary>
        private static readonly HashSet<BuiltInCategory> AllowedSystemCategories = new HashSet<BuiltInCategory>
        {
            (BuiltInCategory)(-2001352),
            (BuiltInCategory)(-2000196),
            (BuiltInCategory)(-2000091),
            (BuiltInCategory)(-2006050),
            (BuiltInCategory)(-2000127),
            (BuiltInCategory)(-2000128)
        };

        /// <summary>
        /// Categories passed to one multicategory filter when MEP is chosen.
        /// </summary>
        private static readonly IList<BuiltInCategory> MepCategories = new List<BuiltInCategory>
        {
            BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_ElectricalEquipment,
            BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_DuctTerminal,
            BuiltInCategory.OST_ElectricalFixtures,
            BuiltInCategory.OST_LightingFixtures,
            BuiltInCategory.OST_Sprinklers,
            BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_DuctAccessory,
            BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_FlexDuctCurves,
            BuiltInCategory.OST_FlexPipeCurves,
            BuiltInCategory.OST_CableTrayFitting,
            BuiltInCategory.OST_ConduitFitting,
            BuiltInCategory.OST_Wire
        };

        /// <summary>
        /// Choices that map to exactly one category. ApplyPrimaryFilter checks this table before
        /// its switch, so a choice listed here never reaches the switch.
        /// </summary>
        private static readonly Dictionary<FilterByChoice, BuiltInCategory> CategoryByChoice = new Dictionary<FilterByChoice, BuiltInCategory>
        {
            { FilterByChoice.Walls, BuiltInCategory.OST_Walls },
            { FilterByChoice.Doors, BuiltInCategory.OST_Doors },
            { FilterByChoice.Windows, BuiltInCategory.OST_Windows },
            { FilterByChoice.Floors, BuiltInCategory.OST_Floors },
            { FilterByChoice.Ceilings, BuiltInCategory.OST_Ceilings },
            { FilterByChoice.Roofs, BuiltInCategory.OST_Roofs },
            { FilterByChoice.Stairs, BuiltInCategory.OST_Stairs },
            { FilterByChoice.Railings, BuiltInCategory.OST_StairsRailing },
            { FilterByChoice.GenericModels, BuiltInCategory.OST_GenericModel },
            { FilterByChoice.Rooms, BuiltInCategory.OST_Rooms },
            { FilterByChoice.Areas, BuiltInCategory.OST_Areas }
        };

        /// <summary>
        /// Categories collected together for the Structural choice through one multicategory
        /// filter.
        /// </summary>
        private static readonly IList<BuiltInCategory> StructuralCategories = new List<BuiltInCategory>
        {
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_StructuralFoundation,
            (BuiltInCategory)(-2009030),
            (BuiltInCategory)(-2001354),
            BuiltInCategory.OST_StructuralTruss,
            BuiltInCategory.OST_Rebar,
            (BuiltInCategory)(-2009017),
            (BuiltInCategory)(-2009016)
        };

        /// <summary>
        /// The Columns choice collects both the OST_Columns and OST_StructuralColumns categories.
        /// </summary>
        private static readonly IList<BuiltInCategory> ColumnCategories = new List<BuiltInCategory>
        {
            BuiltInCategory.OST_Columns,
            BuiltInCategory.OST_StructuralColumns
        };

        /// <summary>
        /// Categories collected together for the CurtainPanels choice through one multicategory
        /// filter.
        /// </summary>
        private static readonly IList<BuiltInCategory> CurtainPanelCategories = new List<BuiltInCategory>
        {
            BuiltInCategory.OST_CurtainWallPanels,
            BuiltInCategory.OST_CurtainWallMullions
        };
    }
}
