// Stand-in for Revit's API, written from this project's calls; not Autodesk code.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace Autodesk.Revit.DB
{
    public class ElementSet { }

    public class CategorySet { }
}

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1
    }

    /// <summary>The UI side of a session; its active document and events are the Application's.</summary>
    public class UIApplication
    {
        public UIApplication(RevitApplication application)
        {
            Application = application;
            LastCreated = this;
        }

        internal static UIApplication LastCreated { get; private set; }

        public RevitApplication Application { get; }

        public UIDocument ActiveUIDocument => Application.ActiveUIDocument;

        /// <summary>
        /// Always zero here, where Revit gives the handle of its main window.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;

        public event EventHandler<IdlingEventArgs> Idling
        {
            add => Application.Idling += value;
            remove => Application.Idling -= value;
        }

        public event EventHandler<ViewActivatedEventArgs> ViewActivated
        {
            add => Application.ViewActivated += value;
            remove => Application.ViewActivated -= value;
        }
    }

    /// <summary>What an add-in's application entry gets at startup and shutdown.</summary>
    public class UIControlledApplication
    {
        /// <summary>
        /// The application argument is dropped, so this stub exposes none of the members Revit's
        /// UIControlledApplication has.
        /// </summary>
        public UIControlledApplication(RevitApplication application) { }
    }

    /// <summary>A document as the UI shows it: its selection and active view.</summary>
    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
            Selection = new Selection.Selection(document);
        }

        public Document Document { get; }

        public Selection.Selection Selection { get; }

        /// <summary>Setting it raises ViewActivated with the previous and the current view.</summary>
        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                View previous = Document.ActiveView;
                Document.ActiveView = value;
                Document.Application.OnViewActivated(new ViewActivatedEventArgs(Document, previous, value));
            }
        }

        /// <summary>Stand-in extra: the ids the last ShowElements call was asked to show.</summary>
        public ICollection<ElementId> ShownElementIds { get; private set; } = new List<ElementId>();

        /// <summary>
        /// Only the ids are recorded; no view is zoomed or changed, unlike Revit's ShowElements.
        /// </summary>
        public void ShowElements(ICollection<ElementId> elementIds) => ShownElementIds = elementIds.ToList();
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);

        Result OnShutdown(UIControlledApplication application);
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }

        public UIApplication Application { get; }
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);

        string GetName();
    }

    /// <summary>
    /// Raise runs the handler at once, on the calling thread (Revit runs it when idle); once disposed, it does nothing.
    /// </summary>
    public class ExternalEvent
    {
        private readonly IExternalEventHandler _handler;
        private readonly UIApplication _application;
        private bool _disposed;

        private ExternalEvent(IExternalEventHandler handler, UIApplication application)
        {
            _handler = handler;
            _application = application;
        }

        /// <summary>
        /// The handler is bound to the most recently constructed UIApplication, or to null if none
        /// has been made yet; Revit passes its own session's UIApplication.
        /// </summary>
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler, UIApplication.LastCreated);

        /// <summary>
        /// Returns nothing here, where Revit's Raise returns an ExternalEventRequest telling
        /// whether the request was accepted.
        /// </summary>
        public void Raise()
        {
            if (!_disposed) _handler.Execute(_application);
        }

        public void Dispose() => _disposed = true;
    }

    public enum TaskDialogIcon
    {
        TaskDialogIconNone,
        TaskDialogIconWarning,
        TaskDialogIconError
    }

    /// <summary>Writes the dialog's text to standard output.</summary>
    public class TaskDialog
    {
        private readonly string _title;

        public TaskDialog(string title) { _title = title; }

        public string MainInstruction { get; set; }

        public string MainContent { get; set; }

        public TaskDialogIcon MainIcon { get; set; }

        /// <summary>
        /// Returns nothing, unlike Revit's Show, which returns the TaskDialogResult of the button
        /// pressed.
        /// </summary>
        public void Show() => Console.WriteLine($"[{_title}] {MainIcon}: {MainInstruction} {MainContent}");

        public static void Show(string title, string mainInstruction) => Console.WriteLine($"[{title}] {mainInstruction}");
    }
}

namespace Autodesk.Revit.UI.Selection
{
    /// <summary>The document's selection, shared by every UIDocument over it.</summary>
    public class Selection
    {
        private readonly Document _document;

        internal Selection(Document document) { _document = document; }

        /// <summary>Stand-in extra: the references the last SetReferences call was given.</summary>
        public IList<Reference> References { get; private set; } = new List<Reference>();

        public ICollection<ElementId> GetElementIds() => _document.SelectedIds.ToList();

        public void SetElementIds(ICollection<ElementId> elementIds) => _document.SelectedIds = elementIds.ToList();

        public void SetReferences(IList<Reference> references)
        {
            References = references.ToList();
            _document.SelectedIds = references.Select(r => r.ElementId).ToList();
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs
    {
        internal IdlingEventArgs() { }
    }

    public class ViewActivatedEventArgs : EventArgs
    {
        internal ViewActivatedEventArgs(Document document, View previous, View current)
        {
            Document = document;
            PreviousActiveView = previous;
            CurrentActiveView = current;
        }

        public Document Document { get; }

        public View PreviousActiveView { get; }

        public View CurrentActiveView { get; }
    }
}
