/*
 * Runs the built ForexCalendar.dll as a child process against a loopback Feed and watches its
 * output and its Cache folder. It covers the first download, falling back to an older week with
 * retries, exiting when nothing is cached, keys from a terminal, and F5 refresh. Run starts the
 * process, collects stdout without escape sequences, sends keys and polls conditions for up to 60
 * seconds. Disposing it kills the process tree.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

using ForexCalendar.Models;

using Xunit;

namespace ForexCalendar.Tests
{
    /// <summary>
    /// The built program as a user starts it, with its Cache folder beside the test binaries.
    /// </summary>
    [Collection("Cache")]
    public sealed class ProgramTests
    {
        /// <summary>
        /// The date is in 2099, so the event stays upcoming whenever the tests run.
        /// </summary>
        private const string OneEvent =
            """[{"title":"CPI m/m","country":"USD","date":"2099-12-16T08:30:00-05:00","impact":"High"}]""";

        private sealed class Run : IDisposable
        {
            private readonly Process _process;
            private readonly StringBuilder _output = new();

            public Run(string feedUrl, bool terminal = false)
            {
                // The program sits beside the test binaries, so its Cache folder is the one
                // EmptyCache clears.
                var program = Path.Combine(AppContext.BaseDirectory, "ForexCalendar.dll");
                // Keys are read only from a terminal: script gives the program one.
                var start = terminal
                    ? new ProcessStartInfo("script", new[] { "-qfec", $"dotnet '{program}'", "/dev/null" })
                    : new ProcessStartInfo("dotnet", new[] { program });

                // Input is redirected in both modes so Type can send keys; under script they pass
                // through its pseudo-terminal.
                start.RedirectStandardInput = true;
                start.RedirectStandardOutput = true;
                start.Environment["FOREX_CALENDAR_URL"] = feedUrl;
                start.Environment["TERM"] = "xterm";

                _process = Process.Start(start)!;
                // Lines arrive on a thread-pool thread while the test reads Output, hence the lock
                // on the shared builder.
                _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
                _process.BeginOutputReadLine();
            }

            /// <summary>
            /// Output so far, escape sequences taken out.
            /// </summary>
            public string Output
            {
                // Strips CSI sequences such as colours and cursor moves, OSC sequences ending in
                // BEL, character-set selections like ESC ( B, and the ESC = and ESC > keypad
                // modes, so assertions can match plain text.
                get { lock (_output) return Regex.Replace(_output.ToString(), @"\x1b(\[[0-9;?]*[A-Za-z]|\][^\x07]*\x07|[()][0-9A-Za-z]|[=>])", ""); }
            }

            public void Type(string keys)
            {
                _process.StandardInput.Write(keys);
                _process.StandardInput.Flush();
            }

            public void WaitFor(Func<bool> condition)
            {
                var limit = Stopwatch.StartNew();
                // Polls every 100 ms. Once 60 seconds pass without the condition, the assertion
                // fails the test and shows the output so far.
                while (!condition())
                {
                    Assert.True(limit.Elapsed < TimeSpan.FromSeconds(60), "Non arrivato; output:\n" + Output);
                    Thread.Sleep(100);
                }
            }

            /// <summary>
            /// Waits for the process to end by itself, then for the rest of its output.
            /// </summary>
            public void WaitForEnd()
            {
                WaitFor(() => _process.HasExited);
                // HasExited can turn true before the asynchronous reader has delivered the last
                // lines; the parameterless WaitForExit also waits for redirected output to reach
                // its end.
                _process.WaitForExit();
            }

            public void Dispose()
            {
                // Kills the whole tree because, in terminal mode, the program runs under script
                // and would otherwise outlive it.
                _process.Kill(true);
                _process.Dispose();
            }
        }

        [Fact]
        public async Task NoCacheDownloadsTheFeedAndSavesItUnderTheCurrentWeek()
        {
            var cache = CacheCollection.EmptyCache();
            // The file of the current ISO week, where the program must save what it downloads.
            var path = cache.GetCachePath(cache.GetCurrentWeekId());
            using var feed = new Feed(HttpStatusCode.OK, OneEvent);
            using var run = new Run(feed.Url);

            run.WaitFor(() => File.Exists(path));

            Assert.Contains("Cache della settimana corrente non presente. Download in corso...", run.Output);
            Assert.Equal("CPI m/m", Assert.Single(await cache.LoadAsync(cache.GetCurrentWeekId())).Title);
        }

        [Fact]
        public async Task FailingFeedFallsBackToAnOlderWeekThenRetriesTheCurrentOneEachSecond()
        {
            var cache = CacheCollection.EmptyCache();
            await cache.SaveAsync("2020-W01", new List<ForexEvent>());
            using var feed = new Feed(HttpStatusCode.InternalServerError, OneEvent);
            using var run = new Run(feed.Url);

            // The 500 status makes the first download fail, so the program falls back to the only
            // cached week, 2020-W01.
            run.WaitFor(() => run.Output.Contains("Uso cache precedente: 2020-W01"));
            Assert.Contains("Errore durante il caricamento:", run.Output);

            // The shown week is not the current one, so the loop downloads it as a new week.
            run.WaitFor(() => run.Output.Contains("Download nuova settimana fallito:"));
            // Once the feed recovers, a following retry saves the current week.
            feed.Status = HttpStatusCode.OK;
            run.WaitFor(() => File.Exists(cache.GetCachePath(cache.GetCurrentWeekId())));
        }

        [Fact]
        public void FailingFeedWithNoCacheEnds()
        {
            CacheCollection.EmptyCache();
            // With an error status and an empty cache there is nothing to show, so the program
            // must exit by itself.
            using var feed = new Feed(HttpStatusCode.InternalServerError, "");
            using var run = new Run(feed.Url);

            run.WaitForEnd();

            Assert.Contains("Nessun cache disponibile.", run.Output);
        }

        [Theory]
        [InlineData("q")]
        [InlineData("\u0003")]
        public async Task FromThisWeeksCacheKeysFilterThenQuit(string quit)
        {
            var cache = CacheCollection.EmptyCache();
            await cache.SaveAsync(cache.GetCurrentWeekId(), new List<ForexEvent>
            {
                new() { Title = "Dal cache", Impact = "High", Date = DateTimeOffset.Now.AddDays(1) }
            });
            using var feed = new Feed(HttpStatusCode.OK, OneEvent);
            using var run = new Run(feed.Url, terminal: true);

            run.WaitFor(() => run.Output.Contains("Filtro: ALL"));
            Assert.Contains("Dal cache", run.Output);
            run.Type("h");
            run.WaitFor(() => run.Output.Contains("Filtro: HIGH"));
            run.Type(quit);
            run.WaitForEnd();

            Assert.Contains("Forex Calendar terminato.", run.Output);
            // Because the current week is already cached, no request ever reaches the feed.
            Assert.Equal(0, feed.Requests);
        }

        [Fact]
        public async Task F5DownloadsAgainAndKeepsTheEventsWhenItFails()
        {
            var cache = CacheCollection.EmptyCache();
            var week = cache.GetCurrentWeekId();
            await cache.SaveAsync(week, new List<ForexEvent> { new() { Title = "Vecchio", Date = DateTimeOffset.Now.AddDays(1) } });
            using var feed = new Feed(HttpStatusCode.OK, OneEvent);
            using var run = new Run(feed.Url, terminal: true);

            run.WaitFor(() => run.Output.Contains("Vecchio"));
            // ESC [15~ is the xterm key sequence for F5.
            run.Type("\u001b[15~");
            run.WaitFor(() => run.Output.Contains("CPI m/m"));
            Assert.Equal("CPI m/m", Assert.Single(await cache.LoadAsync(week)).Title);

            feed.Status = HttpStatusCode.InternalServerError;
            run.Type("\u001b[15~");
            run.WaitFor(() => run.Output.Contains("Download fallito:"));
            // Only text after the failure message counts, so CPI m/m must be drawn again after the
            // failed refresh, showing the downloaded events were kept.
            run.WaitFor(() => run.Output.Split("Download fallito:")[1].Contains("CPI m/m"));
        }
    }
}
