/*
 * Renders CalendarDisplay's dashboard into Spectre's TestConsole and checks the plain text: the
 * next-event panel with its countdown, time ordering, dropping of past events, impact filters with
 * their labels and counts, the empty placeholder, and the clear-then-draw output of Show. Events
 * are timed relative to DateTimeOffset.Now, so countdown cases leave slack for the time that
 * passes before rendering.
 */
using System.Text.RegularExpressions;

using ForexCalendar.Models;
using ForexCalendar.UI;

using Spectre.Console;
using Spectre.Console.Testing;

using Xunit;

using static ForexCalendar.UI.CalendarDisplay;

namespace ForexCalendar.Tests
{
    public sealed class CalendarDisplayTests
    {
        private static ForexEvent Event(string title, string impact, TimeSpan fromNow) =>
            new() { Title = title, Country = "USD", Impact = impact, Date = DateTimeOffset.Now + fromNow };

        private static string Render(List<ForexEvent> events, FilterMode filter)
        {
            // A console 250 columns wide keeps each table row on one line, so titles and labels
            // can be found by substring.
            var console = new TestConsole().Width(250);
            console.Write(CalendarDisplay.Build(events, filter, "2026-W51", "Cache/2026-W51.json"));
            return console.Output;
        }

        /// <summary>
        /// 1 day, 3 hours, 5 minutes and 30 seconds shows as days, hours and minutes; under a day
        /// the format becomes hh:mm:ss. The half second in 9.5 absorbs the time spent before
        /// rendering, so 09 is still shown.
        /// </summary>
        [Theory]
        [InlineData(1 * 86400 + 3 * 3600 + 5 * 60 + 30, "Tra: 1d 03h 05m")]
        [InlineData(3 * 3600 + 5 * 60 + 9.5, "Tra: 03:05:09")]
        public void ShowsUpcomingEventsByTimeWithTheNextOneAndItsCountdown(double seconds, string countdown)
        {
            var output = Render(new List<ForexEvent>
            {
                Event("Later GDP", "Low", TimeSpan.FromDays(3)),
                Event("Past PMI", "High", TimeSpan.FromHours(-1)),
                Event("Sooner CPI", "High", TimeSpan.FromSeconds(seconds))
            }, FilterMode.All);

            // The table starts at its CCY header and everything above it is the panel, so the
            // panel checks cannot be met by table rows.
            var table = output.Substring(output.IndexOf("CCY"));
            var panel = output.Substring(0, output.IndexOf("CCY"));
            Assert.Contains("PROSSIMO EVENTO", panel);
            Assert.Contains("Sooner CPI", panel);
            Assert.Contains(countdown, panel);

            Assert.DoesNotContain("Past PMI", output);
            Assert.True(table.IndexOf("Sooner CPI") < table.IndexOf("Later GDP"));
            // Three events minus the past one leaves a count of 2.
            Assert.Contains("Eventi: 2", output);
        }

        /// <summary>
        /// The space after HIGH stops it from also matching HIGH + MEDIUM. Impacts differ in case
        /// from the filter names, and Speech matches no level yet still shows under All.
        /// </summary>
        [Theory]
        [InlineData(FilterMode.High, "Filtro: HIGH ", "Eventi: 1", new[] { "Rates" })]
        [InlineData(FilterMode.Medium, "Filtro: HIGH + MEDIUM", "Eventi: 2", new[] { "Rates", "Retail" })]
        [InlineData(FilterMode.All, "Filtro: ALL", "Eventi: 4", new[] { "Rates", "Retail", "Claims", "Odd" })]
        public void FiltersMatchImpactsIgnoringCaseAndAllKeepsUnknownOnes(FilterMode filter, string label, string count, string[] shown)
        {
            var events = new List<ForexEvent>
            {
                Event("Rates", "HIGH", TimeSpan.FromHours(1)),
                Event("Retail", "medium", TimeSpan.FromHours(2)),
                Event("Claims", "Low", TimeSpan.FromHours(3)),
                Event("Odd", "Speech", TimeSpan.FromHours(4))
            };

            var output = Render(events, filter);

            Assert.Contains(label, output);
            Assert.Contains(count, output);
            foreach (var title in new[] { "Rates", "Retail", "Claims", "Odd" })
                Assert.Equal(shown.Contains(title), output.Contains(title));
        }

        [Fact]
        public void NothingLeftGivesThePlaceholderRow()
        {
            var output = Render(new List<ForexEvent> { Event("Claims", "Low", TimeSpan.FromHours(1)) }, FilterMode.High);

            Assert.Contains("Nessun evento per il filtro selezionato", output);
            // With nothing left, no next-event panel is drawn at all.
            Assert.DoesNotContain("PROSSIMO EVENTO", output);
            Assert.Contains("Eventi: 0", output);
        }

        [Fact]
        public void ShowClearsTheConsoleAndWritesTheDashboardOnce()
        {
            var console = new TestConsole().Width(250).EmitAnsiSequences();
            AnsiConsole.Console = console;

            CalendarDisplay.Show(new List<ForexEvent>(), FilterMode.All, "2026-W51", "Cache/2026-W51.json");

            // ESC [2J is the ANSI erase-display sequence, so the screen is cleared before anything
            // else. The week label appearing once shows a single draw.
            Assert.StartsWith("\u001b[2J", console.Output);
            Assert.Single(Regex.Matches(console.Output, "Settimana cache:"));
        }
    }
}
