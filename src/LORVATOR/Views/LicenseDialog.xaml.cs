/*
 * A WPF license dialog for a Revit add-in that lets the user check a license key or send an
 * activation request through an ILicenseService. Refresh first releases any floating lease held
 * for a different key, then activates and validates the key; if activation fails for a reason
 * other than the network, it tries to lease a floating seat from the server. A successful check
 * fills ValidatedLicense and closes the dialog with a true result. A shared busy flag and
 * cancellation source keep the two operations from overlapping, and closing the window cancels the
 * one in flight. On close, a lease still held for a key other than the validated one is released
 * in the background.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.UI;
using App.Licensing;
using LORVATOR.Licensing;
using LORVATOR.Models;

namespace LORVATOR.Views
{
    public partial class LicenseDialog : Window
    {
        /// <summary>
        /// The same service instance is also used by the background lease releases that run after
        /// the window has closed.
        /// </summary>
        private readonly ILicenseService _licenseManager;
        private readonly string _initialStatusMessage;
        /// <summary>
        /// Shared by both operations, so a second click while either is running returns at once.
        /// </summary>
        private bool _isActivating;
        /// <summary>
        /// Exists only while an operation runs; closing the window cancels it, and each operation
        /// disposes it and sets it to null in its finally block.
        /// </summary>
        private CancellationTokenSource _activationCts;

        /// <summary>
        /// These four properties are read by the caller once the dialog is closed.
        /// </summary>
        public LicenseInfo ValidatedLicense { get; private set; }
        public bool DialogWasCancelled { get; private set; }
        public bool IsFloatingLicense { get; private set; }
        public DateTime? LeaseExpiresUtc { get; private set; }
        /// <summary>
        /// Holds the key whose floating lease this dialog acquired and still holds; it is released
        /// either before a different key is checked or when the window closes.
        /// </summary>
        private string _pendingReleaseLicenseKey;

        public LicenseDialog(ILicenseService licenseManager, string prefillKey,
            string initialStatusMessage)
        {
            // A null service throws here, before the window is built.
            _licenseManager = licenseManager
                ?? throw new ArgumentNullException(nameof(licenseManager));
            _initialStatusMessage = initialStatusMessage;

            InitializeComponent();

            // A whitespace-only prefill leaves the box empty; otherwise the trimmed key is
            // selected so typing replaces it.
            if (!string.IsNullOrWhiteSpace(prefillKey))
            {
                licenseKeyBox.Text = prefillKey.Trim();
                licenseKeyBox.SelectAll();
            }

            Loaded += OnDialogLoaded;
            Closed += OnDialogClosed;
        }

        private void OnDialogLoaded(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_initialStatusMessage))
            {
                // The initial message is always shown in the warning colour.
                SetStatus(_initialStatusMessage, isError: true);
            }
            // Focus is queued on the dispatcher so it runs after the load pass has finished.
            Dispatcher.BeginInvoke(new Action(FocusInput));
        }

        private void OnDialogClosed(object sender, EventArgs e)
        {
            // Cancelling makes a pending await in either operation end with
            // OperationCanceledException.
            _activationCts?.Cancel();
            _activationCts?.Dispose();
            _activationCts = null;
            // A license validated during an operation that was still running at close makes this
            // false, even when no true DialogResult was set.
            DialogWasCancelled = ValidatedLicense == null && DialogResult != true;

            // The field is cleared before release, so the lease is released only once.
            string releaseLicenseKey = _pendingReleaseLicenseKey;
            _pendingReleaseLicenseKey = null;
            // Ordinal match with the validated key keeps the lease the caller now uses; any other
            // held lease is given back.
            if (!string.IsNullOrEmpty(releaseLicenseKey)
                && !string.Equals(releaseLicenseKey, ValidatedLicense?.Key,
                    StringComparison.Ordinal))
            {
                var licenseManager = _licenseManager;
                // The release runs on the thread pool with no token, because the dialog's token is
                // already cancelled, and any failure is ignored.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await licenseManager.ReleaseLeaseAsync(releaseLicenseKey, CancellationToken.None)
                            .ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                });
            }
        }

        private async void OnRefreshClicked(object sender, RoutedEventArgs e)
        {
            await RunLicenseCheckAsync();
        }

        private async void OnActivateClicked(object sender, RoutedEventArgs e)
        {
            await ActivateAsync();
        }

        private async Task RunLicenseCheckAsync()
        {
            // Returns silently when an operation is already running.
            if (_isActivating)
            {
                return;
            }

            string licenseKey = licenseKeyBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                SetStatus(ModelExplorerStrings.LicenseKeyRequired, isError: true);
                return;
            }

            _isActivating = true;
            SetActivationBusy(true);
            SetStatus(ModelExplorerStrings.CheckingLicense, isError: false);

            try
            {
                _activationCts = new CancellationTokenSource();
                CancellationToken token = _activationCts.Token;

                // Switching to a different key first gives back the lease held for the old one;
                // checking the same key again keeps it.
                if (!string.IsNullOrEmpty(_pendingReleaseLicenseKey)
                    && !string.Equals(_pendingReleaseLicenseKey, licenseKey, StringComparison.Ordinal))
                {
                    string previousKey = _pendingReleaseLicenseKey;
                    // The field is cleared before the await, so a close during the release does
                    // not release the key a second time.
                    _pendingReleaseLicenseKey = null;
                    IsFloatingLicense = false;
                    LeaseExpiresUtc = null;
                    try
                    {
                        await _licenseManager.ReleaseLeaseAsync(previousKey, token);
                    }
                    catch (OperationCanceledException)
                    {
                        // IsLoaded is false here when the cancellation came from closing the
                        // window; the close handler found no pending key, so the release is
                        // restarted in the background without a token.
                        if (!IsLoaded)
                        {
                            var releaseManager = _licenseManager;
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    await releaseManager.ReleaseLeaseAsync(previousKey, CancellationToken.None)
                                        .ConfigureAwait(false);
                                }
                                catch
                                {
                                }
                            });
                        }
                        else
                        {
                            // The window is still open, so the key is kept to be released later.
                            _pendingReleaseLicenseKey = previousKey;
                        }
                        // The rethrow ends the check; the outer handler for
                        // OperationCanceledException ignores it.
                        throw;
                    }
                    catch
                    {
                    }
                }

                // Activation must succeed before validation is asked for.
                LicenseActivationResult result = await _licenseManager
                    .ActivateLicenseAsync(licenseKey, token);

                if (result.IsSuccess)
                {
                    LicenseValidationResult validationResult = await _licenseManager
                        .ValidateLicenseAsync(licenseKey, token);

                    if (validationResult.IsValid)
                    {
                        // The previous ValidatedLicense is passed in along with the new validation
                        // result.
                        ValidatedLicense = _licenseManager.BuildSyntheticLicenseInfo(
                            licenseKey,
                            validationResult,
                            ValidatedLicense);

                        // If the window closed during an await, the license is still stored but no
                        // status or dialog result is set.
                        if (IsLoaded)
                        {
                            SetStatus(result.Message ?? ModelExplorerStrings.ActivationSuccess, isError: false);
                            DialogResult = true;
                            Close();
                        }
                    }
                    else
                    {
                        string message = string.IsNullOrWhiteSpace(validationResult.Message)
                            ? ModelExplorerStrings.AutoLicenseCouldNotBeLoaded
                            : validationResult.Message;
                        SetStatus(message, isError: true);
                    }
                }
                else
                {
                    // A network failure skips the floating-lease attempt, and its message is
                    // shown. When the lease method returns true it has set its own status, so this
                    // message is not shown.
                    if (!result.IsNetworkError
                        && await RefreshFloatingLeaseAsync(licenseKey, token))
                    {
                        return;
                    }
                    string baseMessage = string.IsNullOrWhiteSpace(result.Message)
                        ? ModelExplorerStrings.ActivationFailed
                        : result.Message;
                    SetStatus(baseMessage, isError: true);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other exception is shown with its message after a fixed prefix.
                SetStatus(ModelExplorerStrings.ActivationUnexpectedErrorPrefix + ex.Message, isError: true);
            }
            finally
            {
                _isActivating = false;
                _activationCts?.Dispose();
                _activationCts = null;
                SetActivationBusy(false);
            }
        }

        /// <summary>
        /// Returns true when it has shown an outcome: a granted lease, a full seat pool or a
        /// network error. It returns false only for other refusals, after logging the server
        /// message, so the caller shows the activation failure instead.
        /// </summary>
        private async Task<bool> RefreshFloatingLeaseAsync(string licenseKey, CancellationToken cancellationToken)
        {
            SetStatus(ModelExplorerStrings.VerifyingLicenseServer, isError: false);

            LeaseResult result = await _licenseManager
                .RefreshLicenseFromServerAsync(licenseKey, cancellationToken);
            if (result.IsGranted)
            {
                // The lease is recorded before validation, so it is still released on close even
                // if validation fails.
                IsFloatingLicense = true;
                LeaseExpiresUtc = result.LeaseExpiresUtc;
                _pendingReleaseLicenseKey = licenseKey;
                LicenseValidationResult validationResult = await _licenseManager
                    .ValidateLicenseAsync(licenseKey, cancellationToken);
                if (validationResult.IsValid)
                {
                    ValidatedLicense = _licenseManager.BuildSyntheticLicenseInfo(
                        licenseKey,
                        validationResult,
                        ValidatedLicense);
                    if (IsLoaded)
                    {
                        SetStatus(result.Message ?? ModelExplorerStrings.LeaseActivatedReady, isError: false);
                        DialogResult = true;
                        Close();
                    }
                    return true;
                }

                string message = string.IsNullOrWhiteSpace(validationResult.Message)
                    ? ModelExplorerStrings.LicenseCouldNotBeLoaded
                    : validationResult.Message;
                SetStatus(message, isError: true);
                // A granted lease whose license fails validation still counts as handled; the
                // lease stays pending and is released on close.
                return true;
            }

            if (result.IsSeatFull)
            {
                string seatFullMessage = string.IsNullOrWhiteSpace(result.Message)
                    ? ModelExplorerStrings.AllFloatingSeatsInUse
                    : result.Message;
                SetStatus(seatFullMessage, isError: true);
                return true;
            }

            if (result.IsNetworkError)
            {
                string networkMessage = string.IsNullOrWhiteSpace(result.Message)
                    ? ModelExplorerStrings.VerifyLicenseServerFailed
                    : result.Message;
                SetStatus(networkMessage, isError: true);
                return true;
            }

            if (!string.IsNullOrWhiteSpace(result.Message))
            {
                Logger.Log("Model Explorer: Floating-license refresh failed: " + result.Message);
            }
            return false;
        }

        /// <summary>
        /// Sends an activation request only; on success it clears the service's cached license and
        /// ValidatedLicense and leaves the dialog open, so the user then runs Refresh.
        /// </summary>
        private async Task ActivateAsync()
        {
            if (_isActivating)
            {
                return;
            }

            string licenseKey = licenseKeyBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                SetStatus(ModelExplorerStrings.ActivationKeyRequired, isError: true);
                return;
            }

            try
            {
                _isActivating = true;
                SetActivationBusy(true);
                SetStatus(ModelExplorerStrings.ActivatingLicense, isError: false);
                // The token is shared with the close handler, so closing cancels this request too;
                // the cancellation is reported through the general exception handler.
                _activationCts = new CancellationTokenSource();

                LicenseActivationResult result = await _licenseManager
                    .ActivateLicenseKeyAsync(licenseKey, _activationCts.Token);

                if (result.IsSuccess)
                {
                    _licenseManager.ClearCachedLicense();
                    ValidatedLicense = null;
                    SetStatus(result.Message ?? ModelExplorerStrings.ActivationCompleted, isError: false);
                    return;
                }

                // For example, a network error with no message shows the network prefix followed
                // by the generic request-failed text.
                string networkPrefix = result.IsNetworkError
                    ? ModelExplorerStrings.ActivationNetworkErrorPrefix
                    : string.Empty;
                string baseMessage = string.IsNullOrWhiteSpace(result.Message)
                    ? ModelExplorerStrings.ActivationRequestFailed
                    : result.Message;
                SetStatus(networkPrefix + baseMessage, isError: true);
            }
            catch (Exception ex)
            {
                SetStatus(ModelExplorerStrings.ActivationUnexpectedErrorPrefix + ex.Message, isError: true);
            }
            finally
            {
                _isActivating = false;
                _activationCts?.Dispose();
                _activationCts = null;
                SetActivationBusy(false);
            }
        }

        /// <summary>
        /// The key box, activate and cancel buttons are disabled while an operation runs; other
        /// controls are left as they are.
        /// </summary>
        private void SetActivationBusy(bool busy)
        {
            licenseKeyBox.IsEnabled = !busy;
            activateButton.IsEnabled = !busy;
            cancelButton.IsEnabled = !busy;
        }

        private void SetStatus(string message, bool isError)
        {
            // A null message clears the text instead of failing.
            statusText.Text = message ?? string.Empty;
            // Both brushes are looked up by resource key on every call, so each key must resolve
            // to a SolidColorBrush.
            var successBrush = (System.Windows.Media.SolidColorBrush)FindResource("TextAccentBrush");
            var warningBrush = (System.Windows.Media.SolidColorBrush)FindResource("WarningAmberBrush");
            statusText.Foreground = isError ? warningBrush : successBrush;
        }

        private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A double click returns before DragMove is called.
            if (e.ClickCount == 2)
            {
                return;
            }
            DragMove();
        }

        private void OnCloseClicked(object sender, RoutedEventArgs e)
        {
            // Setting a false result marks the dialog as cancelled unless a license was already
            // validated.
            DialogResult = false;
            Close();
        }

        private void OnLearnMoreClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Shell execution opens the portal address with the system's default handler; a
                // failure is shown in the status line rather than thrown.
                Process.Start(new ProcessStartInfo
                {
                    FileName = ModelExplorerStrings.LicensePortalUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                SetStatus(ModelExplorerStrings.OpenLicensePortalFailedPrefix + ex.Message, isError: true);
            }
        }

        private void FocusInput()
        {
            licenseKeyBox.Focus();
            licenseKeyBox.SelectAll();
        }
    }
}
