// Stand-in for Revit's API, written from this project's calls; not Autodesk code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// One undoable change. Commit runs the failures preprocessor over the warnings posted inside it, then
    /// raises DocumentChanged; RollBack (or disposing it unfinished) undoes every change and raises nothing.
    /// </summary>
    public class Transaction : IDisposable
    {
        private readonly Document _document;
        private FailureHandlingOptions _options = new FailureHandlingOptions();
        private bool _started;
        private bool _ended;

        public Transaction(Document document, string name)
        {
            // The name is ignored here; Revit's Start throws when the transaction has no valid
            // name.
            _document = document;
        }

        internal List<ElementId> Added { get; } = new List<ElementId>();

        internal List<ElementId> Deleted { get; } = new List<ElementId>();

        internal List<FailureMessage> Warnings { get; } = new List<FailureMessage>();

        internal List<Action> Undo { get; } = new List<Action>();

        public void Start()
        {
            if (_started) throw new InvalidOperationException("The transaction has already been started.");
            if (!_document.IsValidObject || _document.OpenTransaction != null)
                throw new InvalidOperationException("Starting a new transaction is not permitted.");
            _started = true;
            _document.OpenTransaction = this;
        }

        /// <summary>
        /// Returns nothing here, while Revit's Commit returns a TransactionStatus.
        /// </summary>
        public void Commit()
        {
            End();
            IFailuresPreprocessor preprocessor = _options.Preprocessor;
            if (preprocessor != null && Warnings.Count > 0)
                preprocessor.PreprocessFailures(new FailuresAccessor(_document, Warnings));
            var added = Added.Where(id => !Deleted.Contains(id)).ToList();
            var deleted = Deleted.Where(id => !Added.Contains(id)).ToList();
            _document.Application.OnDocumentChanged(new Events.DocumentChangedEventArgs(_document, added, deleted, UndoOperation.TransactionCommitted));
        }

        public void RollBack()
        {
            End();
            for (int i = Undo.Count - 1; i >= 0; i--) Undo[i]();
        }

        public FailureHandlingOptions GetFailureHandlingOptions() => _options;

        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options;

        public void Dispose()
        {
            if (_started && !_ended) RollBack();
        }

        private void End()
        {
            if (!_started || _ended) throw new InvalidOperationException("The transaction has not been started or has already ended.");
            _ended = true;
            _document.OpenTransaction = null;
        }
    }

    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor { get; private set; }

        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor)
        {
            Preprocessor = preprocessor;
            return this;
        }
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    /// <summary>The warnings posted inside a committing transaction.</summary>
    public class FailuresAccessor
    {
        private readonly Document _document;
        private readonly List<FailureMessage> _warnings;

        internal FailuresAccessor(Document document, List<FailureMessage> warnings)
        {
            _document = document;
            _warnings = warnings;
        }

        public void DeleteAllWarnings()
        {
            _warnings.ForEach(_document.RemoveWarning);
            _warnings.Clear();
        }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentChangedEventArgs : EventArgs
    {
        private readonly Document _document;
        private readonly List<ElementId> _added;
        private readonly List<ElementId> _deleted;

        internal DocumentChangedEventArgs(Document document, List<ElementId> added, List<ElementId> deleted, UndoOperation operation)
        {
            _document = document;
            _added = added;
            _deleted = deleted;
            Operation = operation;
        }

        public UndoOperation Operation { get; }

        public Document GetDocument() => _document;

        public ICollection<ElementId> GetAddedElementIds() => _added.ToList();

        public ICollection<ElementId> GetDeletedElementIds() => _deleted.ToList();
    }

    public class DocumentClosingEventArgs : EventArgs
    {
        internal DocumentClosingEventArgs(Document document) { Document = document; }

        public Document Document { get; }
    }
}
