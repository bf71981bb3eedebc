using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Licensing;
using LicenseServer;
using LORVATOR.Licensing;
using Xunit;

namespace LORVATOR.Tests
{
    /// <summary>
    /// Points the user's application data at a temp folder for the whole test process, so no test
    /// touches a real stored licence. On Linux .NET takes it from XDG_CONFIG_HOME.
    /// </summary>
    internal static class TestAppData
    {
        /// <summary>
        /// A GUID in the folder name keeps concurrent test runs from sharing one folder.
        /// </summary>
        internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "lorvator-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// A module initializer runs before any other code in this assembly, so the variable is set
        /// before anything reads the application data path.
        /// </summary>
        [ModuleInitializer]
        internal static void Redirect()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
            // The whole folder, with the licence files the tests wrote, is deleted when the
            // process exits.
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// The refusing licence-server stand-in, started in-process on a free loopback port.
    /// </summary>
    public sealed class RefusingServerFixture : IDisposable
    {
        private readonly RefusingLicenseServer _server;

        public RefusingServerFixture()
        {
            Url = $"http://127.0.0.1:{FreePort()}/";
            _server = RefusingLicenseServer.Start(Url);
        }

        public string Url { get; }

        public void Dispose() => _server.Dispose();

        /// <summary>
        /// Binding port 0 makes the OS pick an unused port. The listener is stopped so the caller
        /// can bind that port itself.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    public class LicenseServiceTests : IClassFixture<RefusingServerFixture>
    {
        private const string Key = "TEST-KEY";
        private readonly RefusingServerFixture _server;

        public LicenseServiceTests(RefusingServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public async Task ServerCalls_AgainstStandIn_AreRefusedNotNetworkErrors()
        {
            // A server that answers with a refusal must yield a plain refusal from every call,
            // never a network or server error.
            var service = new LicenseService(Localization.Messages.ManufacturerPrivateKey, _server.Url);

            var validation = await service.ValidateKeyAsync(Key);
            Assert.False(validation.IsValid);
            Assert.False(validation.IsNetworkError);
            Assert.False(validation.IsServerError);
            Assert.Contains("refused", validation.Message);

            var activation = await service.ActivateLicenseAsync(Key, CancellationToken.None);
            Assert.False(activation.IsSuccess);
            Assert.False(activation.IsNetworkError);
            Assert.Contains("refused", activation.Message);

            var lease = await service.TryAcquireLeaseAsync(Key);
            Assert.False(lease.IsGranted);
            Assert.False(lease.IsSeatFull);
            Assert.False(lease.IsNetworkError);
            Assert.Contains("refused", lease.Message);
        }

        [Fact]
        public async Task ServerCall_WithNothingListening_IsNetworkError()
        {
            // A port taken fresh with nothing bound to it gives a connection failure, which must
            // be reported as a network error.
            var service = new LicenseService(Localization.Messages.ManufacturerPrivateKey,
                $"http://127.0.0.1:{RefusingServerFixture.FreePort()}/");

            var validation = await service.ValidateKeyAsync(Key);

            Assert.False(validation.IsValid);
            Assert.True(validation.IsNetworkError);
        }

        [Fact]
        public async Task ServerCall_CancelledByCaller_Throws()
        {
            var service = new LicenseService(Localization.Messages.ManufacturerPrivateKey, _server.Url);
            using var cts = new CancellationTokenSource();
            // The token is cancelled before the call. Cancellation must surface as an exception,
            // not as a failed result.
            cts.Cancel();

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.ValidateLicenseAsync(Key, cts.Token));
        }

        [Fact]
        public void StoredLicense_SavedAndLoadedBack()
        {
            var service = new LicenseService(Localization.Messages.ManufacturerPrivateKey, _server.Url);
            var saved = new LicenseInfo
            {
                Key = Key,
                ExpiresOn = new DateTime(2031, 5, 1),
                LastValidatedUtc = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc),
                Tier = "Core",
                EntitledPacks = new[] { "A", "B" },
            };

            service.SaveLicense(saved);
            var loaded = service.LoadStoredLicense();

            // This confirms the redirect took effect and the store file lies under the test
            // folder.
            Assert.StartsWith(TestAppData.Folder, StoreFile());
            Assert.Equal(saved.Key, loaded.Key);
            Assert.Equal(saved.ExpiresOn, loaded.ExpiresOn);
            Assert.Equal(saved.LastValidatedUtc, loaded.LastValidatedUtc);
            Assert.Equal(saved.Tier, loaded.Tier);
            Assert.Equal(saved.EntitledPacks, loaded.EntitledPacks);
        }

        [Theory]
        [InlineData("altered")]
        [InlineData("unreadable")]
        [InlineData("cleared")]
        public void StoredLicense_AlteredUnreadableOrCleared_LoadsAsNull(string change)
        {
            var service = new LicenseService(Localization.Messages.ManufacturerPrivateKey, _server.Url);
            service.SaveLicense(new LicenseInfo { Key = Key, ExpiresOn = new DateTime(2031, 5, 1) });
            var file = StoreFile();
            // This checks the redirect before the file is rewritten, so no real stored licence can
            // be overwritten.
            Assert.StartsWith(TestAppData.Folder, file);

            // Editing the saved text leaves valid JSON, so rejecting it needs a check beyond
            // parsing. All three cases must give null, not an exception.
            switch (change)
            {
                case "altered":
                    File.WriteAllText(file, File.ReadAllText(file).Replace("2031", "2099"));
                    break;
                case "unreadable":
                    File.WriteAllText(file, "not json");
                    break;
                default:
                    service.ClearCachedLicense();
                    break;
            }

            Assert.Null(service.LoadStoredLicense());
        }

        [Theory]
        [InlineData(1, null, true)]
        [InlineData(1, 30, true)]
        [InlineData(8, null, false)]
        [InlineData(1, -1, false)]
        public void OfflineGrace_AllowedWithinSevenDaysUntilExpiry(int daysSinceValidation, int? expiresInDays, bool allowed)
        {
            var service = new LicenseService(Localization.Messages.ManufacturerPrivateKey, _server.Url);
            // The grace window is seven days from the last validation. One day ago is inside it
            // and eight days is outside, and an expiry already passed refuses grace even inside
            // the window.
            var lastValidated = DateTime.UtcNow.AddDays(-daysSinceValidation);
            var license = new LicenseInfo
            {
                Key = Key,
                LastValidatedUtc = lastValidated,
                ExpiresOn = expiresInDays.HasValue ? DateTime.UtcNow.AddDays(expiresInDays.Value) : null,
            };

            var grace = service.TryUseOfflineGrace(license);

            Assert.Equal(allowed, grace.Allowed);
            // GraceUntilUtc is filled in whether or not grace is allowed.
            Assert.Equal(lastValidated.AddDays(7), grace.GraceUntilUtc);
        }

        /// <summary>
        /// This must match the service's storage location. DoNotVerify returns the path even before
        /// the folder exists.
        /// </summary>
        private static string StoreFile() => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "LORVATOR", "license.json");
    }

    public class LeaseManagerTests : IClassFixture<RefusingServerFixture>
    {
        private readonly RefusingServerFixture _server;

        public LeaseManagerTests(RefusingServerFixture server)
        {
            _server = server;
        }

        [Theory]
        [InlineData("{\"sub\":\"k\",\"leaseExpiresUtc\":\"2030-01-01T00:00:00Z\"}", true)]
        [InlineData("{\"sub\":\"k\",\"leaseExpiresUtc\":null}", false)]
        [InlineData("{\"sub\":\"k\"}", false)]
        [InlineData("%%%.sig", false)]
        public void HasValidAssertion_NeedsANonNullLeaseExpiryClaim(string payload, bool expected)
        {
            // JSON payloads are base64url-encoded without padding and given a placeholder second
            // segment. The last case is passed as it stands, so the payload cannot be decoded.
            var assertion = payload.StartsWith("{")
                ? Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig"
                : payload;

            Assert.Equal(expected, LeaseManager.HasValidAssertion(new LicenseInfo { Assertion = assertion }));
        }

        [Fact]
        public void Release_AfterActivate_SendsReleaseToServer()
        {
            var logger = new RecordingLogger();
            var manager = new LeaseManager(new LicenseService(Localization.Messages.ManufacturerPrivateKey, _server.Url), logger);
            // A floating activation with an expiry thirty minutes ahead starts a lease. Releasing
            // it then contacts the server, whose refusal is logged as exactly one error.
            manager.Activate("TEST-KEY", true, DateTime.UtcNow.AddMinutes(30));
            Assert.True(manager.IsActive);

            manager.Release(true);

            var error = Assert.Single(logger.Errors);
            Assert.StartsWith("Seat release failed", error);
            Assert.Contains("refused", error);
        }

        [Fact]
        public void Activate_NotFloating_StartsNothing()
        {
            var logger = new RecordingLogger();
            var manager = new LeaseManager(new LicenseService(Localization.Messages.ManufacturerPrivateKey, _server.Url), logger);

            // A non-floating activation starts nothing, so the release contacts nobody and logs
            // nothing.
            manager.Activate("TEST-KEY", false, DateTime.UtcNow.AddMinutes(30));
            manager.Release(true);

            Assert.False(manager.IsActive);
            Assert.Empty(logger.Errors);
            Assert.Empty(logger.Messages);
        }

        private sealed class RecordingLogger : ILogger
        {
            public List<string> Messages { get; } = new List<string>();

            public List<string> Errors { get; } = new List<string>();

            public void Log(string message) => Messages.Add(message);

            public void LogWarning(string message) => Messages.Add(message);

            public void LogError(string message) => Errors.Add(message);

            /// <summary>
            /// Both Log overloads record into Messages, and the exception is dropped.
            /// </summary>
            public void Log(string message, Exception exception = null) => Messages.Add(message);
        }
    }
}
