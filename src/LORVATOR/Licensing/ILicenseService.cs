using System.Threading;
using System.Threading.Tasks;

namespace LORVATOR.Licensing
{
    /// <summary>
    /// The licence server calls that LeaseManager and LicenseDialog make.
    /// </summary>
    public interface ILicenseService
    {
        /// <summary>
        /// In LicenseService the members pair up onto the same server call: both validate methods,
        /// both activate methods, reclaim and refresh (both a lease acquire), and both release
        /// methods.
        /// </summary>
        Task<LicenseValidationResult> ValidateAsync(string licenseKey, CancellationToken cancellationToken);

        Task<LicenseValidationResult> ValidateLicenseAsync(string licenseKey, CancellationToken cancellationToken);

        Task<LicenseActivationResult> ActivateLicenseAsync(string licenseKey, CancellationToken cancellationToken);

        Task<LicenseActivationResult> ActivateLicenseKeyAsync(string licenseKey, CancellationToken cancellationToken);

        Task<LeaseResult> ReclaimAsync(string licenseKey, CancellationToken cancellationToken);

        Task<LeaseResult> RefreshLicenseFromServerAsync(string licenseKey, CancellationToken cancellationToken);

        Task ReleaseAsync(string licenseKey, CancellationToken cancellationToken);

        Task ReleaseLeaseAsync(string licenseKey, CancellationToken cancellationToken);

        LicenseInfo BuildSyntheticLicenseInfo(string licenseKey, LicenseValidationResult result, LicenseInfo existing);

        void ClearCachedLicense();
    }
}
