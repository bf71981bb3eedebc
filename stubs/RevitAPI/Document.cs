// Stand-in for Revit's API, written from this project's calls; not Autodesk code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>The host session: documents, the active UI document and the session's events.</summary>
    public class Application
    {
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;

        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;

        internal event EventHandler<IdlingEventArgs> Idling;

        internal event EventHandler<ViewActivatedEventArgs> ViewActivated;

        /// <summary>What every UIApplication over this Application sees as active.</summary>
        public UIDocument ActiveUIDocument { get; set; }

        public Document NewDocument(string title, string pathName = "") => new Document(this, title, pathName);

        /// <summary>The host is idle: raises Idling.</summary>
        public void RaiseIdling() => Idling?.Invoke(new UIApplication(this), new IdlingEventArgs());

        internal void OnDocumentChanged(DocumentChangedEventArgs e) => DocumentChanged?.Invoke(this, e);

        internal void OnDocumentClosing(DocumentClosingEventArgs e) => DocumentClosing?.Invoke(this, e);

        internal void OnViewActivated(ViewActivatedEventArgs e) => ViewActivated?.Invoke(new UIApplication(this), e);
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>An in-memory model: elements by id, categories, worksets and warnings.</summary>
    public class Document
    {
        private readonly SortedDictionary<long, Element> _elements = new SortedDictionary<long, Element>();
        private readonly List<FailureMessage> _warnings = new List<FailureMessage>();
        private readonly List<Workset> _worksets = new List<Workset>();
        private long _nextId = 1;

        internal Document(ApplicationServices.Application application, string title, string pathName)
        {
            Application = application;
            Title = title;
            PathName = pathName ?? string.Empty;
        }

        public ApplicationServices.Application Application { get; }

        public string Title { get; }

        public string PathName { get; }

        /// <summary>False once the document is closed.</summary>
        public bool IsValidObject { get; private set; } = true;

        public View ActiveView { get; set; }

        public bool IsWorkshared => _worksets.Count > 0;

        public Settings Settings { get; } = new Settings();

        internal Transaction OpenTransaction { get; set; }

        internal List<ElementId> SelectedIds { get; set; } = new List<ElementId>();

        internal IEnumerable<Element> Elements => _elements.Values;

        internal IEnumerable<Workset> Worksets => _worksets;

        public Element GetElement(ElementId id)
        {
            if (id == null) throw new ArgumentNullException(nameof(id));
            return _elements.TryGetValue(id.Value, out Element element) ? element : null;
        }

        public IList<FailureMessage> GetWarnings() => _warnings.ToList();

        public WorksetTable GetWorksetTable() => new WorksetTable(_worksets);

        /// <summary>Deletes the elements, those hosted on them and those owned by a deleted view; returns every id deleted.</summary>
        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            Transaction transaction = RequireTransaction();
            var doomed = new List<Element>();
            foreach (ElementId id in elementIds)
            {
                Element element = GetElement(id) ?? throw new ArgumentException("Element " + id + " does not exist in the document.");
                if (!doomed.Contains(element)) doomed.Add(element);
            }
            // Only elements owned by a deleted view, or whose HOST_ID_PARAM names a deleted
            // element, are pulled in here. Revit also deletes other dependent elements, such as
            // the tags of deleted elements.
            for (int i = 0; i < doomed.Count; i++)
            {
                ElementId id = doomed[i].Id;
                doomed.AddRange(_elements.Values.Where(e => !doomed.Contains(e) &&
                    (e.OwnerViewId == id || e.get_Parameter(BuiltInParameter.HOST_ID_PARAM)?.AsElementId() == id)).ToList());
            }
            foreach (Element element in doomed)
            {
                _elements.Remove(element.Id.Value);
                transaction.Deleted.Add(element.Id);
                transaction.Undo.Add(() => _elements[element.Id.Value] = element);
            }
            List<ElementId> ids = doomed.Select(e => e.Id).ToList();
            SelectedIds = SelectedIds.Where(id => !ids.Contains(id)).ToList();
            return ids;
        }

        /// <summary>Host side: adds a category, listed in Settings.Categories when it has no parent.</summary>
        public Category AddCategory(BuiltInCategory id, string name, CategoryType type = CategoryType.Model, Category parent = null)
        {
            var category = new Category(new ElementId((long)id), name, type, parent);
            Settings.Categories.Items.Add(category);
            return category;
        }

        /// <summary>Host side: gives the element the next free id and binds it to this document.</summary>
        public T AddElement<T>(T element) where T : Element
        {
            element.Id = new ElementId(_nextId++);
            element.Document = this;
            _elements[element.Id.Value] = element;
            if (OpenTransaction != null)
            {
                OpenTransaction.Added.Add(element.Id);
                OpenTransaction.Undo.Add(() => _elements.Remove(element.Id.Value));
            }
            return element;
        }

        /// <summary>Host side: posts a warning on the given elements.</summary>
        public FailureMessage AddWarning(string description, params ElementId[] failingElementIds)
        {
            var warning = new FailureMessage(description, failingElementIds);
            _warnings.Add(warning);
            if (OpenTransaction != null)
            {
                OpenTransaction.Warnings.Add(warning);
                OpenTransaction.Undo.Add(() => _warnings.Remove(warning));
            }
            return warning;
        }

        internal void RemoveWarning(FailureMessage warning) => _warnings.Remove(warning);

        /// <summary>Host side: adds a user workset; the document becomes workshared.</summary>
        public Workset AddWorkset(string name)
        {
            var workset = new Workset(new WorksetId(_worksets.Count + 1), name);
            _worksets.Add(workset);
            return workset;
        }

        /// <summary>Host side: raises DocumentClosing, then the document becomes invalid.</summary>
        public void Close()
        {
            // Here only DocumentClosing is raised, nothing is saved and any document may close.
            // Revit's Close() saves a modified document, raises DocumentClosed afterwards and
            // refuses to close the active document.
            Application.OnDocumentClosing(new DocumentClosingEventArgs(this));
            IsValidObject = false;
        }

        internal Transaction RequireTransaction() =>
            OpenTransaction ?? throw new InvalidOperationException("Modification of the document is forbidden outside a transaction.");
    }

    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    /// <summary>The document's top-level categories.</summary>
    public class Categories : IEnumerable
    {
        internal List<Category> Items { get; } = new List<Category>();

        public IEnumerator GetEnumerator() => Items.Where(c => c.Parent == null).GetEnumerator();
    }

    public class Category
    {
        internal Category(ElementId id, string name, CategoryType type, Category parent)
        {
            Id = id;
            Name = name;
            CategoryType = type;
            Parent = parent;
        }

        public ElementId Id { get; }

        public string Name { get; }

        public CategoryType CategoryType { get; }

        public Category Parent { get; }
    }

    public class Workset
    {
        internal Workset(WorksetId id, string name)
        {
            Id = id;
            Name = name;
        }

        public WorksetId Id { get; }

        public string Name { get; }

        /// <summary>
        /// Every workset here reports the user kind. Revit documents also hold family, view and
        /// standards worksets, which OfKind(WorksetKind.UserWorkset) leaves out.
        /// </summary>
        public WorksetKind Kind => WorksetKind.UserWorkset;
    }

    public class WorksetTable
    {
        private readonly List<Workset> _worksets;

        internal WorksetTable(List<Workset> worksets) { _worksets = worksets; }

        public Workset GetWorkset(WorksetId id) => _worksets.FirstOrDefault(w => w.Id == id);
    }

    /// <summary>A warning posted on some elements.</summary>
    public class FailureMessage
    {
        private readonly string _description;
        private readonly List<ElementId> _failingElementIds;

        internal FailureMessage(string description, IEnumerable<ElementId> failingElementIds)
        {
            _description = description;
            _failingElementIds = failingElementIds.ToList();
        }

        public string GetDescriptionText() => _description;

        public ICollection<ElementId> GetFailingElements() => _failingElementIds.ToList();
    }
}
