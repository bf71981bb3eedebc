using System;
using App.Licensing;

namespace LORVATOR.Licensing;

/// <summary>
/// License information model
/// </summary>
public class LicenseInfo
{
    /// <summary>
    /// License key
    /// </summary>
    public string? Key { get; set; }

    /// <summary>
    /// Expiration date (null = perpetual)
    /// </summary>
    public DateTime? ExpiresOn { get; set; }

    /// <summary>
    /// Last successful validation timestamp (UTC) - for grace period
    /// </summary>
    public DateTime? LastValidatedUtc { get; set; }

    /// <summary>
    /// AI suggestions enabled for this license
    /// </summary>
    public bool AIEnabled { get; set; }

    /// <summary>
    /// License tier (Early Access, Core, Plus, etc.)
    /// </summary>
    public string? Tier { get; set; }

    /// <summary>
    /// Machine fingerprint the license was activated on
    /// </summary>
    public string? MachineFingerprint { get; set; }

    /// <summary>
    /// Entitled product codes/packs from API
    /// </summary>
    public string[]? EntitledPacks { get; set; }

    /// <summary>
    /// Trial license flag
    /// </summary>
    public bool IsTrial { get; set; }

    /// <summary>
    /// Signed license assertion
    /// </summary>
    public string? Assertion { get; set; }
}

/// <summary>
/// Result of license validation
/// </summary>
public class LicenseValidationResult
{
    /// <summary>
    /// Whether the license is valid
    /// </summary>
    public bool IsValid { get; set; }

    /// <summary>
    /// Whether the failure is due to network connectivity (not API rejection)
    /// </summary>
    public bool IsNetworkError { get; set; }

    /// <summary>
    /// Whether the failure is due to server error (advisory, not user's fault)
    /// </summary>
    public bool IsServerError { get; set; }

    /// <summary>
    /// Result message
    /// </summary>
    public string? Message { get; set; }

    /// <summary>
    /// License expiration date
    /// </summary>
    public DateTime? ExpiresOn { get; set; }

    /// <summary>
    /// AI suggestions enabled
    /// </summary>
    public bool AIEnabled { get; set; }

    /// <summary>
    /// True if the license is valid but the plugin version is too old (forced upgrade)
    /// </summary>
    public bool IsVersionBlocked { get; set; }

    /// <summary>
    /// Minimum required version from API (set when IsVersionBlocked is true)
    /// </summary>
    public string? MinimumVersion { get; set; }

    /// <summary>
    /// Download URL from API for upgrade (set when IsVersionBlocked is true)
    /// </summary>
    public string? DownloadUrl { get; set; }

    /// <summary>
    /// License tier from API
    /// </summary>
    public string? Tier { get; set; }

    /// <summary>
    /// Licensed product codes from API (e.g. ["MEP_CORE", "ARCH_MIN"])
    /// </summary>
    public string[]? LicensedProducts { get; set; }

    /// <summary>
    /// Signed license assertion
    /// </summary>
    public string? Assertion { get; set; }

    /// <summary>
    /// Verification status of the assertion
    /// </summary>
    public Option AssertionStatus { get; set; }

    /// <summary>
    /// Whether this is a floating (time-limited) lease
    /// </summary>
    public bool IsFloating { get; set; }

    /// <summary>
    /// UTC expiry of the floating lease
    /// </summary>
    public DateTime? LeaseExpiresUtc { get; set; }

    /// <summary>
    /// Sets only validity, expiry, AI flag and message. Tier, LicensedProducts, Assertion and the
    /// lease fields stay null or default unless the caller assigns them afterwards.
    /// </summary>
    public static LicenseValidationResult Success(DateTime? expiresOn, bool aiEnabled = false, string? message = null)
    {
        return new LicenseValidationResult
        {
            IsValid = true,
            ExpiresOn = expiresOn,
            AIEnabled = aiEnabled,
            Message = message
        };
    }

    /// <summary>
    /// Network and server flags may both be true, since the factory does not make them exclusive.
    /// IsVersionBlocked stays false, which separates this from VersionBlocked.
    /// </summary>
    public static LicenseValidationResult Failure(string message, bool networkError = false, bool serverError = false)
    {
        return new LicenseValidationResult
        {
            IsValid = false,
            Message = message,
            IsNetworkError = networkError,
            IsServerError = serverError
        };
    }

    /// <summary>
    /// IsValid is false here too, so callers must test IsVersionBlocked before treating the result
    /// as an ordinary failure. ExpiresOn, Tier and the AI flag are left unset even when the licence
    /// itself is valid.
    /// </summary>
    public static LicenseValidationResult VersionBlocked(string message, string minimumVersion, string downloadUrl)
    {
        return new LicenseValidationResult
        {
            IsValid = false,
            IsVersionBlocked = true,
            Message = message,
            MinimumVersion = minimumVersion,
            DownloadUrl = downloadUrl
        };
    }
}

/// <summary>
/// Result of license activation against the API
/// </summary>
public class LicenseActivationResult
{
    /// <summary>
    /// Whether the activation succeeded
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    /// Whether the failure is due to network error
    /// </summary>
    public bool IsNetworkError { get; set; }

    /// <summary>
    /// Whether the failure is due to server error
    /// </summary>
    public bool IsServerError { get; set; }

    /// <summary>
    /// Result message
    /// </summary>
    public string? Message { get; set; }

    /// <summary>
    /// Activation ID returned by server
    /// </summary>
    public int? ActivationId { get; set; }

    /// <summary>
    /// Number of activations used
    /// </summary>
    public int? ActivationsUsed { get; set; }

    /// <summary>
    /// Number of activations allowed
    /// </summary>
    public int? ActivationsLimit { get; set; }

    /// <summary>
    /// ActivationsUsed and ActivationsLimit stay null on success. Callers that show usage counts
    /// must set them separately or handle null.
    /// </summary>
    public static LicenseActivationResult Success(int activationId, string? message = null)
    {
        return new LicenseActivationResult
        {
            IsSuccess = true,
            ActivationId = activationId,
            Message = message
        };
    }

    /// <summary>
    /// ActivationId stays null on failure, so a non-null ActivationId only comes from Success or
    /// from a later assignment.
    /// </summary>
    public static LicenseActivationResult Failure(string message, bool networkError = false, bool serverError = false)
    {
        return new LicenseActivationResult
        {
            IsSuccess = false,
            Message = message,
            IsNetworkError = networkError,
            IsServerError = serverError
        };
    }
}

/// <summary>
/// Result of a floating-seat lease request
/// </summary>
public class LeaseResult
{
    /// <summary>
    /// True when the seat was granted and an assertion was returned.
    /// </summary>
    public bool IsGranted { get; set; }

    /// <summary>
    /// True when the pool is at its concurrency cap - no seat available right now.
    /// </summary>
    public bool IsSeatFull { get; set; }

    /// <summary>
    /// True when the failure is a connectivity issue (not an API rejection).
    /// </summary>
    public bool IsNetworkError { get; set; }

    /// <summary>
    /// True when the failure is a server error.
    /// </summary>
    public bool IsServerError { get; set; }

    /// <summary>
    /// Human-readable message for logging / UI.
    /// </summary>
    public string? Message { get; set; }

    /// <summary>
    /// UTC expiry of the granted lease.
    /// </summary>
    public DateTime? LeaseExpiresUtc { get; set; }

    /// <summary>
    /// Raw signed assertion string.
    /// </summary>
    public string? Assertion { get; set; }

    /// <summary>
    /// Verification status of the assertion.
    /// </summary>
    public Option AssertionStatus { get; set; }

    /// <summary>
    /// Current seats used (populated on SeatFull)
    /// </summary>
    public int? SeatsUsed { get; set; }

    /// <summary>
    /// Total seats limit (populated on SeatFull)
    /// </summary>
    public int? SeatsLimit { get; set; }

    /// <summary>
    /// AssertionStatus is always set to Option.Member0 here, even when assertion is null. SeatFull
    /// and Failure leave AssertionStatus at the enum default instead.
    /// </summary>
    public static LeaseResult Granted(DateTime? leaseExpiresUtc, string? assertion, string? message = null)
    {
        return new LeaseResult
        {
            IsGranted      = true,
            LeaseExpiresUtc = leaseExpiresUtc,
            Assertion      = assertion,
            AssertionStatus = Option.Member0,
            Message        = message
        };
    }

    /// <summary>
    /// IsGranted stays false. Seat counts may be null when the caller has none, so any display must
    /// not assume both are present.
    /// </summary>
    public static LeaseResult SeatFull(int? seatsUsed, int? seatsLimit, string? message = null)
    {
        return new LeaseResult
        {
            IsSeatFull = true,
            SeatsUsed  = seatsUsed,
            SeatsLimit = seatsLimit,
            Message    = message
        };
    }

    /// <summary>
    /// Both IsGranted and IsSeatFull stay false, which is how a plain failure is told apart from a
    /// full pool.
    /// </summary>
    public static LeaseResult Failure(string message, bool networkError = false, bool serverError = false)
    {
        return new LeaseResult
        {
            Message        = message,
            IsNetworkError = networkError,
            IsServerError  = serverError
        };
    }
}
