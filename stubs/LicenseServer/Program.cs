// Stand-in for the licence server, which cannot be had here. It always refuses: every request gets
// 403 with a JSON message, and nothing makes it grant a licence. Run: LicenseServer [prefix],
// default http://127.0.0.1:5080/.
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LicenseServer
{
    /// <summary>
    /// HttpListener that answers every request 403 with {"message": "..."}.
    /// </summary>
    public sealed class RefusingLicenseServer : IDisposable
    {
        private static readonly byte[] Body =
            Encoding.UTF8.GetBytes("{\"message\":\"Licence refused: this stand-in licence server refuses every request.\"}");

        private readonly HttpListener _listener = new HttpListener();

        private RefusingLicenseServer(string prefix)
        {
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        /// <summary>
        /// Starts listening on the prefix, e.g. http://127.0.0.1:5080/.
        /// </summary>
        public static RefusingLicenseServer Start(string prefix) => new RefusingLicenseServer(prefix);

        public void Dispose() => _listener.Close();

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                try
                {
                    context.Response.StatusCode = 403;
                    context.Response.ContentType = "application/json";
                    context.Response.ContentLength64 = Body.Length;
                    await context.Response.OutputStream.WriteAsync(Body).ConfigureAwait(false);
                    context.Response.Close();
                }
                catch (Exception)
                {
                    context.Response.Abort();
                }
            }
        }
    }

    internal static class Program
    {
        private static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            using var server = RefusingLicenseServer.Start(prefix);
            Console.WriteLine("Licence server stand-in (refuses every request) listening on " + prefix + "; Ctrl+C stops it.");
            using var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            stop.Wait();
        }
    }
}
