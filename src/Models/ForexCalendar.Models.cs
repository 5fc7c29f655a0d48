/*
 * Plain data holders: ForexEvent carries one calendar entry as read from the feed JSON, and
 * CalendarCache wraps one week's events with its week id and download time for the cache file.
 */
using System.Collections.Generic;

namespace ForexCalendar.Models
{
    public sealed class ForexEvent
    {
        public DateTimeOffset Date { get; set; }

        public string Title { get; set; } = "";

        public string Country { get; set; } = "";

        public string Impact { get; set; } = "";

        public string Forecast { get; set; } = "";

        public string Previous { get; set; } = "";

        public string Actual { get; set; } = "";
    }

    public sealed class CalendarCache
    {
        public string Week { get; set; } = "";

        public DateTimeOffset DownloadedAt { get; set; }

        public List<ForexEvent> Events { get; set; } = new();
    }
}
