/*
 * Downloads the current week's calendar as a JSON array from the configured feed address and
 * deserializes it into ForexEvent objects, matching property names case-insensitively. One
 * HttpClient, with a 30-second timeout and a fixed user agent, is reused for every request.
 */
using System.Net.Http.Headers;

using System.Text.Json;

using ForexCalendar.Models;

namespace ForexCalendar.Services
{
    public sealed class ForexFactoryService
    {
        private const string DefaultCalendarUrl =
            "https://nfs.faireconomy.media/ff_calendar_thisweek.json";

        /// <summary>
        /// FOREX_CALENDAR_URL points the feed at another address (e.g. a local stand-in); unset or
        /// empty keeps the default one.
        /// </summary>
        private static string CalendarUrl =>
            Environment.GetEnvironmentVariable("FOREX_CALENDAR_URL") is { Length: > 0 } url
                ? url
                : DefaultCalendarUrl;

        private readonly HttpClient _httpClient;

        public ForexFactoryService()
        {
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30)
            };

            _httpClient.DefaultRequestHeaders.UserAgent.Clear();
            _httpClient.DefaultRequestHeaders.UserAgent.Add(
                new ProductInfoHeaderValue("GalsafenTradingCalendar", "1.0"));
        }

        public async Task<List<ForexEvent>> GetEventsAsync(
            CancellationToken cancellationToken = default)
        {
            // ResponseHeadersRead returns as soon as the headers arrive. The body is then streamed
            // into the deserializer rather than buffered whole.
            using var response = await _httpClient.GetAsync(
                CalendarUrl,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);

            // Non-success statuses throw HttpRequestException, which the callers catch and report.
            response.EnsureSuccessStatusCode();

            await using var stream =
                await response.Content.ReadAsStreamAsync(cancellationToken);

            var result = await JsonSerializer.DeserializeAsync<List<ForexEvent>>(
                stream,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                },
                cancellationToken);

            // A body of JSON null yields an empty list instead of null.
            return result ?? new List<ForexEvent>();
        }
    }
}
