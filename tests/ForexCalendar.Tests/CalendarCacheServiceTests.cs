/*
 * Checks the week cache on the real Cache folder. Each test starts from EmptyCache, then writes
 * weeks with SaveAsync or as raw files at GetCachePath, so it can plant malformed or null JSON
 * that the service must reject or skip.
 */
using ForexCalendar.Models;

using Xunit;

namespace ForexCalendar.Tests
{
    /// <summary>
    /// Joins the Cache collection, which runs without parallelism, because ProgramTests wipes and
    /// fills the same folder.
    /// </summary>
    [Collection("Cache")]
    public sealed class CalendarCacheServiceTests
    {
        [Fact]
        public async Task SavedWeekIsFoundAndLoadedUnderItsId()
        {
            var cache = CacheCollection.EmptyCache();
            var events = new List<ForexEvent>
            {
                new() { Title = "CPI m/m", Country = "USD", Impact = "High", Date = new DateTimeOffset(2026, 12, 16, 8, 30, 0, TimeSpan.FromHours(-5)) }
            };

            await cache.SaveAsync("2026-W51", events);

            Assert.True(await cache.ExistsAsync("2026-W51"));
            Assert.False(await cache.ExistsAsync("2026-W52"));
            // A week id maps to a file named after the id with .json, inside a folder called
            // Cache.
            Assert.EndsWith(Path.Combine("Cache", "2026-W51.json"), cache.GetCachePath("2026-W51"));

            var loaded = Assert.Single(await cache.LoadAsync("2026-W51"));
            Assert.Equal("CPI m/m", loaded.Title);
            Assert.Equal(events[0].Date, loaded.Date);
        }

        [Fact]
        public void WeekIdFollowsTheIsoYearAtTheYearsEdge()
        {
            // 1 January 2021 is a Friday, so under ISO 8601 it belongs to the last week of 2020,
            // which had 53 weeks, and not to any week of 2021.
            Assert.Equal("2020-W53", CacheCollection.EmptyCache().GetWeekIdentifier(new DateTime(2021, 1, 1)));
        }

        [Fact]
        public async Task LatestIsTheNewestReadableWeekAndNullWhenNoneIs()
        {
            var cache = CacheCollection.EmptyCache();

            Assert.Null(await cache.TryLoadLatestAsync());

            await cache.SaveAsync("2024-W52", new List<ForexEvent>());
            await cache.SaveAsync("2025-W01", new List<ForexEvent> { new() { Title = "NFP" } });
            // Week 2 is newer but holds malformed JSON, so the latest readable week is 2025-W01.
            // The empty 2024-W52 is older and also loses.
            File.WriteAllText(cache.GetCachePath("2025-W02"), "{ corrotto");

            var latest = await cache.TryLoadLatestAsync();

            Assert.NotNull(latest);
            Assert.Equal("2025-W01", latest.Value.Week);
            Assert.Equal("NFP", Assert.Single(latest.Value.Events).Title);
        }

        [Fact]
        public async Task FileHoldingJsonNullIsRefused()
        {
            var cache = CacheCollection.EmptyCache();
            File.WriteAllText(cache.GetCachePath("2026-W51"), "null");

            await Assert.ThrowsAsync<InvalidDataException>(() => cache.LoadAsync("2026-W51"));
        }
    }
}
