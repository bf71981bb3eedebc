/*
 * Mutable holder for one session's license data; only the start timestamps are set on
 * construction.
 */
using System;

namespace App.Licensing
{
    internal sealed class SessionState
    {
        internal string LicenseKey;
        internal string MachineFingerprint;
        internal string AssertionToken;
        internal string ClientVersion;
        internal Status LeaseStatus;
        /// <summary>
        /// UTC calendar day only, with the time of day zeroed.
        /// </summary>
        internal DateTime StartedDate = DateTime.UtcNow.Date;
        internal long StartedUnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }
}
