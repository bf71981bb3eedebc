using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Licensing;

namespace LORVATOR.Licensing
{
    /// <summary>
    /// Outcome of an offline grace check: whether use is allowed and until when.
    /// </summary>
    public sealed record OfflineGraceResult(bool Allowed, DateTime? GraceUntilUtc);

    /// <summary>
    /// Licence client: JSON POSTs to the licence server, and the stored licence signed with the
    /// manufacturer key.
    /// </summary>
    public class LicenseService : ILicenseService
    {
        private const string UnreadableAnswer = "The licence server sent an unreadable answer.";
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Counted from the last successful validation; see TryUseOfflineGrace.
        /// </summary>
        private static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(7);
        /// <summary>
        /// Web defaults give camelCase names and case-insensitive reading, for server bodies and
        /// the stored licence alike.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        /// <summary>
        /// Hash of the machine name, computed once per process. It is sent with every request and
        /// stored in every licence built here.
        /// </summary>
        private static readonly string MachineFingerprint =
            ByteEncoder.A(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)));

        private readonly byte[] _signingKey;
        private readonly string _baseUrl;

        /// <summary>
        /// A null server URL means the LicenseServerUrl setting.
        /// </summary>
        public LicenseService(string manufacturerKey, string serverUrl)
        {
            // Throws on a null key.
            _signingKey = Encoding.UTF8.GetBytes(manufacturerKey ?? throw new ArgumentNullException(nameof(manufacturerKey)));
            // Exactly one trailing slash, so the relative paths below append correctly whether or
            // not the configured value ends with one.
            _baseUrl = (serverUrl ?? LORVATOR.Models.ModelExplorerSettings.Instance.LicenseServerUrl).TrimEnd('/') + "/";
        }

        /// <summary>
        /// DoNotVerify returns the path even when the folder does not exist yet; SaveLicense
        /// creates it.
        /// </summary>
        private static string StorePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "LORVATOR", "license.json");

        public Task<LicenseValidationResult> ValidateKeyAsync(string licenseKey, CancellationToken cancellationToken = default) =>
            CallAsync("licenses/validate", licenseKey, cancellationToken, LicenseValidationResult.Failure);

        public Task<LicenseValidationResult> ValidateAsync(string licenseKey, CancellationToken cancellationToken) => ValidateKeyAsync(licenseKey, cancellationToken);

        public Task<LicenseValidationResult> ValidateLicenseAsync(string licenseKey, CancellationToken cancellationToken) => ValidateKeyAsync(licenseKey, cancellationToken);

        public Task<LicenseActivationResult> ActivateLicenseAsync(string licenseKey, CancellationToken cancellationToken) =>
            CallAsync("licenses/activate", licenseKey, cancellationToken, LicenseActivationResult.Failure);

        public Task<LicenseActivationResult> ActivateLicenseKeyAsync(string licenseKey, CancellationToken cancellationToken) => ActivateLicenseAsync(licenseKey, cancellationToken);

        /// <summary>
        /// A 409 answer means every seat is taken.
        /// </summary>
        public Task<LeaseResult> TryAcquireLeaseAsync(string licenseKey, CancellationToken cancellationToken = default) =>
            CallAsync("leases/acquire", licenseKey, cancellationToken, LeaseResult.Failure,
                message => LeaseResult.SeatFull(null, null, message));

        /// <summary>
        /// Reclaiming and refreshing are both a plain lease acquire. A full pool comes back as
        /// SeatFull, not as a failure.
        /// </summary>
        public Task<LeaseResult> ReclaimAsync(string licenseKey, CancellationToken cancellationToken) => TryAcquireLeaseAsync(licenseKey, cancellationToken);

        public Task<LeaseResult> RefreshLicenseFromServerAsync(string licenseKey, CancellationToken cancellationToken) => TryAcquireLeaseAsync(licenseKey, cancellationToken);

        /// <summary>
        /// Throws when the server does not answer 2xx.
        /// </summary>
        public async Task ReleaseLeaseAsync(string licenseKey, CancellationToken cancellationToken)
        {
            // Unlike CallAsync, timeouts and unreachable-server errors from PostAsync reach the
            // caller unmapped.
            var (status, body) = await PostAsync("leases/release", licenseKey, cancellationToken).ConfigureAwait(false);
            if ((int)status >= 300)
            {
                throw new HttpRequestException(ReadMessage(status, body), null, status);
            }
        }

        public Task ReleaseAsync(string licenseKey, CancellationToken cancellationToken) => ReleaseLeaseAsync(licenseKey, cancellationToken);

        /// <summary>
        /// A licence from the server's answer, validated now on this machine; what the answer
        /// lacks is taken from <paramref name="existing"/>.
        /// </summary>
        public LicenseInfo BuildLicenseFromServer(string licenseKey, LicenseValidationResult result, LicenseInfo existing)
        {
            // Fields the answer leaves null keep the existing value. AIEnabled always comes from
            // the answer, and IsTrial only from the existing licence. LastValidatedUtc is reset,
            // which restarts the offline grace window.
            return new LicenseInfo
            {
                Key = licenseKey,
                ExpiresOn = result.ExpiresOn ?? existing?.ExpiresOn,
                LastValidatedUtc = DateTime.UtcNow,
                AIEnabled = result.AIEnabled,
                Tier = result.Tier ?? existing?.Tier,
                MachineFingerprint = MachineFingerprint,
                EntitledPacks = result.LicensedProducts ?? existing?.EntitledPacks,
                IsTrial = existing?.IsTrial ?? false,
                Assertion = result.Assertion ?? existing?.Assertion,
            };
        }

        public LicenseInfo BuildSyntheticLicenseInfo(string licenseKey, LicenseValidationResult result, LicenseInfo existing) => BuildLicenseFromServer(licenseKey, result, existing);

        /// <summary>
        /// The stored licence, or null when it is missing, unreadable or its signature does not match.
        /// </summary>
        public LicenseInfo LoadStoredLicense()
        {
            try
            {
                // Any read or parse failure, including a missing file, lands in the catch and
                // yields null.
                var stored = JsonSerializer.Deserialize<StoredLicense>(File.ReadAllText(StorePath), JsonOptions);
                // The HMAC covers the License string exactly as stored. Keeping the licence as
                // nested JSON text means nothing is re-serialised before checking, which could
                // change the bytes.
                return stored?.License != null && stored.Hmac == Sign(stored.License)
                    ? JsonSerializer.Deserialize<LicenseInfo>(stored.License, JsonOptions)
                    : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void SaveLicense(LicenseInfo license)
        {
            // The same json string is signed and stored, so LoadStoredLicense can check it byte
            // for byte.
            var json = JsonSerializer.Serialize(license, JsonOptions);
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
            File.WriteAllText(StorePath, JsonSerializer.Serialize(new StoredLicense(json, Sign(json)), JsonOptions));
        }

        public void ClearCachedLicense()
        {
            if (File.Exists(StorePath))
            {
                File.Delete(StorePath);
            }
        }

        /// <summary>
        /// Allowed while the last validation is under 7 days old and the licence has not expired.
        /// </summary>
        public OfflineGraceResult TryUseOfflineGrace(LicenseInfo license)
        {
            // A null licence gives a null graceUntil. The lifted comparison is then false, so
            // access is refused and license is never dereferenced. Example: validated 3 days ago
            // leaves 4 days; exactly 7 days or more is refused.
            var graceUntil = license?.LastValidatedUtc + OfflineGrace;
            var now = DateTime.UtcNow;
            var allowed = graceUntil > now && (license.ExpiresOn == null || license.ExpiresOn > now);
            return new OfflineGraceResult(allowed, graceUntil);
        }

        /// <summary>
        /// Maps the answer: 2xx read onto the result, 409 to <paramref name="conflict"/> when given,
        /// other 4xx refused, 5xx server error, no answer network error. The caller's own
        /// cancellation is rethrown.
        /// </summary>
        private async Task<T> CallAsync<T>(string path, string licenseKey, CancellationToken cancellationToken,
            Func<string, bool, bool, T> failure, Func<string, T> conflict = null)
            where T : class
        {
            HttpStatusCode status;
            string body;
            // When no answer arrives, the first failure flag is set. A cancellation the caller did
            // not request is reported as a timeout; the caller's own passes through.
            try
            {
                (status, body) = await PostAsync(path, licenseKey, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return failure("The licence server did not answer in time.", true, false);
            }
            catch (HttpRequestException ex)
            {
                return failure("The licence server could not be reached: " + ex.Message, true, false);
            }

            if ((int)status < 300)
            {
                try
                {
                    // A body of JSON null deserialises to null and is reported like malformed
                    // JSON, with the second flag set.
                    return JsonSerializer.Deserialize<T>(body, JsonOptions) ?? failure(UnreadableAnswer, false, true);
                }
                catch (JsonException)
                {
                    return failure(UnreadableAnswer, false, true);
                }
            }

            var message = ReadMessage(status, body);
            // 409 only maps to conflict when the caller supplies one; otherwise it is an ordinary
            // refusal.
            if (status == HttpStatusCode.Conflict && conflict != null)
            {
                return conflict(message);
            }

            // The second flag is set only for 5xx: 503 sets it, 404 does not.
            return failure(message, false, (int)status >= 500);
        }

        private async Task<(HttpStatusCode Status, string Body)> PostAsync(string path, string licenseKey, CancellationToken cancellationToken)
        {
            // The body is {licenseKey, machineFingerprint} in camelCase.
            using var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + path)
            {
                Content = JsonContent.Create(new { licenseKey, machineFingerprint = MachineFingerprint }, options: JsonOptions),
            };
            using var response = await SharedHttp.SendAsync2(request, RequestTimeout, cancellationToken).ConfigureAwait(false);
            // Status and body are read inside the using scope, before the response is disposed.
            return (response.StatusCode, await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        }

        /// <summary>
        /// The "message" of a JSON error body, else the status code.
        /// </summary>
        private static string ReadMessage(HttpStatusCode status, string body)
        {
            try
            {
                // An empty or non-JSON body throws JsonException and falls back to the status
                // text. For example, 503 gives "The licence server answered 503
                // (ServiceUnavailable)."
                using var document = JsonDocument.Parse(body);
                if (document.RootElement.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String)
                {
                    return message.GetString();
                }
            }
            catch (JsonException)
            {
            }

            return $"The licence server answered {(int)status} ({status}).";
        }

        private string Sign(string json)
        {
            // The key is the UTF-8 bytes of the manufacturer key given to the constructor.
            using var hmac = new HMACSHA256(_signingKey);
            return ByteEncoder.A(hmac.ComputeHash(Encoding.UTF8.GetBytes(json)));
        }

        private sealed record StoredLicense(string License, string Hmac);
    }
}
