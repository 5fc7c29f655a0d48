/*
 * Points ForexFactoryService at a loopback Feed through the FOREX_CALENDAR_URL environment
 * variable. It checks how feed JSON fields become ForexEvent properties, that an error status
 * throws HttpRequestException, and that a JSON null body yields an empty list.
 */
using System.Net;

using ForexCalendar.Services;

using Xunit;

namespace ForexCalendar.Tests
{
    public sealed class ForexFactoryServiceTests
    {
        private static Task<List<Models.ForexEvent>> Download(Feed feed)
        {
            // Set on each call because each test makes its own Feed on a fresh port.
            Environment.SetEnvironmentVariable("FOREX_CALENDAR_URL", feed.Url);
            return new ForexFactoryService().GetEventsAsync();
        }

        [Fact]
        public async Task FeedFieldsFillTheEvents()
        {
            using var feed = new Feed(HttpStatusCode.OK,
                """[{"title":"CPI m/m","country":"USD","date":"2026-12-16T08:30:00-05:00","impact":"High","forecast":"0.3%","previous":"0.2%"}]""");

            var evt = Assert.Single(await Download(feed));

            Assert.Equal("CPI m/m", evt.Title);
            Assert.Equal("USD", evt.Country);
            Assert.Equal(new DateTimeOffset(2026, 12, 16, 8, 30, 0, TimeSpan.FromHours(-5)), evt.Date);
            Assert.Equal("High", evt.Impact);
            Assert.Equal("0.3%", evt.Forecast);
            Assert.Equal("0.2%", evt.Previous);
            // The feed item has no actual field, and the event reports an empty string for it.
            Assert.Equal("", evt.Actual);
        }

        [Fact]
        public async Task NonSuccessStatusThrows()
        {
            using var feed = new Feed(HttpStatusCode.InternalServerError, "[]");

            await Assert.ThrowsAsync<HttpRequestException>(() => Download(feed));
        }

        [Fact]
        public async Task JsonNullBodyGivesAnEmptyList()
        {
            using var feed = new Feed(HttpStatusCode.OK, "null");

            Assert.Empty(await Download(feed));
        }
    }
}
