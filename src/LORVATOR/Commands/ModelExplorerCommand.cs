/*
 * Opens the modeless Model Explorer dialog for the active Revit document after license access is
 * granted, and keeps it cached so later clicks re-show the same window. Execute takes a
 * process-wide flag with an atomic compare-exchange, checks or reuses a cached license result, and
 * then either re-shows the cached dialog or builds a new sync controller, view model and dialog.
 * All state is static and shared across invocations, and the dialog's Closing handler, the
 * document-closing callback, OnSeatLost and DisposeCachedDialog all update it. Every exit path
 * must clear the flag, or later clicks are rejected as reentrant.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Licensing;
using LORVATOR.ViewModels;
using LORVATOR.Views;

namespace LORVATOR.Commands
{
    /// <summary>
    /// Model Explorer command.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ModelExplorerCommand : IExternalCommand
    {
        /// <summary>
        /// Created on the first Execute and kept for the process; its change handler is registered
        /// only once.
        /// </summary>
        private static LicenseGate _licenseManager;
        /// <summary>
        /// Stays at 1 while an invocation runs and while the dialog is shown; only the hide and
        /// close paths reset it.
        /// </summary>
        private static int _isDialogOpen = 0; // Interlocked-protected flag preventing concurrent title-button invocations
        /// <summary>
        /// A license result that granted access is reused for LicenseCacheTtl after its check time,
        /// which skips RequestAccess on repeat clicks.
        /// </summary>
        private static LORVATOR.Models.LicenseAccessResult _cachedLicenseResult;
        private static string _cachedLicenseStatusMessage;
        private static readonly TimeSpan LicenseCacheTtl = TimeSpan.FromMinutes(30);
        private static DateTime _lastLicenseCheckAt = DateTime.MinValue;
        private static bool _isFirstOpenInSession = true;              // Reset ActiveView default on first launch only, not reopens

        private static ModelExplorerDialog _cachedDialog;               // Modeless dialog cache
        /// <summary>
        /// Reuse requires this to be the same Document instance as the current active document,
        /// compared by reference.
        /// </summary>
        private static Document _cachedDialogDocument;                  // Doc that owns the cached dialog; cleared when doc invalidates
        private static DocumentSyncController _cachedSyncController;
        /// <summary>
        /// Set only during DisposeCachedDialog's Close call so the Closing handler lets the window
        /// really close instead of hiding it.
        /// </summary>
        private static bool _forceCloseCachedDialog;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // Reentrancy guard: if a previous title-button invocation is still running (e.g., license
                // modal is open and blocking dispatcher), reject immediately to avoid overlapping license
                // modals or double-creating the explorer dialog.
                if (System.Threading.Interlocked.CompareExchange(ref _isDialogOpen, 1, 0) != 0)
                {
                    // The flag is left untouched here because it belongs to the invocation or
                    // visible dialog that already holds it.
                    Logger.LogWarning(Localization.Messages.Hd());
                    MessageBoxHelper.Show(commandData.Application.MainWindowHandle, Localization.Messages.Q(), Localization.Messages.HE(), Localization.Messages.He(), MessageBoxHelper.MessageIcon.Warning);
                    return Result.Cancelled;
                }

                var uiApp = commandData.Application;
                var uiDoc = uiApp.ActiveUIDocument;
                var doc = uiDoc?.Document;

                if (doc == null)
                {
                    // Releases the flag taken by the compare-exchange above; without this, every
                    // later click would hit the reentrancy branch.
                    System.Threading.Interlocked.Exchange(ref _isDialogOpen, 0);
                    MessageBoxHelper.Show(uiApp.MainWindowHandle, Localization.Messages.Q(), Localization.Messages.HF(), Localization.Messages.Hf(), MessageBoxHelper.MessageIcon.Warning);
                    return Result.Cancelled;
                }

                var mainWindowHandle = uiApp.MainWindowHandle;

                if (_licenseManager == null)
                {
                    _licenseManager = new LicenseGate(null);
                    _licenseManager.AddChangeHandler(OnSeatLost);
                }

                LORVATOR.Models.LicenseAccessResult result;
                string statusMessage;
                // Before any successful check this is measured from DateTime.MinValue, so the
                // interval is huge and the cache is bypassed.
                var sinceLastCheck = DateTime.UtcNow - _lastLicenseCheckAt;
                // For example, a successful check 20 minutes ago is reused; after 31 minutes, or
                // while the gate reports an active session, RequestAccess runs again.
                if (_cachedLicenseResult != null &&
                    _cachedLicenseResult.HasAccess &&
                    sinceLastCheck < LicenseCacheTtl &&
                    !_licenseManager.IsSessionActive)
                {
                    result = _cachedLicenseResult;
                    statusMessage = _cachedLicenseStatusMessage ?? Localization.Messages.HG();
                    Logger.LogError(Localization.Messages.Hg() + sinceLastCheck.TotalSeconds.ToString(Localization.Messages.HH()) + Localization.Messages.Hh());
                }
                else
                {
                    result = _licenseManager.RequestAccess(mainWindowHandle);

                    if (!result.HasAccess)
                    {
                        // Clears the flag before either failure exit, so a cancelled or denied
                        // request does not lock out the next attempt.
                        System.Threading.Interlocked.Exchange(ref _isDialogOpen, 0);
                        if (result.WasCancelled)
                        {
                            Logger.LogInfo(Localization.Messages.HI());
                            return Result.Cancelled;
                        }

                        MessageBoxHelper.Show(mainWindowHandle, Localization.Messages.Hi(), Localization.Messages.HJ(), result.Message ?? Localization.Messages.Hj(), MessageBoxHelper.MessageIcon.Error);

                        return Result.Cancelled;
                    }

                    statusMessage = _licenseManager.GetStatusMessage() ?? Localization.Messages.HG();
                    // Results obtained through the offline fallback are never cached, so the next
                    // click performs a full check again.
                    if (!result.UsedOfflineFallback)
                    {
                        _cachedLicenseResult = result;
                        _cachedLicenseStatusMessage = statusMessage;
                        _lastLicenseCheckAt = DateTime.UtcNow;
                    }
                }

                // Runs before any dialog is created, since the dialog's WPF resources are looked
                // up through Application.ResourceAssembly.
                EnsureWpfResourceAssembly();

                // Cached modeless re-show: subsequent clicks restore the existing dialog
                // instead of spawning a second window.
                if (_cachedDialog != null && ReferenceEquals(_cachedDialogDocument, doc) && _cachedDialogDocument != null && _cachedDialogDocument.IsValidObject && IsCachedDialogReusable())
                {
                    try
                    {
                        _cachedDialog.Show();
                        _cachedDialog.Activate();
                        Logger.LogInfo(Localization.Messages.HK());
                        return Result.Succeeded;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning(Localization.Messages.Hk() + ex.Message);
                        // Drops the broken dialog without changing the heartbeat state and falls
                        // through to build a new one.
                        DisposeCachedDialog(false);
                    }
                }

                // Disposes any cached dialog left over from a different or invalid document before
                // a new one replaces it.
                DisposeCachedDialog(false);

                System.Threading.Interlocked.Exchange(ref _isDialogOpen, 1);

                // Only the first open in the process forces the ActiveView display mode; later
                // opens keep whatever mode was last set, and the flag is cleared even if setting
                // it throws.
                if (_isFirstOpenInSession)
                {
                    try
                    {
                        LORVATOR.Models.ModelExplorerSettings.Instance.DisplayMode = LORVATOR.Models.DisplayMode.ActiveView;
                        Logger.LogError(Localization.Messages.HL());
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning(Localization.Messages.Hl() + ex.Message);
                    }

                    _isFirstOpenInSession = false;
                }

                var syncController = new DocumentSyncController(doc, uiDoc);
                var viewModel = new ModelExplorerViewModel(doc, uiDoc, statusMessage, syncController);
                var dialog = new ModelExplorerDialog(viewModel);

                // Owning the dialog by the Revit main window keeps it above that window and ties
                // its minimizing to it; with no handle it stays unowned.
                if (mainWindowHandle != IntPtr.Zero)
                {
                    new WindowInteropHelper(dialog).Owner = mainWindowHandle;
                }

                dialog.Topmost = false;
                dialog.Closing += (s, e) =>
                {
                    try
                    {
                        // A forced close from DisposeCachedDialog only releases the flag and lets
                        // the window close normally.
                        if (_forceCloseCachedDialog)
                        {
                            System.Threading.Interlocked.Exchange(ref _isDialogOpen, 0);
                            return;
                        }

                        // Hide modeless dialog instead of tearing it down so the next
                        // title-button invocation can re-show the cached shell.
                        if (doc != null && doc.IsValidObject)
                        {
                            e.Cancel = true;
                            dialog.Hide();
                            System.Threading.Interlocked.Exchange(ref _isDialogOpen, 0);
                            _licenseManager?.SetHeartbeatPaused(false);
                            Logger.LogInfo(Localization.Messages.JZ());
                        }
                        else
                        {
                            // With the document gone, the cached controller and dialog are
                            // discarded so the next Execute builds fresh ones.
                            try { _cachedSyncController?.Dispose(); } catch { }
                            _cachedSyncController = null;
                            _cachedDialog = null;
                            _cachedDialogDocument = null;
                            _licenseManager?.SetHeartbeatPaused(false);
                            System.Threading.Interlocked.Exchange(ref _isDialogOpen, 0);
                            Logger.LogInfo(Localization.Messages.Jz());
                        }
                    }
                    catch (Exception closingEx)
                    {
                        try { Logger.Log(Localization.Messages.jA(), closingEx); } catch { }
                        System.Threading.Interlocked.Exchange(ref _isDialogOpen, 0);
                    }
                };

                // Backstop that clears the flag whenever the window actually closes, including
                // closes that skip the Closing branches above.
                dialog.Closed += (s, e) => System.Threading.Interlocked.Exchange(ref _isDialogOpen, 0);

                // Document closing: tear the dialog down on its dispatcher.
                syncController.AddDocumentClosing(() =>
                {
                    try
                    {
                        // The teardown is queued on the dialog's dispatcher, so Close runs on the
                        // thread that owns the window.
                        dialog.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                Logger.LogInfo(Localization.Messages.Jw());
                                DisposeCachedDialog(true);
                            }
                            catch (Exception innerEx)
                            {
                                Logger.Log(Localization.Messages.JX(), innerEx);
                            }
                        }));
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(Localization.Messages.ja(), ex);
                    }
                });

                // The cache is filled before Show so a Closing or document-closing callback raised
                // during display already sees this dialog.
                _cachedDialog = dialog;
                _cachedDialogDocument = doc;
                _cachedSyncController = syncController;
                dialog.Show();

                Logger.LogInfo(Localization.Messages.HM());
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                System.Threading.Interlocked.Exchange(ref _isDialogOpen, 0);
                try
                {
                    // The heartbeat is resumed only when no cached dialog is visible, so a working
                    // window already on screen keeps its state.
                    if (_cachedDialog == null || !_cachedDialog.IsVisible)
                    {
                        _licenseManager?.SetHeartbeatPaused(false);
                    }
                }
                catch { }

                Logger.Log(Localization.Messages.Hm(), ex);

                // Walks to the deepest inner exception; for example, an exception wrapping a
                // NullReferenceException yields the outer message joined to the inner one.
                var innermost = ex;
                while (innermost.InnerException != null) innermost = innermost.InnerException;

                var fullMsg = ex == innermost ? ex.Message : ex.Message + Localization.Messages.HN() + innermost.Message;
                
                // This text goes back to Revit through the ref parameter, while the TaskDialog
                // shows the same detail to the user.
                message = Localization.Messages.Hn() + fullMsg;

                TaskDialog.Show(Localization.Messages.HO(), Localization.Messages.Ho() + fullMsg);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Any exception while inspecting the window is treated as not reusable, which sends
        /// Execute down the rebuild path.
        /// </summary>
        private static bool IsCachedDialogReusable()
        {
            try
            {
                if (_cachedDialog == null)
                {
                    return false;
                }

                // A window that is not loaded, such as one that has been closed, cannot be
                // re-shown, so a new dialog is built instead.
                if (!_cachedDialog.IsLoaded)
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Registered once with the license gate; the field is read into a local once so a
        /// concurrent clear cannot null it between the check and its use.
        /// </summary>
        private static void OnSeatLost()
        {
            try
            {
                ModelExplorerDialog dialog = _cachedDialog;
                if (dialog == null)
                {
                    return;
                }
                // Closing is marshalled onto the dialog's own dispatcher, as WPF windows may only
                // be touched from their owning thread.
                dialog.Dispatcher.BeginInvoke(new Action(DispatchClose));
            }
            catch (Exception ex)
            {
                Logger.Log(Localization.Messages.HP(), ex);
            }
        }

        /// <summary>
        /// Only pauses the heartbeat through the gate; it does not close or dispose the dialog.
        /// </summary>
        internal static void ReleaseLicenseSeatBlocking()
        {
            try
            {
                _licenseManager?.SetHeartbeatPaused(true);
            }
            catch (Exception ex)
            {
                Logger.Log(Localization.Messages.Hp(), ex);
            }
        }

        /// <summary>
        /// Order matters: the sync controller is disposed first, then the force flag is set before
        /// Close so the Closing handler does not cancel and hide a still-valid document's dialog.
        /// </summary>
        internal static void DisposeCachedDialog(bool releaseSeat = true)
        {
            try
            {
                if (releaseSeat)
                {
                    _licenseManager?.SetHeartbeatPaused(false);
                }
                if (_cachedSyncController != null)
                {
                    _cachedSyncController.Dispose();
                    _cachedSyncController = null;
                }
                if (_cachedDialog != null)
                {
                    try
                    {
                        // The finally below resets the flag even if Close throws, so later user
                        // closes hide the window again instead of closing it.
                        _forceCloseCachedDialog = true;
                        _cachedDialog.Close();
                    }
                    catch { }
                    finally
                    {
                        _forceCloseCachedDialog = false;
                    }
                    // The cache is cleared whatever Close did, so IsCachedDialogReusable and
                    // Execute never see this instance again.
                    _cachedDialog = null;
                    _cachedDialogDocument = null;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Localization.Messages.HQ(), ex);
            }
        }

        /// <summary>
        /// Disposes the dialog with the heartbeat resumed, then shows an unowned error box because
        /// the owning window is already gone.
        /// </summary>
        private static void DispatchClose()
        {
            try
            {
                DisposeCachedDialog(true);
                MessageBoxHelper.Show(IntPtr.Zero, Localization.Messages.Hi(), Localization.Messages.Jx(), Localization.Messages.JY(), MessageBoxHelper.MessageIcon.Error);
            }
            catch (Exception ex)
            {
                Logger.Log(Localization.Messages.Jy(), ex);
            }
        }

        private static void EnsureWpfResourceAssembly()
        {
            try
            {
                Assembly resourceAssembly = typeof(ModelExplorerDialog).Assembly;
                // The assignment is skipped when the value already matches, and the empty catch
                // below swallows any failure so dialog creation still proceeds.
                if (System.Windows.Application.ResourceAssembly != resourceAssembly)
                {
                    System.Windows.Application.ResourceAssembly = resourceAssembly;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
