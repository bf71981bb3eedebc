// Stand-in for Revit's API, written from this project's calls; not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A view: hidden categories and elements, and a temporary isolation.</summary>
    public class View : Element
    {
        private readonly HashSet<ElementId> _hiddenCategoryIds = new HashSet<ElementId>();

        public ViewType ViewType { get; set; }

        public bool IsTemplate { get; set; }

        public bool CanBePrinted { get; set; } = true;

        public int Scale { get; set; } = 100;

        internal HashSet<ElementId> HiddenIds { get; } = new HashSet<ElementId>();

        /// <summary>The isolated ids while a temporary isolation is on, else null.</summary>
        internal HashSet<ElementId> IsolatedIds { get; private set; }

        public bool GetCategoryHidden(ElementId categoryId) => _hiddenCategoryIds.Contains(categoryId);

        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            if (hide) _hiddenCategoryIds.Add(categoryId);
            else _hiddenCategoryIds.Remove(categoryId);
        }

        public void HideElements(ICollection<ElementId> elementIds) => HiddenIds.UnionWith(elementIds);

        public void IsolateElementsTemporary(ICollection<ElementId> elementIds) => IsolatedIds = new HashSet<ElementId>(elementIds);

        public bool IsTemporaryHideIsolateActive() => IsolatedIds != null;

        public void DisableTemporaryViewMode(TemporaryViewMode mode)
        {
            if (mode == TemporaryViewMode.TemporaryHideIsolate) IsolatedIds = null;
        }

        /// <summary>
        /// What the view displays: model elements (a plan: those on its level; a sheet: none), its own
        /// view-specific elements, less hidden categories and elements; while isolating, only the isolated ones.
        /// </summary>
        internal bool Shows(Element element)
        {
            if (element.Category == null || HiddenIds.Contains(element.Id) || GetCategoryHidden(element.Category.Id)) return false;
            if (IsolatedIds != null && !IsolatedIds.Contains(element.Id)) return false;
            if (element.ViewSpecific) return element.OwnerViewId == Id;
            if (this is ViewSheet || element is View || element is Level || element is ElementType || element.Category.CategoryType != CategoryType.Model) return false;
            return !(this is ViewPlan plan) || (plan.GenLevel != null && element.LevelId == plan.GenLevel.Id);
        }
    }

    public class ViewPlan : View
    {
        public ViewPlan() { ViewType = ViewType.FloorPlan; }

        public Level GenLevel { get; set; }

        public AreaScheme AreaScheme { get; set; }
    }

    public class ViewSheet : View
    {
        public ViewSheet() { ViewType = ViewType.DrawingSheet; }

        public string SheetNumber { get; set; } = string.Empty;
    }

    public class ViewSchedule : View
    {
        public ViewSchedule() { ViewType = ViewType.Schedule; }
    }
}
