using System.Net;
using System.Net.Sockets;
using System.Text;

using ForexCalendar.Services;

using Xunit;

namespace ForexCalendar.Tests
{
    /// <summary>
    /// Tests that use the Cache folder beside the test binaries, which the program's process shares.
    /// </summary>
    [CollectionDefinition("Cache", DisableParallelization = true)]
    public sealed class CacheCollection
    {
        /// <summary>
        /// Empties the Cache folder and returns a service over it.
        /// </summary>
        public static CalendarCacheService EmptyCache()
        {
            var cache = new CalendarCacheService();

            foreach (var file in Directory.EnumerateFiles(Path.GetDirectoryName(cache.GetCachePath("x"))!))
                File.Delete(file);

            return cache;
        }
    }

    /// <summary>
    /// A calendar feed on a loopback port that answers every request with its current status and
    /// body, and counts the requests.
    /// </summary>
    public sealed class Feed : IDisposable
    {
        private readonly HttpListener _listener = new();

        public string Url { get; }

        public HttpStatusCode Status { get; set; }

        public string Body { get; set; }

        public int Requests;

        public Feed(HttpStatusCode status, string body)
        {
            Status = status;
            Body = body;

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Url = $"http://127.0.0.1:{port}/ff_calendar_thisweek.json";
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();

            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    var bytes = Encoding.UTF8.GetBytes(Body);

                    Interlocked.Increment(ref Requests);
                    context.Response.StatusCode = (int)Status;
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }
}
