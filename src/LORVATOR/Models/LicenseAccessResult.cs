using LORVATOR.Licensing;

namespace LORVATOR.Models
{
    /// <summary>
    /// Outcome of a licence check: access granted, refused, or cancelled by the user.
    /// </summary>
    public sealed class LicenseAccessResult
    {
        /// <summary>
        /// Private, so every instance comes from a factory. Only FromSuccess sets HasAccess and
        /// License, and only FromCancellation sets WasCancelled. An error leaves both flags false
        /// and License null.
        /// </summary>
        private LicenseAccessResult()
        {
        }

        public bool HasAccess { get; private set; }

        public bool WasCancelled { get; private set; }

        public bool UsedOfflineFallback { get; private set; }

        public string Message { get; private set; }

        public LicenseInfo License { get; private set; }

        public static LicenseAccessResult FromSuccess(LicenseInfo license, bool usedOfflineFallback, string message) =>
            new LicenseAccessResult { HasAccess = true, License = license, UsedOfflineFallback = usedOfflineFallback, Message = message };

        public static LicenseAccessResult FromError(string message) =>
            new LicenseAccessResult { Message = message };

        public static LicenseAccessResult FromCancellation(string message) =>
            new LicenseAccessResult { WasCancelled = true, Message = message };
    }
}
