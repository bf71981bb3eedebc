namespace LORVATOR.Models
{
    /// <summary>
    /// Texts shown by the licence dialog.
    /// </summary>
    public static class ModelExplorerStrings
    {
        /// <summary>
        /// Constants are copied into every assembly that uses them, so changing a text means
        /// rebuilding those too. Entries ending in Prefix end with a space, as lead-ins for a
        /// detail appended after them.
        /// </summary>
        public const string ActivatingLicense = "Activating the licence key...";
        public const string ActivationCompleted = "Licence key activated. Check the licence to load it.";
        public const string ActivationFailed = "Licence activation failed.";
        public const string ActivationKeyRequired = "Enter a licence key to activate.";
        public const string ActivationNetworkErrorPrefix = "Network error: ";
        public const string ActivationRequestFailed = "The activation request failed.";
        public const string ActivationSuccess = "Licence activated.";
        public const string ActivationUnexpectedErrorPrefix = "Unexpected error: ";
        public const string AllFloatingSeatsInUse = "All floating seats are in use.";
        public const string AutoLicenseCouldNotBeLoaded = "The licence was activated but could not be loaded.";
        public const string CheckingLicense = "Checking the licence...";
        public const string LeaseActivatedReady = "Floating seat leased; ready.";
        public const string LicenseCouldNotBeLoaded = "The licence could not be loaded.";
        public const string LicenseKeyRequired = "Enter a licence key.";
        public const string LicensePortalUrl = "https://licensing.example.com/";
        public const string OpenLicensePortalFailedPrefix = "Could not open the licence portal: ";
        public const string VerifyLicenseServerFailed = "Could not reach the licence server.";
        public const string VerifyingLicenseServer = "Verifying with the licence server...";
    }
}
