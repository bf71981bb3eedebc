using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LORVATOR.Licensing;
using App.Licensing.Logging;

namespace App.Licensing
{
    /// <summary>
    /// Background task that keeps the floating license lease alive after activation,
    /// so long-running sessions are not silently downgraded mid-operation.
    ///
    /// Lifecycle:
    ///   Activate            — arm the single repeating heartbeat timer
    ///   Release             — dispose the timer and free the held seat
    ///   AwaitBackgroundTask — wait briefly for a pending background release
    ///   ReleaseInBackground — best-effort release of a token on a worker thread
    /// </summary>
    public sealed class LeaseManager
    {
        private readonly ILicenseService _client;
        private readonly ILogger _logger;

        private Timer? _timer;
        private CancellationTokenSource? _cancellationTokenSource;

        // Lifecycle state — all reads/writes must be under _lifecycleSyncRoot.
        private readonly object _lifecycleSyncRoot = new object();

        /// <summary>
        /// Floating token currently being heartbeated. Null when released or after the lease was lost.
        /// </summary>
        private string? _backgroundToken;

        /// <summary>
        /// Floating token that still has to be freed on the server.
        /// </summary>
        private string? _freeingToken;

        /// <summary>
        /// Background release task started by <see cref="Release"/>, if any.
        /// </summary>
        private Task? _releaseTask;

        private DateTime? _leaseExpiryUtc;

        /// <summary>
        /// True once a floating lease has been activated.
        /// </summary>
        public bool IsActive { get; private set; }

        /// <summary>
        /// Raised when the lease is lost and the heartbeat has been stopped.
        /// </summary>
        public event Action? Expired;

        public LeaseManager(ILicenseService client, ILogger? logger = null)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _logger = logger ?? NullLogger.Instance;
        }

        /// <summary>
        /// Begin periodic background heartbeats for a floating license token.
        /// Safe to call when the license type is not floating — it returns immediately.
        /// A previously armed timer is replaced.
        /// </summary>
        public void Activate(string token, bool isFloating, DateTime? leaseExpiresUtc)
        {
            if (!isFloating || string.IsNullOrEmpty(token))
                return;

            // With no expiry given, a 15-minute lease is assumed, so the first interval is about
            // 7.5 minutes.
            if (!leaseExpiresUtc.HasValue)
                leaseExpiresUtc = DateTime.UtcNow.AddMinutes(15);

            lock (_lifecycleSyncRoot)
            {
                IsActive = true;
                _backgroundToken = token;
                _leaseExpiryUtc = leaseExpiresUtc;
                // Reactivating a token that is still queued to be freed cancels that pending
                // release, because the background release first checks _freeingToken under the
                // lock.
                if (_freeingToken == token)
                    _freeingToken = null;

                ScheduleNextHeartbeat(leaseExpiresUtc);
            }
        }

        /// <summary>
        /// Cancel the timer and free the held seat.
        /// With <paramref name="drainHeartbeat"/> the release runs on the calling thread with a
        /// 3-second wait; otherwise it is dispatched to a background task.
        /// </summary>
        public void Release(bool drainHeartbeat = false)
        {
            string? key;
            Task? releaseTask;

            lock (_lifecycleSyncRoot)
            {
                StopBackgroundCore();
                key = _backgroundToken;
                _backgroundToken = null;
                _leaseExpiryUtc = null;

                // A token still pending from an earlier background release is reused only on the
                // draining path; a non-draining call with nothing held starts no new work.
                if (!string.IsNullOrEmpty(key))
                    _freeingToken = key;
                else if (drainHeartbeat && !string.IsNullOrEmpty(_freeingToken))
                    key = _freeingToken;

                releaseTask = _releaseTask;
            }

            if (string.IsNullOrEmpty(key))
            {
                // With no token to free, a draining call still waits up to 3 seconds for an
                // earlier background release to finish.
                if (drainHeartbeat && releaseTask != null)
                {
                    try { releaseTask.Wait(TimeSpan.FromSeconds(3)); }
                    catch { /* timeout or cancelled — best-effort */ }
                }
                return;
            }

            if (drainHeartbeat)
            {
                lock (_lifecycleSyncRoot)
                {
                    // If Activate took the token back, or another release already claimed it, this
                    // call must not free a seat that is in use again.
                    if (_freeingToken != key)
                        return;
                    _freeingToken = null;
                }

                try
                {
                    // Wait can time out after 3 seconds while ReleaseAsync keeps running; the
                    // success message is logged in either case.
                    _client.ReleaseAsync(key!, CancellationToken.None).Wait(TimeSpan.FromSeconds(3));
                    _logger.LogWarning("Seat released.");
                }
                catch (Exception ex)
                {
                    _logger.LogError("Seat release failed: " + ex.Message);
                }
                return;
            }

            var task = Task.Run(async () =>
            {
                lock (_lifecycleSyncRoot)
                {
                    if (_freeingToken != key)
                        return;
                    _freeingToken = null;
                }

                try
                {
                    await _client.ReleaseAsync(key!, CancellationToken.None).ConfigureAwait(false);
                    _logger.LogWarning("Seat released.");
                }
                catch (Exception ex)
                {
                    _logger.LogError("Seat release failed: " + ex.Message);
                }
            });

            // The task is stored after Task.Run returns, so AwaitBackgroundTask called in between
            // can still see the previous task or null.
            lock (_lifecycleSyncRoot)
                _releaseTask = task;
        }

        /// <summary>
        /// Waits up to 3 seconds for a pending background release to finish.
        /// </summary>
        public void AwaitBackgroundTask()
        {
            Task? task;
            lock (_lifecycleSyncRoot)
                task = _releaseTask;

            if (task == null)
                return;

            try { task.Wait(TimeSpan.FromSeconds(3)); }
            catch { /* timeout or cancelled — best-effort */ }

            lock (_lifecycleSyncRoot)
            {
                // Only clear if we still hold the same task and it actually finished.
                if (ReferenceEquals(_releaseTask, task) && task.IsCompleted)
                    _releaseTask = null;
            }
        }

        /// <summary>
        /// Frees the given token on a background thread; failures are ignored.
        /// </summary>
        public void ReleaseInBackground(string key)
        {
            if (string.IsNullOrEmpty(key))
                return;

            _ = Task.Run(async () =>
            {
                try
                {
                    await _client.ReleaseAsync(key, CancellationToken.None).ConfigureAwait(false);
                }
                catch { /* best-effort — never harm the user */ }
            });
        }

        /// <summary>
        /// Returns true if the assertion payload carries a non-null leaseExpiresUtc claim.
        /// </summary>
        public static bool HasValidAssertion(LicenseInfo? lic)
        {
            var assertion = lic?.Assertion;
            if (string.IsNullOrEmpty(assertion))
                return false;

            // Only the first dot-separated segment is decoded; an assertion with no dot, or one
            // that starts with a dot, is decoded as a whole.
            var dot = assertion.IndexOf('.');
            var part1Base64Url = dot > 0 ? assertion.Substring(0, dot) : assertion;

            try
            {
                var base64 = part1Base64Url.Replace('-', '+').Replace('_', '/');
                // Base64url drops padding; a length of 2 or 3 mod 4 needs "==" or "=". A remainder
                // of 1 is invalid base64 and ends up returning false through the catch.
                switch (base64.Length % 4)
                {
                    case 2: base64 += "=="; break;
                    case 3: base64 += "="; break;
                }
                var json = Encoding.UTF8.GetString(Convert.FromBase64String(base64));
                // Null-valued leaseExpiresUtc claims are removed in three spacings, then every
                // ":null" is removed, so the claim only counts when a key with a non-null value
                // remains.
                return json.Replace("\"leaseExpiresUtc\":null", "")
                           .Replace("\"leaseExpiresUtc\": null", "")
                           .Replace("\"leaseExpiresUtc\" : null", "")
                           .Replace(":null", "")
                           .IndexOf("\"leaseExpiresUtc\"", StringComparison.Ordinal) >= 0;
            }
            catch
            {
                return false;
            }
        }

        // -----------------------------------------------------------------------
        // Private helpers
        // -----------------------------------------------------------------------

        /// <summary>
        /// Schedules the next heartbeat at half the remaining lease time (clamped to 2–60 min).
        /// Must be called under <see cref="_lifecycleSyncRoot"/>.
        /// </summary>
        private void ScheduleNextHeartbeat(DateTime? expiresUtc)
        {
            StopBackgroundCore();

            _cancellationTokenSource = new CancellationTokenSource();
            var interval = CalculateInterval(expiresUtc);
            // The same interval is used as due time and period; later heartbeats change both
            // through Timer.Change.
            _timer = new Timer(HeartbeatCallback, _cancellationTokenSource.Token, interval, interval);
        }

        /// <summary>
        /// Disposes the timer and cancels the heartbeat token.
        /// Must be called under <see cref="_lifecycleSyncRoot"/>.
        /// </summary>
        private void StopBackgroundCore()
        {
            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }

            if (_cancellationTokenSource != null)
            {
                try { _cancellationTokenSource.Cancel(); }
                catch { /* Never let disposal throw. */ }
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }
        }

        private void HeartbeatCallback(object? state)
        {
            // The timer state is the CancellationToken of the source created together with that
            // timer, so a callback from a replaced timer sees its own token as cancelled.
            var ct = (CancellationToken)(state ?? CancellationToken.None);

            string? token;
            lock (_lifecycleSyncRoot)
                token = _backgroundToken;

            if (string.IsNullOrEmpty(token) || ct.IsCancellationRequested)
                return;

            try
            {
                var result = _client.ValidateAsync(token!, ct).GetAwaiter().GetResult();

                // On success the timer is re-armed from the new expiry, so the interval follows
                // the server's lease length.
                if (result.IsValid && result.IsFloating)
                {
                    _logger.Log("License heartbeat OK.");
                    ReRegisterWithCallback(token!, ct, result.LeaseExpiresUtc);
                    return;
                }

                // If Release or a re-arm happened during validation, the outcome belongs to a
                // lease that is no longer current.
                if (ct.IsCancellationRequested)
                    return;

                if (result.IsValid)
                {
                    lock (_lifecycleSyncRoot)
                    {
                        if (_backgroundToken == token)
                        {
                            // Valid but not floating: the known expiry is raised to at least 15
                            // minutes from now, so the network-error path does not end the session
                            // early. The timer period stays the same.
                            var floor = DateTime.UtcNow.AddMinutes(15);
                            if (!_leaseExpiryUtc.HasValue || _leaseExpiryUtc.Value < floor)
                                _leaseExpiryUtc = floor;
                        }
                    }
                    _logger.LogError("Heartbeat returned valid flag but no lease expiry; using 15-min floor backoff.");
                    return;
                }

                if (result.IsNetworkError)
                {
                    // A network failure ends the session only when the last known expiry is more
                    // than 5 minutes in the past; an unknown expiry never ends it.
                    if (IsLeaseExpiredWithGrace())
                    {
                        KeepAliveAuthFailed(token!, "License check failed \u2014 lease expired, no network. Add-in ending.");
                        return;
                    }
                    _logger.LogError("License check failed (network). Lease still valid; will retry.");
                    return;
                }

                var reclaim = _client.ReclaimAsync(token!, ct).GetAwaiter().GetResult();
                if (reclaim.IsGranted)
                {
                    lock (_lifecycleSyncRoot)
                    {
                        // A seat reclaimed after this token was released or replaced would be
                        // orphaned, so it is freed again instead of kept.
                        if (_backgroundToken != token)
                        {
                            ReleaseInBackground(token!);
                            return;
                        }
                    }
                    _logger.LogWarning("License reclaimed successfully.");
                    ReRegisterWithCallback(token!, ct, reclaim.LeaseExpiresUtc);
                    return;
                }

                if (reclaim.IsNetworkError || reclaim.IsServerError)
                {
                    if (IsLeaseExpiredWithGrace())
                    {
                        KeepAliveAuthFailed(token!, "License reclaim network error \u2014 lease expired. Add-in ending.");
                        return;
                    }
                    _logger.LogError("License reclaim network/server error; will retry at next heartbeat.");
                    return;
                }

                // Any other reclaim refusal is treated as final and raises Expired.
                KeepAliveAuthFailed(
                    token!,
                    "License reclaim failed — " + (reclaim.Message ?? "token no longer valid") +
                    ". Active modeling commands will be cancelled.");
            }
            catch (OperationCanceledException)
            {
                // Cancellation during a server call means the timer was stopped; if the token was
                // also dropped, the server may have just renewed it, so its release is retried
                // after a delay.
                bool tokenChanged;
                lock (_lifecycleSyncRoot)
                    tokenChanged = _backgroundToken != token;

                if (tokenChanged)
                    RetryRelease(token!);
            }
            catch (Exception ex)
            {
                _logger.LogError("License heartbeat error: " + ex.Message);
            }
        }

        // Re-arms the timer for the given expiry only if the original token/timer is still current.
        private void ReRegisterWithCallback(string token, CancellationToken original, DateTime? leaseExpiresUtc)
        {
            lock (_lifecycleSyncRoot)
            {
                // Both checks matter: the cancelled token shows this callback's timer was
                // replaced, and the token check shows the lease was released or swapped.
                if (!original.IsCancellationRequested && _backgroundToken == token
                    && _timer != null)
                {
                    _leaseExpiryUtc = leaseExpiresUtc;
                    var interval = CalculateInterval(leaseExpiresUtc);
                    _timer.Change(interval, interval);
                }
            }
        }

        private void KeepAliveAuthFailed(string token, string reason)
        {
            _logger.LogError(reason);

            bool stopped = false;
            lock (_lifecycleSyncRoot)
            {
                // Only the current token is stopped, so a stale callback cannot end a newer lease;
                // Expired is raised outside the lock and at most once per lease.
                if (_backgroundToken == token)
                {
                    StopBackgroundCore();
                    _backgroundToken = null;
                    _leaseExpiryUtc = null;
                    stopped = true;
                }
            }

            if (stopped)
                Expired?.Invoke();
        }

        /// <summary>
        /// Returns true if the known lease expiry has passed by more than the 5-minute grace window.
        /// </summary>
        private bool IsLeaseExpiredWithGrace()
        {
            DateTime? expiry;
            lock (_lifecycleSyncRoot)
                expiry = _leaseExpiryUtc;

            if (expiry.HasValue)
                return DateTime.UtcNow > expiry.Value.AddMinutes(5);
            return false;
        }

        /// <summary>
        /// After a 5-second delay, frees the token unless it has become the active one again.
        /// </summary>
        private void RetryRelease(string key)
        {
            if (string.IsNullOrEmpty(key))
                return;

            _ = Task.Run(async () =>
            {
                // The 5-second delay gives a quick Activate of the same token time to take it
                // back, which the check below then respects.
                await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);

                lock (_lifecycleSyncRoot)
                {
                    if (_backgroundToken == key)
                        return;
                }

                try
                {
                    await _client.ReleaseAsync(key, CancellationToken.None).ConfigureAwait(false);
                }
                catch { /* best-effort — never harm the user */ }
            });
        }

        /// <summary>
        /// Half the remaining lease time, clamped to 2–60 minutes; 10 minutes when the expiry is unknown or past.
        /// </summary>
        private static TimeSpan CalculateInterval(DateTime? expiresUtc)
        {
            if (expiresUtc.HasValue)
            {
                var remaining = expiresUtc.Value - DateTime.UtcNow;
                // Example: 30 minutes left gives 15; 3 minutes left gives 1.5, raised to 2; 4
                // hours left gives 2, capped at 60.
                if (remaining > TimeSpan.Zero)
                {
                    var half = TimeSpan.FromTicks(remaining.Ticks / 2);
                    if (half < TimeSpan.FromMinutes(2))
                        return TimeSpan.FromMinutes(2);
                    if (half > TimeSpan.FromMinutes(60))
                        return TimeSpan.FromMinutes(60);
                    return half;
                }
            }
            // An expiry already in the past falls through to 10 minutes, so heartbeats keep
            // running.
            return TimeSpan.FromMinutes(10);
        }
    }
}
