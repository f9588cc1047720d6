/*
 * Tests UpdateService.DownloadUpdateAsync against an HttpListener on the loopback address. The
 * server returns a random payload for one path and 404 for the rest; the test checks that the
 * saved file has the same bytes, that the last progress report is 100, and that a missing file
 * gives false.
 */
using System.Net;
using System.Net.Sockets;
using IxtaTia.Services;
using Xunit;

namespace IxtaTia.Tests
{
    public class UpdateServiceTests
    {
        /// <summary>
        /// Calls the callback at once on the reporting thread, unlike Progress&lt;T&gt;, which
        /// posts to a captured context, so the reports list is complete when the download returns.
        /// </summary>
        private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
        {
            public void Report(T value) => report(value);
        }

        // Локальный сервер на 127.0.0.1: отдает payload по /app.exe, на прочие пути — 404
        private static (HttpListener Listener, string Prefix) StartServer(byte[] payload)
        {
            // Port 0 lets the OS pick a free port; the listener is stopped right away so
            // HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            string prefix = $"http://127.0.0.1:{port}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            // Serves requests until the listener is closed; GetContextAsync then throws and the
            // loop ends.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await listener.GetContextAsync(); } catch { return; }
                    if (ctx.Request.Url!.AbsolutePath == "/app.exe")
                    {
                        // Content length lets the client know the total size for percentages.
                        ctx.Response.ContentLength64 = payload.Length;
                        await ctx.Response.OutputStream.WriteAsync(payload);
                    }
                    else
                    {
                        ctx.Response.StatusCode = 404;
                    }
                    ctx.Response.Close();
                }
            });
            return (listener, prefix);
        }

        [Fact]
        public async Task DownloadUpdateWritesSameBytesAndReportsFullProgress()
        {
            var payload = new byte[300_000];
            // A fixed seed of 7 gives the same payload on every run.
            new Random(7).NextBytes(payload);
            var (listener, prefix) = StartServer(payload);
            string dir = Directory.CreateTempSubdirectory("ixtatia-upd-").FullName;
            try
            {
                var reports = new List<int>();
                // The new folder does not exist yet; the test expects the download to create it.
                string target = Path.Combine(dir, "new", "IxtaTia.exe");

                bool ok = await new UpdateService().DownloadUpdateAsync(prefix + "app.exe", target,
                    new SyncProgress<(long BytesRead, long TotalBytes, int Percentage)>(p => reports.Add(p.Percentage)));

                Assert.True(ok);
                Assert.Equal(payload, File.ReadAllBytes(target));
                Assert.Equal(100, reports.Last());

                // A 404 response must give false rather than throw.
                Assert.False(await new UpdateService().DownloadUpdateAsync(prefix + "missing.exe", Path.Combine(dir, "missing.exe")));
            }
            finally
            {
                // Closing the listener also ends the serving loop.
                listener.Close();
                Directory.Delete(dir, true);
            }
        }
    }
}
