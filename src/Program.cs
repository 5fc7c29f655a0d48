/*
 * Loads the current ISO week's events from the on-disk cache, or downloads and saves them when
 * that week has no file, then runs a live terminal view. If loading fails, it falls back to the
 * newest readable cache file, or exits when there is none. Once per second the live loop
 * re-downloads when the week changes, handles filter and refresh keys and redraws. The loop stops
 * when Ctrl+C, Q or Escape cancels the shared token. The locals events, filter and loadedWeek are
 * shared between startup and the loop closure.
 */
using Spectre.Console;

using System.Collections.Generic;

using ForexCalendar.Models;
using ForexCalendar.Services;
using ForexCalendar.UI;

namespace ForexCalendar
{
    internal static class Program
    {
        private static async Task Main()
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;

            using var cts = new CancellationTokenSource();

            Console.CancelKeyPress += (_, e) =>
            {
                // Setting Cancel keeps the process running after Ctrl+C, so the loop sees the
                // cancelled token, leaves the live view and prints the closing line.
                e.Cancel = true;
                cts.Cancel();
            };

            var factory = new ForexFactoryService();
            var cache = new CalendarCacheService();

            string loadedWeek;
            List<ForexEvent> events;

            try
            {
                loadedWeek = cache.GetCurrentWeekId();

                if (await cache.ExistsAsync(loadedWeek))
                {
                    events = await cache.LoadAsync(loadedWeek);
                }
                else
                {
                    AnsiConsole.MarkupLine("[yellow]Cache della settimana corrente non presente. Download in corso...[/]");
                    events = await factory.GetEventsAsync(cts.Token);
                    // The download is saved under the week id computed before it, so the next
                    // start finds it through ExistsAsync.
                    await cache.SaveAsync(loadedWeek, events, cts.Token);
                }
            }
            catch (Exception ex)
            {
                AnsiConsole.MarkupLine($"[red]Errore durante il caricamento:[/] {Markup.Escape(ex.Message)}");

                // Every failure above ends up here, including a failed download or an unreadable
                // file for the current week. The fallback tries files newest first by name.
                var latest = await cache.TryLoadLatestAsync();

                if (latest is null)
                {
                    AnsiConsole.MarkupLine("[red]Nessun cache disponibile.[/]");
                    return;
                }

                loadedWeek = latest.Value.Week;
                events = latest.Value.Events;

                AnsiConsole.MarkupLine($"[yellow]Uso cache precedente: {loadedWeek}[/]");
                // The two-second pause leaves the fallback message on screen before the live
                // display starts drawing.
                await Task.Delay(2000);
            }

            var filter = CalendarDisplay.FilterMode.All;

            // AutoClear(false) leaves the last frame visible after the view ends. Top cropping
            // drops the upper lines when the frame is taller than the console.
            AnsiConsole.Live(CalendarDisplay.Build(events, filter, loadedWeek, cache.GetCachePath(loadedWeek)))
                .AutoClear(false)
                .Cropping(VerticalOverflowCropping.Top)
                .Start(ctx =>
                {
                    while (!cts.Token.IsCancellationRequested)
                    {
                        var currentWeek = cache.GetCurrentWeekId();

                        // Cambio settimana: riscarica automaticamente.
                        if (currentWeek != loadedWeek)
                        {
                            try
                            {
                                // The Live callback is synchronous, so the async calls are blocked
                                // on. loadedWeek only advances after both download and save
                                // succeed, so a failure repeats the attempt on the next one-second
                                // tick.
                                events = factory.GetEventsAsync(cts.Token).GetAwaiter().GetResult();
                                cache.SaveAsync(currentWeek, events, cts.Token).GetAwaiter().GetResult();
                                loadedWeek = currentWeek;
                            }
                            catch (Exception ex)
                            {
                                AnsiConsole.MarkupLine($"[red]Download nuova settimana fallito:[/] {Markup.Escape(ex.Message)}");
                            }
                        }

                        try
                        {
                            if (Console.KeyAvailable)
                            {
                                var key = Console.ReadKey(true).Key;

                                switch (key)
                                {
                                    case ConsoleKey.F5:
                                        try
                                        {
                                            var refreshed = factory.GetEventsAsync(cts.Token).GetAwaiter().GetResult();
                                            // F5 overwrites the loaded week's file. The shown
                                            // events are replaced only after both the download and
                                            // the save succeed.
                                            cache.SaveAsync(loadedWeek, refreshed, cts.Token).GetAwaiter().GetResult();
                                            events = refreshed;
                                        }
                                        catch (Exception ex)
                                        {
                                            AnsiConsole.MarkupLine($"[red]Download fallito:[/] {Markup.Escape(ex.Message)}");
                                        }
                                        break;

                                    case ConsoleKey.A:
                                        filter = CalendarDisplay.FilterMode.All;
                                        break;

                                    case ConsoleKey.H:
                                        filter = CalendarDisplay.FilterMode.High;
                                        break;

                                    case ConsoleKey.M:
                                        filter = CalendarDisplay.FilterMode.Medium;
                                        break;

                                    case ConsoleKey.Q:
                                    case ConsoleKey.Escape:
                                        cts.Cancel();
                                        // continue skips the redraw and the sleep. The loop
                                        // condition then sees the cancelled token and exits.
                                        continue;
                                }
                            }
                        }
                        catch (InvalidOperationException)
                        {
                            // Evita crash se la console non supporta la lettura della tastiera.
                        }

                        ctx.UpdateTarget(
                            CalendarDisplay.Build(events, filter, loadedWeek, cache.GetCachePath(loadedWeek))
                        );

                        // The one-second tick bounds key latency and keeps the countdown and the
                        // past-event cutoff current, since Build reads the clock on each call.
                        Thread.Sleep(1000);
                    }
                });

            AnsiConsole.MarkupLine("[green]Forex Calendar terminato.[/]");
        }
    }
}
