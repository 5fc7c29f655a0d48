/*
 * Builds one Spectre.Console frame from top to bottom: a title banner, the local clock and cache
 * details, a panel for the next upcoming event with a countdown, a table of the filtered events,
 * and a footer with the filter and key help. Build has no effect besides reading the clock, so the
 * caller can redraw it on every tick. Show clears the console and writes a single frame.
 * ApplyFilter drops past events before applying the impact filter, so the table and the count
 * shrink as time passes.
 */
using System.Collections.Generic;

using Spectre.Console;
using Spectre.Console.Rendering;

using ForexCalendar.Models;

namespace ForexCalendar.UI
{
    public static class CalendarDisplay
    {
        public static IRenderable Build(
            List<ForexEvent> events,
            FilterMode filter,
            string cacheWeek,
            string cachePath)
        {
            var renderables = new List<IRenderable>();

            renderables.Add(
                new FigletText("GALSAFEN CALENDAR")
                    .Centered()
                    .Color(Color.Aqua));

            var now = DateTimeOffset.Now;

            renderables.Add(new Markup(
                $"[grey]Ora locale:[/] [white]{now:dddd dd/MM/yyyy HH:mm:ss}[/]    " +
                $"[grey]Time zone:[/] [white]{Markup.Escape(TimeZoneInfo.Local.StandardName)}[/]\n" +
                $"[grey]Settimana cache:[/] [cyan]{Markup.Escape(cacheWeek)}[/]    " +
                $"[grey]File:[/] [grey]{Markup.Escape(cachePath)}[/]"));

            // Sorting after filtering puts the earliest event first, which the next-event search
            // relies on.
            var filtered = ApplyFilter(events, filter)
                .OrderBy(e => e.Date)
                .ToList();

            // ApplyFilter kept events at or after its own, slightly earlier reading of now. This
            // check against Build's now also drops any event that passed in between. When no event
            // qualifies, the panel is omitted.
            var next = filtered.FirstOrDefault(e => e.Date.ToLocalTime() >= now);

            if (next is not null)
            {
                var target = next.Date.ToLocalTime();
                var countdown = target - now;

                if (countdown < TimeSpan.Zero)
                    countdown = TimeSpan.Zero;

                renderables.Add(
                    new Panel(
                        $"[bold]{Markup.Escape(next.Title)}[/]\n" +
                        $"[grey]{Markup.Escape(next.Country)}[/]  {GetImpactMarkup(next.Impact)}\n" +
                        $"[cyan]{target:dddd dd/MM/yyyy HH:mm:ss}[/]\n" +
                        $"[yellow]Tra: {FormatCountdown(countdown)}[/]")
                    .Header("[bold aqua] PROSSIMO EVENTO [/]")
                    .Border(BoxBorder.Rounded)
                    .Expand());
            }

            var table = new Table()
                .Border(TableBorder.Rounded)
                .Expand();

            table.AddColumn("[bold]Ora[/]");
            table.AddColumn("[bold]CCY[/]");
            table.AddColumn("[bold]Impact[/]");
            table.AddColumn("[bold]Evento[/]");
            table.AddColumn("[bold]Actual[/]");
            table.AddColumn("[bold]Forecast[/]");
            table.AddColumn("[bold]Previous[/]");

            foreach (var evt in filtered)
            {
                var local = evt.Date.ToLocalTime();

                table.AddRow(
                    $"[white]{local:dd/MM HH:mm}[/]",
                    "[bold cyan]" + Markup.Escape(evt.Country) + "[/]",
                    GetImpactMarkup(evt.Impact),
                    Markup.Escape(evt.Title),
                    Markup.Escape(DisplayValue(evt.Actual)),
                    Markup.Escape(DisplayValue(evt.Forecast)),
                    Markup.Escape(DisplayValue(evt.Previous)));
            }

            // An empty result still gets a placeholder row, so the table always has at least one
            // row.
            if (filtered.Count == 0)
            {
                table.AddRow(
                    "-",
                    "-",
                    "-",
                    "[grey]Nessun evento per il filtro selezionato[/]",
                    "-",
                    "-",
                    "-");
            }

            renderables.Add(table);

            // Medium is labelled high plus medium, matching ApplyFilter. The default arm only
            // covers undefined enum values.
            var filterText = filter switch
            {
                FilterMode.All => "ALL",
                FilterMode.High => "HIGH",
                FilterMode.Medium => "HIGH + MEDIUM",
                _ => "ALL"
            };

            renderables.Add(new Markup(
                $"[grey]Filtro:[/] [yellow]{filterText}[/]    " +
                $"[grey]Eventi:[/] [yellow]{filtered.Count}[/]\n" +
                "[grey]A[/] All   " +
                "[grey]H[/] High   " +
                "[grey]M[/] High+Medium   " +
                "[grey]F5[/] Aggiorna ora   " +
                "[grey]Q[/] Esci"));

            return new Rows(renderables);
        }

        public static void Show(
            List<ForexEvent> events,
            FilterMode filter,
            string cacheWeek,
            string cachePath)
        {
            AnsiConsole.Clear();
            AnsiConsole.Write(Build(events, filter, cacheWeek, cachePath));
        }

        private static List<ForexEvent> ApplyFilter(IEnumerable<ForexEvent> events, FilterMode filter)
        {
            var now = DateTimeOffset.Now;

            // The comparison is between instants: ToLocalTime changes only the offset of a
            // DateTimeOffset, not the moment it represents.
            var future = events.Where(e => e.Date.ToLocalTime() >= now);

            // Example: future events with impacts High, medium, Low and Holiday give 4 rows for
            // All, 1 for High and 2 for Medium, because matching ignores case.
            return filter switch
            {
                FilterMode.High => future
                    .Where(e => string.Equals(e.Impact, "High", StringComparison.OrdinalIgnoreCase))
                    .ToList(),

                FilterMode.Medium => future
                    .Where(e =>
                        string.Equals(e.Impact, "High", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(e.Impact, "Medium", StringComparison.OrdinalIgnoreCase))
                    .ToList(),

                _ => future.ToList()
            };
        }

        private static string GetImpactMarkup(string impact)
        {
            // Known levels map to fixed coloured labels regardless of case. Any other value,
            // including an empty one, is shown escaped in grey.
            return impact.ToLowerInvariant() switch
            {
                "high" => "[red]HIGH[/]",
                "medium" => "[yellow]MEDIUM[/]",
                "low" => "[green]LOW[/]",
                "holiday" => "[blue]HOLIDAY[/]",
                _ => "[grey]" + Markup.Escape(impact) + "[/]"
            };
        }

        private static string DisplayValue(string value)
        {
            // Whitespace-only values also become a dash, so an unset figure never leaves a
            // blank-looking cell.
            return string.IsNullOrWhiteSpace(value) ? "-" : value;
        }

        private static string FormatCountdown(TimeSpan value)
        {
            // From one day upward, whole days replace the hour field: 1 day 2 h 5 min shows 1d 02h
            // 05m, while 3 h 4 min 5 s shows 03:04:05.
            if (value.TotalDays >= 1)
                return $"{(int)value.TotalDays}d {value.Hours:00}h {value.Minutes:00}m";

            return $"{value.Hours:00}:{value.Minutes:00}:{value.Seconds:00}";
        }

        /// <summary>
        /// Medium selects both high and medium impact events, not medium alone.
        /// </summary>
        public enum FilterMode
        {
            All,
            High,
            Medium
        }
    }
}
