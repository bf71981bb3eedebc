// Stand-in for Revit's API, written from this project's calls; not Autodesk code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Elements of a document, of a view, or of given ids, narrowed by the filters applied.</summary>
    public class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private readonly IEnumerable<Element> _source;
        private readonly List<Func<Element, bool>> _filters = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document)
        {
            _source = document.Elements;
        }

        public FilteredElementCollector(Document document, ElementId viewId)
        {
            var view = document.GetElement(viewId) as View ?? throw new ArgumentException("viewId is not a view.", nameof(viewId));
            _source = document.Elements.Where(view.Shows);
        }

        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
        {
            if (elementIds == null || elementIds.Count == 0) throw new ArgumentException("The input elementIds is empty.", nameof(elementIds));
            var ids = new HashSet<ElementId>(elementIds);
            _source = document.Elements.Where(e => ids.Contains(e.Id));
        }

        public FilteredElementCollector WhereElementIsNotElementType() => Add(e => !(e is ElementType));

        /// <summary>
        /// Any type is accepted here, and an element passes when it is an instance of the type or
        /// of a subclass. Revit's OfClass throws ArgumentException for some API-only classes, such
        /// as Area, that have no class of their own in Revit's native model.
        /// </summary>
        public FilteredElementCollector OfClass(Type type) => Add(type.IsInstanceOfType);

        public FilteredElementCollector OfCategory(BuiltInCategory category) => OfCategoryId(new ElementId((long)category));

        public FilteredElementCollector OfCategoryId(ElementId categoryId) => Add(e => e.Category != null && e.Category.Id == categoryId);

        public FilteredElementCollector WherePasses(ElementFilter filter) => Add(filter.Passes);

        public ICollection<ElementId> ToElementIds() => this.Select(e => e.Id).ToList();

        public IEnumerator<Element> GetEnumerator()
        {
            if (_filters.Count == 0) throw new InvalidOperationException("The collector does not have a filter applied.");
            return _source.Where(e => _filters.All(f => f(e))).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() { }

        private FilteredElementCollector Add(Func<Element, bool> filter)
        {
            _filters.Add(filter);
            return this;
        }
    }

    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element element);
    }

    /// <summary>Passes elements of any of the given categories.</summary>
    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<long> _categoryIds;

        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories)
        {
            _categoryIds = new HashSet<long>(categories.Select(c => (long)c));
        }

        internal override bool Passes(Element element) => element.Category != null && _categoryIds.Contains(element.Category.Id.Value);
    }

    /// <summary>The document's worksets of one kind.</summary>
    public class FilteredWorksetCollector : IEnumerable<Workset>, IDisposable
    {
        private readonly Document _document;
        private WorksetKind? _kind;

        public FilteredWorksetCollector(Document document)
        {
            _document = document;
        }

        public FilteredWorksetCollector OfKind(WorksetKind kind)
        {
            _kind = kind;
            return this;
        }

        public IEnumerator<Workset> GetEnumerator() =>
            _document.Worksets.Where(w => _kind == null || w.Kind == _kind).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() { }
    }
}
