using System;
using System.Windows.Interop;
using LORVATOR.Licensing;
using LORVATOR.Models;
using LORVATOR.Views;

namespace App.Licensing
{
    /// <summary>
    /// Decides whether the add-in may run by revalidating the stored license, leasing a seat or
    /// falling back to the license dialog, and it keeps the lease manager in step with that
    /// decision.
    /// </summary>
    public class LicenseGate
    {
        private readonly LicenseService _licenseManager;
        private readonly LeaseManager _heartbeatScheduler;
        private LicenseInfo _currentLicense;
        private string _lastStatusMessage;

        /// <summary>
        /// Whether the lease manager currently holds an active session.
        /// </summary>
        public bool IsSessionActive => _heartbeatScheduler.IsActive;

        /// <summary>
        /// Subscribes a handler to the lease expiry notification.
        /// </summary>
        /// <param name="handler">Action to invoke when the lease expires.</param>
        public void AddChangeHandler(Action handler) => _heartbeatScheduler.Expired += handler;

        /// <summary>
        /// Unsubscribes the given handler from the lease expiry notification.
        /// </summary>
        /// <param name="handler">The action previously registered.</param>
        public void RemoveChangeHandler(Action handler) => _heartbeatScheduler.Expired -= handler;

        /// <summary>
        /// Retrieve the most recent license status message produced by the service.
        /// </summary>
        /// <returns>The last status message string, or <c>null</c> if no message has been set.</returns>
        public string GetStatusMessage()
        {
            return _lastStatusMessage;
        }

        private void UpdateStatusMessage(string message)
        {
            _lastStatusMessage = message;
        }

        /// <summary>
        /// Current license information for the running service.
        /// </summary>
        /// <remarks>
        /// If no license has been loaded, the stored license is loaded and cached before it is returned.
        /// </remarks>
        /// <returns>The LicenseInfo representing the current license, or <c>null</c> if no license is available.</returns>
        public LicenseInfo GetLicenseInfo()
        {
            if (_currentLicense == null)
            {
                _currentLicense = _licenseManager.LoadStoredLicense();
            }

            return _currentLicense;
        }

        /// <summary>
        /// Constructs a LicenseGate, optionally using a provided LicenseService.
        /// </summary>
        /// <param name="manager">Optional custom LicenseService. If null, one is created with the manufacturer key and no server URL.</param>
        public LicenseGate(LicenseService manager = null)
        {
            _licenseManager = manager ?? new LicenseService(
                Localization.Messages.ManufacturerPrivateKey, null);
            _heartbeatScheduler = new LeaseManager(_licenseManager, new LicenseLogger());
            _currentLicense = _licenseManager.LoadStoredLicense();
        }

        /// <summary>
        /// Ensures a valid license is available for the current session, validating an existing license or by prompting the user if needed.
        /// </summary>
        /// <param name="ownerHandle">Window handle to attach any license UI dialog as an owner (use IntPtr.Zero for no owner).</param>
        /// <returns>
        /// A LicenseAccessResult describing whether a valid license was obtained. If the current license is validated successfully the result contains that license; if the user cancels a presented dialog or a valid license cannot be obtained, the result indicates failure and may include an optional status message.
        /// </returns>
        public LicenseAccessResult RequestAccess(IntPtr ownerHandle)
        {
            // Waits for any background lease task first, such as a release started by an earlier
            // failed check, so that it cannot overlap the session activated below.
            _heartbeatScheduler.AwaitBackgroundTask();

            var existing = GetLicenseInfo();
            if (existing != null)
            {
                Logger.LogWarning(Localization.Messages.StartupValidationAttempt);
                // This blocks the calling thread until the server answers, so RequestAccess must
                // not be called from a context that the async validation itself needs in order to
                // complete.
                var validationResult = _licenseManager.ValidateKeyAsync(existing.Key).GetAwaiter().GetResult();
                if (validationResult.IsValid)
                {
                    var refreshed = _licenseManager.BuildLicenseFromServer(existing.Key, validationResult, existing);
                    _licenseManager.SaveLicense(refreshed);
                    _currentLicense = refreshed;
                    _heartbeatScheduler.Activate(
                        refreshed.Key,
                        validationResult.IsFloating || LeaseManager.HasValidAssertion(refreshed),
                        validationResult.LeaseExpiresUtc);

                    var statusMessage = validationResult.Message ?? BuildSuccessMessage(refreshed);
                    UpdateStatusMessage(statusMessage);
                    return LicenseAccessResult.FromSuccess(refreshed, false, statusMessage);
                }

                // A network error here means the server was not reached, so the verdict is unknown
                // and offline grace is tried before the user is asked for a key.
                if (validationResult.IsNetworkError)
                {
                    var grace = _licenseManager.TryUseOfflineGrace(existing);
                    if (grace.Allowed)
                    {
                        var message = $"{Localization.Messages.StartupGraceMessagePrefix}{existing.ExpiresOn:yyyy-MM-dd}.";
                        Logger.LogError(Localization.Messages.StartupServerUnavailable);
                        // Offline use only starts a lease session, bounded by the grace end, for
                        // licenses that carry a valid assertion; others run without one.
                        if (LeaseManager.HasValidAssertion(existing))
                        {
                            _heartbeatScheduler.Activate(existing.Key, true, grace.GraceUntilUtc);
                        }

                        UpdateStatusMessage(message);
                        return LicenseAccessResult.FromSuccess(existing, true, message);
                    }

                    var failureMessage = !string.IsNullOrWhiteSpace(validationResult.Message)
                        ? validationResult.Message
                        : Localization.Messages.StartupOfflineGraceExpired;
                    Logger.LogError(Localization.Messages.StartupValidationFailed + failureMessage);
                    // The cached license is dropped before prompting, so a cancelled dialog leaves
                    // no license cached and the next GetLicenseInfo reloads it from storage.
                    _currentLicense = null;
                    return PromptForLicense(ownerHandle, failureMessage, existing?.Key);
                }

                // Validation failed without a network error, so the key is treated as one that may
                // need a seat, and the check is repeated once after a seat is granted.
                var leaseResult = _licenseManager.TryAcquireLeaseAsync(existing.Key).GetAwaiter().GetResult();
                if (leaseResult.IsGranted)
                {
                    var refreshedValidation = _licenseManager.ValidateKeyAsync(existing.Key).GetAwaiter().GetResult();
                    if (refreshedValidation.IsValid)
                    {
                        var refreshed = _licenseManager.BuildLicenseFromServer(existing.Key, refreshedValidation, existing);
                        _licenseManager.SaveLicense(refreshed);
                        _currentLicense = refreshed;
                        _heartbeatScheduler.Activate(
                            refreshed.Key,
                            true,
                            refreshedValidation.LeaseExpiresUtc ?? leaseResult.LeaseExpiresUtc);

                        var statusMessage = refreshedValidation.Message ?? BuildSuccessMessage(refreshed);
                        UpdateStatusMessage(statusMessage);
                        Logger.LogWarning(Localization.Messages.StartupValidationSuccess);
                        return LicenseAccessResult.FromSuccess(refreshed, false, statusMessage);
                    }

                    // The seat is granted but confirmation is unreachable, so access is allowed
                    // under that lease and the stored license is left unchanged.
                    if (refreshedValidation.IsNetworkError || refreshedValidation.IsServerError)
                    {
                        _heartbeatScheduler.Activate(existing.Key, true, leaseResult.LeaseExpiresUtc);
                        UpdateStatusMessage(Localization.Messages.StartupVerificationUnavailable);
                        Logger.LogError(Localization.Messages.StartupValidationRefreshFailed);
                        return LicenseAccessResult.FromSuccess(existing, false, Localization.Messages.StartupVerificationUnavailable);
                    }

                    // The server reached a verdict and rejected the key, so the seat just taken is
                    // handed back before the user is prompted.
                    _heartbeatScheduler.ReleaseInBackground(existing.Key);
                    var failureMessage = !string.IsNullOrWhiteSpace(refreshedValidation.Message)
                        ? refreshedValidation.Message
                        : Localization.Messages.StartupLicenseValidationFailed;
                    Logger.LogError(Localization.Messages.StartupLeaseValidationFailed + failureMessage);
                    return PromptForLicense(ownerHandle, failureMessage, existing.Key);
                }

                // No seat is free. This path returns an error without showing the dialog, because
                // a new key would not free a seat.
                if (leaseResult.IsSeatFull)
                {
                    var message = !string.IsNullOrWhiteSpace(leaseResult.Message)
                        ? leaseResult.Message
                        : Localization.Messages.StartupSeatLimitExceeded;
                    Logger.LogError(Localization.Messages.StartupNoSeatsAvailable);
                    UpdateStatusMessage(message);
                    return LicenseAccessResult.FromError(message);
                }

                if (leaseResult.IsNetworkError)
                {
                    var grace = _licenseManager.TryUseOfflineGrace(existing);
                    if (grace.Allowed)
                    {
                        Logger.LogError(Localization.Messages.StartupLeaseServerUnavailable);
                        if (LeaseManager.HasValidAssertion(existing))
                        {
                            _heartbeatScheduler.Activate(existing.Key, true, grace.GraceUntilUtc);
                        }

                        UpdateStatusMessage(Localization.Messages.StartupOfflineMessage);
                        return LicenseAccessResult.FromSuccess(existing, true, Localization.Messages.StartupOfflineMessage);
                    }

                    // When grace has run out, the lease server's own message is preferred over the
                    // generic grace-expired text.
                    var failureMessage = !string.IsNullOrWhiteSpace(leaseResult.Message)
                        ? leaseResult.Message
                        : Localization.Messages.StartupOfflineGraceExpired;
                    return PromptForLicense(ownerHandle, failureMessage, existing.Key);
                }

                // For any other outcome, the validation message takes priority over the lease
                // message, and both fall back to a generic failure text.
                var finalMessage = !string.IsNullOrWhiteSpace(validationResult.Message)
                    ? validationResult.Message
                    : !string.IsNullOrWhiteSpace(leaseResult.Message)
                        ? leaseResult.Message
                        : Localization.Messages.StartupLicenseValidationFailed;
                Logger.LogError(Localization.Messages.StartupFinalValidationFailed + finalMessage);
                _currentLicense = null;
                return PromptForLicense(ownerHandle, finalMessage, existing.Key);
            }

            // With no stored license, the user has to enter a key before access is granted.
            return PromptForLicense(ownerHandle, Localization.Messages.StartupInitialPrompt, null);
        }

        /// <summary>
        /// Prompts the user to enter or refresh a license and persists any successfully validated license.
        /// </summary>
        /// <param name="ownerHandle">Native window handle to use as the dialog owner; pass <see cref="IntPtr.Zero"/> to show a modal dialog without an owner.</param>
        /// <param name="customMessage">Optional message to display in the dialog.</param>
        /// <returns>A <see cref="LicenseAccessResult"/> representing the outcome of the prompt: success with validated license info, a cancellation result, or a failure result containing an optional error message.</returns>
        public LicenseAccessResult ShowDialogWithMessage(IntPtr ownerHandle, string customMessage = null)
        {
            // Offers the current key, if any, so the dialog can refresh it instead of starting
            // empty.
            return PromptForLicense(ownerHandle, customMessage, GetLicenseInfo()?.Key);
        }

        /// <summary>
        /// Releases the lease session; with clearLease true the lease itself is cleared as well as
        /// paused.
        /// </summary>
        public void SetHeartbeatPaused(bool clearLease = false) =>
            _heartbeatScheduler.Release(clearLease);

        /// <summary>
        /// Shows the license dialog modally and turns its outcome into a LicenseAccessResult.
        /// Success saves the license, caches it and starts the lease session.
        /// </summary>
        private LicenseAccessResult PromptForLicense(IntPtr ownerHandle, string customMessage, string existingKey)
        {
            var dialog = new LicenseDialog(_licenseManager, existingKey, customMessage);

            // IntPtr.Zero leaves the dialog without an owner; otherwise it is tied to the host
            // window so it stays in front of it.
            if (ownerHandle != IntPtr.Zero)
            {
                new WindowInteropHelper(dialog).Owner = ownerHandle;
            }

            var result = dialog.ShowDialog();
            // ShowDialog returns a nullable bool, and only true counts as acceptance; false or
            // null fall through to the cancel and failure checks.
            if (result == true)
            {
                var validated = dialog.ValidatedLicense;
                _licenseManager.SaveLicense(validated);
                _currentLicense = validated;
                // The key is read null-safely, so a dialog that accepts without a license still
                // activates with a null key and does not throw here.
                _heartbeatScheduler.Activate(
                    validated?.Key,
                    dialog.IsFloatingLicense,
                    dialog.LeaseExpiresUtc);

                var successMessage = BuildSuccessMessage(validated);
                UpdateStatusMessage(successMessage);
                Logger.LogWarning(Localization.Messages.StartupLicenseValidated);
                return LicenseAccessResult.FromSuccess(validated, false, successMessage);
            }

            if (dialog.DialogWasCancelled)
            {
                Logger.LogError(Localization.Messages.StartupCancelled);
                string cancelMessage = Localization.Messages.PromptCancelled;
                UpdateStatusMessage(cancelMessage);
                return LicenseAccessResult.FromCancellation(cancelMessage);
            }

            // A non-cancelled failure reports the message the dialog was opened with, such as a
            // server failure reason, and falls back to a generic text.
            var failureMessage = !string.IsNullOrWhiteSpace(customMessage)
                ? customMessage
                : Localization.Messages.StartupUnableToObtain;
            Logger.LogError(Localization.Messages.StartupValidationIssue);
            UpdateStatusMessage(failureMessage);
            return LicenseAccessResult.FromError(failureMessage);
        }

        /// <summary>
        /// Example: a license that expires on 2025-03-01 gets the prefix, "2025-03-01" and the
        /// suffix. A null license, or one with no expiry, gets the staff-license text.
        /// </summary>
        private static string BuildSuccessMessage(LicenseInfo license)
        {
            return license?.ExpiresOn.HasValue == true
                ? $"{Localization.Messages.StartupExpiresPrefix}{license.ExpiresOn.Value:yyyy-MM-dd}{Localization.Messages.StartupExpiresSuffix}"
                : Localization.Messages.StartupStaffLicense;
        }

        /// <summary>
        /// Adapts the static Logger to the ILogger that LeaseManager takes.
        /// </summary>
        private sealed class LicenseLogger : ILogger
        {
            public void Log(string message)
            {
                Logger.Log(message);
            }

            public void LogWarning(string message)
            {
                Logger.LogWarning(message);
            }

            public void LogError(string message)
            {
                Logger.LogError(message);
            }

            /// <summary>
            /// Without an exception, this overload logs at debug level, which is lower than the
            /// single-argument Log.
            /// </summary>
            public void Log(string message, Exception exception = null)
            {
                if (exception != null)
                {
                    Logger.Log(message, exception);
                    return;
                }

                Logger.LogDebug(message);
            }
        }
    }
}
