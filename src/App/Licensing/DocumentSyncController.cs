/*
 * Ties one Revit document to callers that work outside the API context. It subscribes to the
 * host's document-changed, document-closing, idling and view-activated events, keeps only events
 * for its own document, and forwards them to four subscriber delegates that callers add and remove
 * without locks. Caller requests to select, show, isolate, delete or set parameters are queued as
 * lambdas on a shared handler, then run when the external event is raised. Selection changes are
 * found by polling in Idling against the last set of id values seen. A single stop flag halts
 * every path, and the next Idling tick detaches the handlers and disposes the external event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Messages = Localization.Messages;

namespace App.Licensing
{
    /// <summary>
    /// An instance stays bound to the document given to its constructor; once the stop flag is set
    /// nothing clears it, so a stopped controller cannot be restarted.
    /// </summary>
    public class DocumentSyncController
    {
        /// <summary>
        /// Raised after every queued request so the handler's actions run in the API context;
        /// disposed only from OnIdling after the controller has stopped.
        /// </summary>
        private readonly ExternalEvent externalEvent;
        /// <summary>
        /// Each public request method hands its work to this handler through QueueAction; the
        /// external event in the field above is created over it in the constructor.
        /// </summary>
        private readonly ActionEventHandler actionHandler;
        private readonly Document document;
        private readonly UIDocument uiDocument;
        private readonly UIApplication uiApplication;
        /// <summary>
        /// Set by Dispose, by the closing of a matching document, by an invalid document seen in
        /// Idling, or by the third idling error; every handler and queued action checks it first.
        /// </summary>
        private bool isDisposed;
        /// <summary>
        /// These four subscriber delegates are changed only through the compare-and-swap Add/Remove
        /// pairs below, and Dispose sets them to null.
        /// </summary>
        private Action elementsChanged;
        private Action<ICollection<ElementId>> selectionChanged;
        private Action viewActivated;
        private Action documentClosing;
        /// <summary>
        /// Never reset, so the limit counts failures over the controller's whole life, not only
        /// failures in a row.
        /// </summary>
        private int idlingErrorCount;
        private const int MaxIdlingErrors = 3;
        /// <summary>
        /// Path and title are read once at construction and used only by DoesDocumentMatch as
        /// fallbacks; an empty value turns that fallback off.
        /// </summary>
        private readonly string documentPath;
        private readonly string documentTitle;

        /// <summary>
        /// Lock-free add: it reads the field, builds a combined delegate, and stores it only if the
        /// field still holds the value it read; otherwise it retries with the value another thread
        /// stored. Adding the same handler twice makes it run twice per event.
        /// </summary>
        public void AddElementsChanged(Action handler)
        {
            Action current = elementsChanged;
            Action expected;
            do
            {
                expected = current;
                Action updated = (Action)Delegate.Combine(expected, handler);
                current = Interlocked.CompareExchange(ref elementsChanged, updated, expected);
            }
            while ((object)current != expected);
        }

        /// <summary>
        /// Delegate.Remove drops the last occurrence of the handler; if the handler was never
        /// added, it returns the same instance, the swap stores it unchanged, and the loop ends.
        /// Removing the only handler leaves the field null.
        /// </summary>
        public void RemoveElementsChanged(Action handler)
        {
            Action current = elementsChanged;
            Action expected;
            do
            {
                expected = current;
                Action updated = (Action)Delegate.Remove(expected, handler);
                current = Interlocked.CompareExchange(ref elementsChanged, updated, expected);
            }
            while ((object)current != expected);
        }

        /// <summary>
        /// Same swap loop as AddElementsChanged, for subscribers that receive the polled selection
        /// ids.
        /// </summary>
        public void AddSelectionChanged(Action<ICollection<ElementId>> handler)
        {
            Action<ICollection<ElementId>> current = selectionChanged;
            Action<ICollection<ElementId>> expected;
            do
            {
                expected = current;
                Action<ICollection<ElementId>> updated = (Action<ICollection<ElementId>>)Delegate.Combine(expected, handler);
                current = Interlocked.CompareExchange(ref selectionChanged, updated, expected);
            }
            while ((object)current != expected);
        }

        /// <summary>
        /// Same swap loop as RemoveElementsChanged, for the selection subscribers.
        /// </summary>
        public void RemoveSelectionChanged(Action<ICollection<ElementId>> handler)
        {
            Action<ICollection<ElementId>> current = selectionChanged;
            Action<ICollection<ElementId>> expected;
            do
            {
                expected = current;
                Action<ICollection<ElementId>> updated = (Action<ICollection<ElementId>>)Delegate.Remove(expected, handler);
                current = Interlocked.CompareExchange(ref selectionChanged, updated, expected);
            }
            while ((object)current != expected);
        }

        /// <summary>
        /// Same swap loop as AddElementsChanged, for subscribers told that a view of this document
        /// was activated.
        /// </summary>
        public void AddViewActivated(Action handler)
        {
            Action current = viewActivated;
            Action expected;
            do
            {
                expected = current;
                Action updated = (Action)Delegate.Combine(expected, handler);
                current = Interlocked.CompareExchange(ref viewActivated, updated, expected);
            }
            while ((object)current != expected);
        }

        /// <summary>
        /// Same swap loop as RemoveElementsChanged, for the view-activated subscribers.
        /// </summary>
        public void RemoveViewActivated(Action handler)
        {
            Action current = viewActivated;
            Action expected;
            do
            {
                expected = current;
                Action updated = (Action)Delegate.Remove(expected, handler);
                current = Interlocked.CompareExchange(ref viewActivated, updated, expected);
            }
            while ((object)current != expected);
        }

        /// <summary>
        /// Same swap loop as AddElementsChanged, for subscribers told that the matching document is
        /// closing.
        /// </summary>
        public void AddDocumentClosing(Action handler)
        {
            Action current = documentClosing;
            Action expected;
            do
            {
                expected = current;
                Action updated = (Action)Delegate.Combine(expected, handler);
                current = Interlocked.CompareExchange(ref documentClosing, updated, expected);
            }
            while ((object)current != expected);
        }

        /// <summary>
        /// Same swap loop as RemoveElementsChanged, for the closing subscribers.
        /// </summary>
        public void RemoveDocumentClosing(Action handler)
        {
            Action current = documentClosing;
            Action expected;
            do
            {
                expected = current;
                Action updated = (Action)Delegate.Remove(expected, handler);
                current = Interlocked.CompareExchange(ref documentClosing, updated, expected);
            }
            while ((object)current != expected);
        }

        /// <summary>
        /// Starts empty, so an empty first selection raises nothing and a non-empty one raises a
        /// single notification.
        /// </summary>
        private HashSet<long> lastSelection = new HashSet<long>();

        /// <summary>
        /// The path and title are captured before any event is hooked, so DoesDocumentMatch can
        /// already use them when the first event arrives. A null doc throws at doc.Application. The
        /// four subscriptions stay until an Idling tick finds the controller stopped.
        /// </summary>
        public DocumentSyncController(Document doc, UIDocument uidoc)
        {
            document = doc;
            uiDocument = uidoc;
            uiApplication = new UIApplication(doc.Application);
            documentPath = GetDocumentPathSafe(doc);
            documentTitle = GetDocumentTitleSafe(doc);
            actionHandler = new ActionEventHandler();
            externalEvent = ExternalEvent.Create(actionHandler);
            uiApplication.Application.DocumentChanged += OnDocumentChanged;
            uiApplication.Application.DocumentClosing += OnDocumentClosing;
            uiApplication.Idling += OnIdling;
            uiApplication.ViewActivated += OnViewActivated;
        }

        /// <summary>
        /// Returns an empty string for a null document or when reading PathName throws; the title
        /// reader below follows the same rule.
        /// </summary>
        private static string GetDocumentPathSafe(Document document)
        {
            try
            {
                return document?.PathName ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string GetDocumentTitleSafe(Document document)
        {
            try
            {
                return document?.Title ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Checks, in order, the same object, then an equal stored path, then an equal stored
        /// title. Two different open documents that share a title therefore match. If reading
        /// PathName throws, the title check is skipped as well and the result is false.
        /// </summary>
        private bool DoesDocumentMatch(Document document)
        {
            if (document == null) return false;

            if (document == this.document) return true;

            try
            {
                if (!string.IsNullOrEmpty(documentPath) && document.PathName == documentPath) return true;
                if (!string.IsNullOrEmpty(documentTitle) && document.Title == documentTitle) return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Only a matching document stops the controller; closings of other documents pass through
        /// untouched.
        /// </summary>
        private void OnDocumentClosing(object sender, DocumentClosingEventArgs e)
        {
            try
            {
                if (isDisposed) return;

                var document = e.Document;
                if (!DoesDocumentMatch(document)) return; // Ignore unrelated documents

                Logger.LogInfo(Messages.DM());

                // The flag is set before the closing subscribers run, so any request they make is
                // turned away at once. The handlers themselves are detached on the next Idling
                // tick.
                isDisposed = true;

                var closingHandler = documentClosing;
                if (closingHandler != null)
                {
                    try
                    {
                        closingHandler();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(Messages.Dm(), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // The error log is wrapped again so that a failure while logging cannot escape
                // into the host's event dispatch.
                try { Logger.Error(Messages.DN(), ex); } catch { }
            }
        }

        /// <summary>
        /// Subscribers receive no arguments; they learn only that a view of this document became
        /// active.
        /// </summary>
        private void OnViewActivated(object sender, ViewActivatedEventArgs e)
        {
            try
            {
                if (isDisposed) return;

                if (document == null || !document.IsValidObject) return;

                var view = e.CurrentActiveView;
                if (view == null) return;

                // Matches by title alone rather than through DoesDocumentMatch, so a view of
                // another document with the same title also passes.
                if (view.Document == null || view.Document.Title != document.Title) return; // Not our doc

                // Helpful debug: record previous and current view names
                try
                {
                    // Building and logging the view names is kept in its own try, so a failure
                    // there does not stop the notification below.
                    var prevName = string.Empty;
                    if (e.PreviousActiveView != null)
                    {
                        prevName = Messages.Dn() + GetViewName(e.PreviousActiveView) + Messages.DO();
                    }
                    var msg = Messages.Do() + GetViewName(view);
                    Logger.LogInfo(Messages.DP() + prevName + msg);
                }
                catch { }

                viewActivated?.Invoke();
            }
            catch (Exception ex)
            {
                Logger.Error(Messages.Dp(), ex);
            }
        }

        /// <summary>
        /// Sheets are named by sheet number, a separator and the sheet name; every other view is
        /// named by its Name alone.
        /// </summary>
        private static string GetViewName(View view)
        {
            if (view == null) return string.Empty;
            if (view is ViewSheet sheet)
            {
                return sheet.SheetNumber + Messages.DQ() + sheet.Name;
            }
            return view.Name;
        }

        /// <summary>
        /// Runs on every idle tick while subscribed. The stop branch removes the Idling handler
        /// itself, so the detach and the Dispose run only once.
        /// </summary>
        private void OnIdling(object sender, IdlingEventArgs e)
        {
            if (isDisposed)
            {
                // Idling runs in the host's API context, so a stopped controller releases its
                // host event subscriptions and the external event here, on the next tick.
                uiApplication.Application.DocumentChanged -= OnDocumentChanged;
                uiApplication.Application.DocumentClosing -= OnDocumentClosing;
                uiApplication.Idling -= OnIdling;
                uiApplication.ViewActivated -= OnViewActivated;
                externalEvent.Dispose();
                return;
            }
            // With no UI document the selection is never polled, but the detach branch above still
            // runs once the controller is stopped.
            if (uiDocument == null) return;

            try
            {
                // Ensure associated document still valid
                if (document == null || !document.IsValidObject)
                {
                    isDisposed = true;
                    return;
                }
            }
            catch
            {
                isDisposed = true;
                return;
            }

            try
            {
                // Choose the UI document to read from: prefer active if it matches the stored document
                var chosenUiDoc = uiDocument;
                ICollection<ElementId> selectionIds;
                HashSet<long> current;

                // Polling goes on only when the active UI document belongs to this controller, so
                // in practice chosenUiDoc is always the active one. Failures here return quietly
                // and do not count toward the error limit.
                try
                {
                    var active = uiApplication.ActiveUIDocument;
                    if (active != null && active.Document != null && active.Document.IsValidObject && DoesDocumentMatch(active.Document))
                    {
                        chosenUiDoc = active;
                    }
                    else if (active == null || active.Document == null || !active.Document.IsValidObject || !DoesDocumentMatch(active.Document))
                    {
                        // active document is not ours -> ignore
                        return;
                    }
                }
                catch { return; }

                selectionIds = chosenUiDoc.Selection.GetElementIds();
                // Ids are reduced to their long values so the sets compare by number. For example,
                // a last set of {101, 205} against a current {205, 101} raises nothing, while
                // {101} raises one event with a count of 1.
                current = new HashSet<long>(selectionIds.Select(ToLong));

                if (!current.SetEquals(lastSelection))
                {
                    // The new set is stored before the subscribers run, so a subscriber that
                    // throws still counts as one idling error but is not called again for the same
                    // selection on the next tick.
                    lastSelection = current;
                    Logger.LogInfo(Messages.Dq() + selectionIds.Count + Messages.Bp());
                    selectionChanged?.Invoke(selectionIds);
                }
            }
            catch (Exception ex)
            {
                // With a limit of 3, the first three errors are logged and the third also stops
                // the controller, so a fourth is never reached.
                int cnt = Interlocked.Increment(ref idlingErrorCount);
                if (cnt <= MaxIdlingErrors)
                {
                    try { Logger.Error(Messages.DR(), ex); } catch { }
                }
                if (cnt >= MaxIdlingErrors)
                {
                    isDisposed = true;
                    try { Logger.LogWarning(Messages.Dr()); } catch { }
                }
            }
        }

        /// <summary>
        /// Only additions and deletions notify; edits that only modify elements are not checked,
        /// and subscribers receive no ids.
        /// </summary>
        private void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            try
            {
                if (isDisposed) return;
                if (document == null || !document.IsValidObject) return;

                var eventDoc = e.GetDocument();
                if (eventDoc == null || !eventDoc.IsValidObject) return;

                // Only handle changes for our document's title
                if (eventDoc.Title != document.Title) return;

                var operation = e.Operation;
                // Rolled-back transactions and transaction groups are logged and ignored, so
                // subscribers are not told about changes that were undone.
                if (operation == UndoOperation.TransactionRolledBack || operation == UndoOperation.TransactionGroupRolledBack)
                {
                    Logger.LogInfo(Messages.DS());
                    return;
                }

                var added = e.GetAddedElementIds();
                var deleted = e.GetDeletedElementIds();

                if (added.Count > 0 || deleted.Count > 0)
                {
                    Logger.LogInfo(Messages.Ds() + added.Count + Messages.DT() + deleted.Count + Messages.Dt());
                    elementsChanged?.Invoke();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(Messages.DU(), ex);
            }
        }

        /// <summary>
        /// The ids are copied at call time, so later changes to the caller's sequence have no
        /// effect; a null ids throws from the List constructor.
        /// </summary>
        public void SelectElements(IEnumerable<ElementId> ids)
        {
            if (isDisposed) return;
            var idsArr = new List<ElementId>(ids);
            actionHandler.QueueAction(app =>
            {
                try
                {
                    // Checked again inside the action because the controller can stop between
                    // queueing and the moment the external event runs.
                    if (isDisposed) return;
                    // Sets the selection on the stored UI document, which may differ from the
                    // active one.
                    uiDocument?.Selection.SetElementIds(idsArr);
                    Logger.LogInfo(Messages.aS() + idsArr.Count + Messages.Bp());
                }
                catch (Exception ex) { Logger.Error(Messages.EP(), ex); }
            });
            externalEvent.Raise();
        }

        /// <summary>
        /// Selects specific references, including linked elements. Document-qualified Reference objects
        /// let the Revit selection engine attribute selections to the correct host vs. link documents.
        /// </summary>
        public void SelectElementsAndLinks(IEnumerable<ElementId> hostIds, IEnumerable<ElementIdHolder> linkedIds)
        {
            if (isDisposed) return;
            // Null inputs become empty lists, so a call with both null still runs and sets an
            // empty reference list.
            var hostArr = hostIds != null ? hostIds.ToList() : new List<ElementId>();
            var linkedArr = linkedIds != null ? linkedIds.ToList() : new List<ElementIdHolder>();
            actionHandler.QueueAction(app =>
            {
                try
                {
                    if (isDisposed || uiDocument == null) return;
                    var refs = new List<Reference>(hostArr.Count + linkedArr.Count);

                    // Host-document references
                    foreach (var id in hostArr)
                    {
                        // Null or invalid host ids are skipped without being counted, and ids that
                        // resolve to no element are dropped the same way.
                        if (id == null || id == ElementId.InvalidElementId) continue;
                        try
                        {
                            var el = document?.GetElement(id);
                            if (el != null) refs.Add(new Reference(el));
                        }
                        catch (Exception ex)
                        {
                            Logger.LogWarning(Messages.Jp() + id + Messages.CQ() + ex.Message);
                        }
                    }

                    // Linked-document references: must create a LinkElementId-based reference so Revit
                    // knows these point into a link, not the host.
                    int linkedOk = 0, linkedFail = 0;
                    foreach (var l in linkedArr)
                    {
                        // A holder counts as failed when the link instance id or the linked
                        // element id is null or invalid.
                        if (l == null || l.GetLinkInstanceId() == null || l.GetLinkedElementId() == null) { linkedFail++; continue; }
                        if (l.GetLinkInstanceId() == ElementId.InvalidElementId || l.GetLinkedElementId() == ElementId.InvalidElementId) { linkedFail++; continue; }

                        try
                        {
                            // The link instance id is looked up in the host document as a
                            // RevitLinkInstance. A null result, or an unloaded link with no link
                            // document, counts as a failure.
                            var linkInstance = document?.GetElement(l.GetLinkInstanceId()) as RevitLinkInstance;
                            var linkDoc = linkInstance?.GetLinkDocument();
                            if (linkDoc == null) { linkedFail++; continue; }

                            var linkedEl = linkDoc.GetElement(l.GetLinkedElementId());
                            if (linkedEl == null) { linkedFail++; continue; }

                            // A reference to the element inside the link document is turned into a
                            // host-side reference through the link instance.
                            var reference = new Reference(linkedEl).CreateLinkReference(linkInstance);
                            if (reference != null)
                            {
                                refs.Add(reference);
                                linkedOk++;
                            }
                            else
                            {
                                linkedFail++;
                            }
                        }
                        catch (Exception ex)
                        {
                            linkedFail++;
                            Logger.LogWarning(Messages.JQ() + l.GetLinkInstanceId() + Messages.cK() + l.GetLinkedElementId() + Messages.CQ() + ex.Message);
                        }
                    }

                    // The selection is replaced with the gathered references even when that list
                    // is empty.
                    uiDocument.Selection.SetReferences(refs);
                    // The summary logs the host ids requested rather than resolved, then the
                    // linked successes over the linked total, the total references set, and the
                    // linked failures.
                    Logger.LogInfo(Messages.Jq() + hostArr.Count + Messages.at() + linkedOk + Messages.cK() + linkedArr.Count + Messages.JR() + Messages.Jr() + refs.Count + Messages.JS() + linkedFail + Messages.Js());
                }
                catch (Exception ex) { Logger.Error(Messages.JT(), ex); }
            });
            externalEvent.Raise();
        }

        /// <summary>
        /// Array ids are expanded into their members, and the first member decides which view to
        /// open. For an array with copied members a, b, c, the target is a, but all three are
        /// selected and shown. With switchView false the element is only selected, not zoomed to.
        /// </summary>
        public void ShowElement(ElementId id, bool switchView, bool isolate)
        {
            if (isDisposed) return;
            actionHandler.QueueAction(app =>
            {
                try
                {
                    if (isDisposed || uiDocument == null) return;

                    // The list is never empty here, because an id that is not an array or cannot
                    // be expanded is kept as it is; the fallback to id below never changes the
                    // result.
                    var remapped = ExpandArrayMembers(new[] { id });
                    var target = remapped.Count > 0 ? remapped[0] : id;

                    if (switchView)
                    {
                        var view = FindViewForElement(target);
                        if (view != null)
                        {
                            if (uiDocument.ActiveView?.Id != view.Id)
                            {
                                try { uiDocument.ActiveView = view; } catch { }
                            }
                        }
                    }

                    uiDocument.Selection.SetElementIds(remapped);
                    if (switchView) uiDocument.ShowElements(remapped);

                    // Isolation uses whatever view is active after the possible switch above, and
                    // only printable views are isolated, inside their own transaction.
                    if (isolate)
                    {
                        var activeView = uiDocument.ActiveView;
                        if (activeView != null && activeView.CanBePrinted)
                        {
                            using (var tx = new Transaction(document, Messages.En()))
                            {
                                tx.Start();
                                activeView.IsolateElementsTemporary(remapped);
                                tx.Commit();
                            }
                        }
                    }
                }
                catch (Exception ex) { Logger.Error(Messages.Jt() + id, ex); }
            });
            externalEvent.Raise();
        }

        public void ShowElementsInView(IEnumerable<ElementId> ids)
        {
            if (isDisposed) return;
            var idsArr = new List<ElementId>(ids);
            actionHandler.QueueAction(app =>
            {
                try
                {
                    // An empty request returns before any lookup; the view is then chosen from the
                    // first expanded id only.
                    if (isDisposed || uiDocument == null || idsArr.Count == 0) return;
                    var remapped = ExpandArrayMembers(idsArr);
                    if (remapped.Count == 0) return;
                    var view = FindViewForElement(remapped[0]);
                    if (view != null)
                    {
                        if (uiDocument.ActiveView?.Id != view.Id)
                        {
                            try { uiDocument.ActiveView = view; } catch { }
                        }
                    }
                    uiDocument.ShowElements(remapped);
                    Logger.LogInfo(Messages.BC() + remapped.Count + Messages.Bp());
                }
                catch (Exception ex) { Logger.Error(Messages.Eq(), ex); }
            });
            externalEvent.Raise();
        }

        /// <summary>
        /// Keeps input order. An array contributes its copied members if it has any, otherwise its
        /// original members, otherwise its own id; ids that are not arrays or whose lookup fails
        /// pass through. Duplicates are not removed, so [arrayX, e1] with copies [e1, e2] gives
        /// [e1, e2, e1].
        /// </summary>
        private List<ElementId> ExpandArrayMembers(IList<ElementId> ids)
        {
            var result = new List<ElementId>();
            foreach (var id in ids)
            {
                Element element = null;
                try
                {
                    element = document?.GetElement(id);
                }
                catch { }

                if (element is BaseArray array)
                {
                    bool expanded = false;
                    try
                    {
                        var copiedIds = array.GetCopiedMemberIds();
                        if (copiedIds != null && copiedIds.Count > 0)
                        {
                            result.AddRange(copiedIds);
                            expanded = true;
                        }
                    }
                    catch { }

                    if (!expanded)
                    {
                        try
                        {
                            var originalIds = array.GetOriginalMemberIds();
                            if (originalIds != null && originalIds.Count > 0)
                            {
                                result.AddRange(originalIds);
                                expanded = true;
                            }
                        }
                        catch { }
                    }

                    if (!expanded) result.Add(id);
                }
                else
                {
                    result.Add(id);
                }
            }
            return result;
        }

        /// <summary>
        /// Unlike ShowElement, array ids are not expanded here. A view that cannot be printed is
        /// skipped without any log entry.
        /// </summary>
        public void IsolateElements(IEnumerable<ElementId> ids)
        {
            if (isDisposed) return;
            var idsArr = new List<ElementId>(ids);
            actionHandler.QueueAction(app =>
            {
                try
                {
                    if (isDisposed || idsArr.Count == 0) return;
                    var view = uiDocument?.ActiveView;
                    if (view != null && view.CanBePrinted)
                    {
                        using (var tx = new Transaction(document, Messages.Ep()))
                        {
                            tx.Start();
                            view.IsolateElementsTemporary(idsArr);
                            tx.Commit();
                        }
                        Logger.LogInfo(Messages.BJ() + idsArr.Count + Messages.Bp());
                    }
                }
                catch (Exception ex) { Logger.Error(Messages.EQ(), ex); }
            });
            externalEvent.Raise();
        }

        public void ClearTemporaryIsolation()
        {
            if (isDisposed) return;
            // Queues the private overload that takes a UIApplication, which matches the action
            // signature directly.
            actionHandler.QueueAction(ClearTemporaryIsolation);
            externalEvent.Raise();
        }

        /// <summary>
        /// An empty or null request returns without queueing and without calling onCompleted. When
        /// the action does run, the callback runs in the API context, not on the caller's thread.
        /// </summary>
        public void DeleteElements(IEnumerable<ElementId> ids, Action<int> onCompleted = null)
        {
            if (isDisposed) return;

            var idList = ids != null ? ids.ToList() : new List<ElementId>();
            if (idList.Count == 0) return;

            actionHandler.QueueAction(app =>
            {
                bool reported = false;
                try
                {
                    // A stop between queueing and running returns here without calling
                    // onCompleted.
                    if (isDisposed) return;

                    using (var t = new Transaction(document, Messages.JU()))
                    {
                        t.Start();
                        var deleted = document.Delete(idList);
                        t.Commit();
                        // The flag is set before the callback, so an exception thrown by the
                        // callback does not lead the catch below to call it a second time.
                        reported = true;
                        // The count is the size of the collection Delete returns, so it can differ
                        // from the number of ids requested.
                        onCompleted?.Invoke(deleted != null ? deleted.Count : 0);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(Messages.Bg(), ex);
                    // The callback always runs once, with 0 on failure, so callers waiting on it
                    // are released; a callback that itself throws is not called again.
                    if (!reported) onCompleted?.Invoke(0);
                }
            });
            externalEvent.Raise();
        }

        /// <summary>
        /// Blocks the caller until the queued action signals or ten seconds pass. Calling it from
        /// the host's API context blocks that same thread, so the action cannot run in time and the
        /// result is false. The transaction commits even when nothing was set, for example when the
        /// element is missing or the parameter is read-only.
        /// </summary>
        public bool SetParameterValue(ElementId id, string parameterName, string value)
        {
            if (isDisposed) return false;

            var completionEvent = new ManualResetEvent(false);
            var success = false;

            actionHandler.QueueAction(app =>
            {
                try
                {
                    if (isDisposed) return;

                    using (Transaction t = new Transaction(document, Messages.Ju()))
                    {
                        t.Start();
                        Element element = document.GetElement(id);
                        if (element != null)
                        {
                            Parameter p = element.LookupParameter(parameterName);
                            if (p != null && !p.IsReadOnly)
                            {
                                switch (p.StorageType)
                                {
                                    case StorageType.String:
                                        p.Set(value ?? string.Empty);
                                        success = true;
                                        break;
                                    case StorageType.Integer:
                                        // Integer text goes through int.TryParse with the current
                                        // culture: "12" sets 12, while "12.5" fails and leaves
                                        // success false.
                                        if (int.TryParse(value, out int intVal)) { p.Set(intVal); success = true; }
                                        break;
                                    case StorageType.Double:
                                        // Double values are first tried as display text through
                                        // SetValueString, which applies the parameter's units;
                                        // only if that fails is the text parsed as a raw double
                                        // and stored as it is.
                                        if (p.SetValueString(value)) { success = true; }
                                        else if (double.TryParse(value, out double dblVal)) { p.Set(dblVal); success = true; }
                                        break;
                                    case StorageType.ElementId:
                                        // ElementId parameters take the id's numeric value as
                                        // text, for example "316" for the element whose id value
                                        // is 316.
                                        if (long.TryParse(value, out long longVal)) { p.Set(ToElementId(longVal)); success = true; }
                                        break;
                                }
                            }
                        }
                        t.Commit();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(Messages.JV() + parameterName + Messages.BZ(), ex);
                }
                finally
                {
                    // Signalling in finally releases the waiting caller on every path, including a
                    // stop or an exception inside the action.
                    completionEvent.Set();
                }
            });
            externalEvent.Raise();

            // Waits at most ten seconds for the queued action to run on the API context. If the
            // wait runs out, the method returns whatever "success" holds at that moment, which is
            // false unless the action has already set it. The queued action may still run
            // afterwards, so the wait handle is disposed only once the action has signalled it.
            if (completionEvent.WaitOne(TimeSpan.FromSeconds(10))) completionEvent.Dispose();

            return success;
        }

        /// <summary>
        /// Returns 0 at once for a stopped controller or an empty list. For example, five ids of
        /// which two are missing, one is read-only and two hold string parameters give a count of 2
        /// and a commit.
        /// </summary>
        public int SetParameterValues(IList<ElementId> ids, string parameterName, string value)
        {
            if (isDisposed || ids == null || ids.Count == 0) return 0;

            var idList = new List<ElementId>(ids);
            var completionEvent = new ManualResetEvent(false);
            var updatedCount = 0;

            actionHandler.QueueAction(app =>
            {
                try
                {
                    if (isDisposed) return;

                    using (var transaction = new Transaction(document, Messages.Jv()))
                    {
                        // The failure preprocessor is attached through the handling options before
                        // Start, so it applies to every write in this transaction.
                        var options = transaction.GetFailureHandlingOptions();
                        options.SetFailuresPreprocessor(new SilentFailureHandler());
                        transaction.SetFailureHandlingOptions(options);

                        transaction.Start();

                        foreach (var elementId in idList)
                        {
                            Element element = document.GetElement(elementId);
                            Parameter p = element?.LookupParameter(parameterName);
                            if (p == null || p.IsReadOnly) continue;

                            switch (p.StorageType)
                            {
                                case StorageType.String:
                                    p.Set(value ?? string.Empty);
                                    updatedCount++;
                                    break;
                                case StorageType.Integer:
                                    if (int.TryParse(value, out int intVal)) { p.Set(intVal); updatedCount++; }
                                    break;
                                case StorageType.Double:
                                    if (p.SetValueString(value)) { updatedCount++; }
                                    else if (double.TryParse(value, out double dblVal)) { p.Set(dblVal); updatedCount++; }
                                    break;
                                case StorageType.ElementId:
                                    if (long.TryParse(value, out long longVal)) { p.Set(ToElementId(longVal)); updatedCount++; }
                                    break;
                            }
                        }

                        // A pass that changes nothing is rolled back rather than committed.
                        if (updatedCount > 0)
                        {
                            transaction.Commit();
                        }
                        else
                        {
                            transaction.RollBack();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The transaction was rolled back, so none of the counted writes remain.
                    updatedCount = 0;
                    Logger.Error(Messages.JV() + parameterName + Messages.JW() + idList.Count + Messages.Bp(), ex);
                }
                finally
                {
                    completionEvent.Set();
                }
            });
            externalEvent.Raise();

            // Waits at most thirty seconds, a longer limit than the single-element setter, because
            // the action loops over every id. On timeout the count returned is whatever the action
            // has reached so far, and it may still grow; the wait handle is then left undisposed
            // for the action to signal.
            if (completionEvent.WaitOne(TimeSpan.FromSeconds(30))) completionEvent.Dispose();

            return updatedCount;
        }

        /// <summary>
        /// Tries, in order: the owner view of a view-specific element; for an area, the area plan
        /// with the same level and scheme; the active view if it shows the element; then floor,
        /// ceiling and engineering plans on the element's level. Any exception is logged and yields
        /// null.
        /// </summary>
        private View FindViewForElement(ElementId elementId)
        {
            try
            {
                if (document == null || elementId == null) return null;
                Element element = document.GetElement(elementId);
                if (element == null) return null;

                // If element is view-specific, return its owner view
                if (element.ViewSpecific && element.OwnerViewId != ElementId.InvalidElementId)
                {
                    var owner = document.GetElement(element.OwnerViewId) as View;
                    if (owner != null && !owner.IsTemplate) return owner;
                }

                if (element is Area area && area.AreaScheme != null)
                {
                    ElementId levelId = area.LevelId;
                    ElementId schemeId = area.AreaScheme.Id;
                    // An area with no level returns null without trying the active view or the
                    // level plans.
                    if (levelId == ElementId.InvalidElementId) return null;
                    return new FilteredElementCollector(document).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().FirstOrDefault(plan => !plan.IsTemplate && plan.ViewType == ViewType.AreaPlan && plan.GenLevel != null && plan.GenLevel.Id == levelId && plan.AreaScheme != null && plan.AreaScheme.Id == schemeId);
                }

                // Try active view first if it's suitable and contains the element
                var active = uiDocument?.ActiveView;
                if (active != null && !(active is ViewSchedule) && !active.IsTemplate && IsElementVisibleInView(element, active))
                {
                    return active;
                }

                ElementId levelIdSafe = GetElementLevelId(element);
                if (levelIdSafe != ElementId.InvalidElementId)
                {
                    ElementId catId = element.Category?.Id;
                    // Area plans and plans that hide the element's category are left out.
                    // Candidates are sorted by ascending scale, so a 1:50 plan is tried before a
                    // 1:100 one, and the first that shows the element wins.
                    foreach (var plan in new FilteredElementCollector(document).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().Where(plan => !plan.IsTemplate && (plan.ViewType == ViewType.EngineeringPlan || plan.ViewType == ViewType.FloorPlan || plan.ViewType == ViewType.CeilingPlan) && plan.GenLevel != null && plan.GenLevel.Id == levelIdSafe && plan.AreaScheme == null && (catId == null || !plan.GetCategoryHidden(catId))).OrderBy(plan => plan.Scale))
                    {
                        if (IsElementVisibleInView(element, plan)) return plan;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(Messages.Du() + elementId, ex);
            }

            return null;
        }

        /// <summary>
        /// Uses the element's own LevelId when set, otherwise the family level parameter;
        /// unreadable or missing values give InvalidElementId.
        /// </summary>
        private static ElementId GetElementLevelId(Element element)
        {
            if (element == null) return ElementId.InvalidElementId;
            if (element.LevelId != ElementId.InvalidElementId) return element.LevelId;
            try
            {
                ElementId value = element.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM)?.AsElementId();
                if (value != null && value != ElementId.InvalidElementId) return value;
            }
            catch {}
            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Collects the element ids present in the view, narrowed to the element's category when it
        /// has one, and checks membership. Each call scans the view again, and FindViewForElement
        /// calls it once per candidate plan.
        /// </summary>
        private bool IsElementVisibleInView(Element element, View view)
        {
            if (element == null || view == null) return false;
            try
            {
                var collector = new FilteredElementCollector(document, view.Id);
                if (element.Category != null) collector = collector.OfCategoryId(element.Category.Id);
                var ids = collector.ToElementIds();
                return ids.Contains(element.Id);
            }
            catch { return false; }
        }

        /// <summary>
        /// The conversions use the 64-bit Value of ElementId in both directions.
        /// </summary>
        private static long ToLong(ElementId id) => id.Value;
        private static ElementId ToElementId(long value) => new ElementId(value);

        public void Dispose()
        {
            // The flag makes each event handler registered in the constructor return at once, and
            // clearing the delegates drops the subscribers; the next Idling tick detaches the
            // handlers and releases the external event.
            isDisposed = true;

            elementsChanged = null;
            selectionChanged = null;
            viewActivated = null;
            documentClosing = null;

            Logger.LogInfo(Messages.DV());
        }

        /// <summary>
        /// Does nothing unless the active view has temporary hide/isolate on; its UIApplication
        /// parameter lets the public overload queue it directly as the action.
        /// </summary>
        private void ClearTemporaryIsolation(UIApplication app)
        {
            try
            {
                if (isDisposed) return;
                var view = uiDocument?.ActiveView;
                if (view != null && view.IsTemporaryHideIsolateActive())
                {
                    using (var t = new Transaction(document, Messages.Dv()))
                    {
                        t.Start();
                        view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                        t.Commit();
                    }
                }
            }
            catch (Exception ex) { Logger.Error(Messages.DW(), ex); }
        }
    }
}
