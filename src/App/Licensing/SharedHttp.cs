using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace App.Licensing;

/// <summary>
/// Shared <see cref="System.Net.Http.HttpClient"/>: lazy singleton with an
/// infinite client timeout; callers bound each request via
/// <see cref="SendAsync2"/>.
/// </summary>
internal static class SharedHttp
{
    private static HttpClient client;
    private static readonly object syncRoot = new object();

    /// <summary>
    /// Optional <see cref="System.Net.Http.HttpMessageHandler"/> injection.
    /// Must be assigned before the first call to <see cref="Client"/>.
    /// </summary>
    internal static System.Net.Http.HttpMessageHandler Handler;

    /// <summary>
    /// Lazily-constructed shared HttpClient. Thread-safe via
    /// <see cref="syncRoot"/>.
    /// </summary>
    internal static System.Net.Http.HttpClient Client()
    {
        // Double-checked locking: the outer test skips the lock once built, the inner one stops
        // two racing threads from each creating a client.
        if (client == null)
        {
            lock (syncRoot)
            {
                if (client == null)
                {
                    client = CreateClient();
                }
            }
        }
        return client;
    }

    private static System.Net.Http.HttpClient CreateClient()
    {
        if (Handler != null)
        {
            // disposeHandler false leaves the injected handler's lifetime with whoever assigned
            // it; the infinite timeout hands all bounding to SendAsync2.
            return new System.Net.Http.HttpClient(Handler, disposeHandler: false)
            {
                Timeout = System.Threading.Timeout.InfiniteTimeSpan,
            };
        }
        System.Net.Http.HttpClient httpClient = new System.Net.Http.HttpClient(
            new System.Net.Http.SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            });
        // With no client-wide timeout, the per-call timeout passed to SendAsync2 is the only limit
        // on a request.
        httpClient.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
        return httpClient;
    }

    /// <summary>
    /// Send an <see cref="System.Net.Http.HttpRequestMessage"/> with a
    /// per-operation timeout, applied via
    /// <see cref="System.Threading.CancellationTokenSource.CancelAfter(TimeSpan)"/>
    /// on a source linked to the caller's token. The returned
    /// <see cref="System.Net.Http.HttpResponseMessage"/> remains caller-owned.
    /// </summary>
    internal static async Task<System.Net.Http.HttpResponseMessage> SendAsync2(System.Net.Http.HttpRequestMessage request, System.TimeSpan timeout, System.Threading.CancellationToken cancellationToken)
    {
        using (System.Threading.CancellationTokenSource linkedSource = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            // Cancellation fires on whichever comes first, the caller's token or the timeout; the
            // source is disposed after the await finishes.
            linkedSource.CancelAfter(timeout);
            return await SharedHttp.Client().SendAsync(request, linkedSource.Token).ConfigureAwait(continueOnCapturedContext: false);
        }
    }
}
