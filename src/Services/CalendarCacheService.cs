/*
 * Stores each ISO week's events as an indented JSON file named after its week id, in a Cache
 * folder beside the application that is created on construction. Week ids have the form
 * year-Wweek, so ordinal string order is chronological, and TryLoadLatestAsync relies on that to
 * try files newest first. Writes go to a temporary file that is then moved over the target.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using ForexCalendar.Models;

namespace ForexCalendar.Services
{
    public sealed class CalendarCacheService
    {
        private readonly string _cacheDirectory;
        private readonly JsonSerializerOptions _jsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        public CalendarCacheService()
        {
            _cacheDirectory = Path.Combine(
                AppContext.BaseDirectory,
                "Cache");

            Directory.CreateDirectory(_cacheDirectory);
        }

        public string GetCurrentWeekId()
        {
            return GetWeekIdentifier(DateTime.Now);
        }

        public string GetWeekIdentifier(DateTime date)
        {
            // The ISO year can differ from the calendar year: 2021-01-01 falls in ISO week 53 of
            // 2020, giving 2020-W53.
            var year = ISOWeek.GetYear(date);
            var week = ISOWeek.GetWeekOfYear(date);

            // Two-digit padding keeps string order correct, so W09 sorts before W10.
            return $"{year}-W{week:00}";
        }

        public string GetCachePath(string weekId)
        {
            return Path.Combine(_cacheDirectory, weekId + ".json");
        }

        public async Task<bool> ExistsAsync(string weekId)
        {
            // This only checks that the file exists. An existing but malformed file still returns
            // true, and LoadAsync then throws.
            return await Task.FromResult(File.Exists(GetCachePath(weekId)));
        }

        public async Task SaveAsync(
            string weekId,
            List<ForexEvent> events,
            CancellationToken cancellationToken = default)
        {
            var cache = new CalendarCache
            {
                Week = weekId,
                DownloadedAt = DateTimeOffset.Now,
                Events = events
            };

            var path = GetCachePath(weekId);
            var tempPath = path + ".tmp";

            await using (var stream = File.Create(tempPath))
            {
                await JsonSerializer.SerializeAsync(
                    stream,
                    cache,
                    _jsonOptions,
                    cancellationToken);
            }

            // The overwriting move replaces the final path only after serialization has completed.
            // A cancelled or failed write leaves only the .tmp file behind.
            File.Move(tempPath, path, true);
        }

        public async Task<List<ForexEvent>> LoadAsync(
            string weekId,
            CancellationToken cancellationToken = default)
        {
            var path = GetCachePath(weekId);

            await using var stream = File.OpenRead(path);

            var cache = await JsonSerializer.DeserializeAsync<CalendarCache>(
                stream,
                _jsonOptions,
                cancellationToken);

            // A JSON literal null deserializes to null and is turned into an exception here. A
            // missing file or malformed JSON already throws from the calls above.
            if (cache is null)
                throw new InvalidDataException("Cache non valido: " + path);

            return cache.Events;
        }

        public async Task<(string Week, List<ForexEvent> Events)?> TryLoadLatestAsync()
        {
            // The .tmp files do not match *.json, so they are never candidates.
            var files = Directory.EnumerateFiles(_cacheDirectory, "*.json")
                .Select(path => new
                {
                    Path = path,
                    Week = Path.GetFileNameWithoutExtension(path)
                })
                .OrderByDescending(x => x.Week, StringComparer.Ordinal)
                .ToList();

            foreach (var file in files)
            {
                try
                {
                    // LoadAsync rebuilds the path from the week id, which is the file name without
                    // .json. Any exception moves on to the next older file.
                    var events = await LoadAsync(file.Week);
                    return (file.Week, events);
                }
                catch
                {
                    // Ignora file corrotti.
                }
            }

            return null;
        }
    }
}
