/*
 * Turns the start of background work into a plain sentence and a matching technical line. Describe
 * flattens a start together with its alternatives and words each one through Text and Technical.
 * It drops repeated wordings, then joins the sentences with "or" and the technical lines with ";
 * ". For timers, Text relies on Schedule, which reads an XML duration through XmlConvert or a cron
 * expression in its common forms. Anything Schedule cannot put into words is quoted.
 */
using System.Globalization;
using System.Xml;
using CodeConstellation.Core.Graph;

namespace CodeConstellation.Core.Endpoints;

/// <summary>Why background work runs, in words: "every 5 minutes", "when an order placed message arrives".</summary>
public static class StartWords
{
    /// <summary>
    /// Indexed by the cron weekday number, where 0 is Sunday; 7 also lands on Sunday through the
    /// modulo below.
    /// </summary>
    private static readonly string[] Days = ["Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday"];

    /// <summary>"1 piece of background work", "3 pieces of background work".</summary>
    public static string Count(int n) => n == 1 ? "1 piece of background work" : $"{n} pieces of background work";

    /// <summary>Every trigger of the start (its own and its <see cref="StartSpec.Also"/>), joined with "or".</summary>
    public static StartStatement Describe(StartSpec start, CodeGraph graph)
    {
        var all = start.Flatten().ToList();
        // Triggers that come out worded the same are said once, so two timers that are both "every
        // minute" give a single phrase.
        return new(start.Kind, Or(all.Select(s => Text(s, graph)).Distinct().ToList()),
            string.Join("; ", all.Select(s => Technical(s, graph)).Distinct()));
    }

    private static string Text(StartSpec start, CodeGraph graph)
    {
        var thing = Thing(start, graph);
        return start.Kind switch
        {
            StartKind.Host => "when the application starts, and for as long as it runs",
            StartKind.Process => "when the application starts up",
            StartKind.Trigger => Schedule(start.Schedule),
            StartKind.Message => thing is null ? "when a message arrives" : $"when {PlainLanguage.Article(thing)} {thing} message arrives",
            StartKind.Queued => thing is null ? "when work is handed over to it" : $"when handed {PlainLanguage.Article(thing)} {thing}",
            _ => "in a way that could not be worked out",
        };
    }

    private static string Technical(StartSpec start, CodeGraph graph)
    {
        // A message type id resolves to its node's name, or else to the text after its last ".";
        // an unknown "T:Shop.OrderPlaced" gives "OrderPlaced". Without an id, the raw message text
        // is used.
        var type = start.MessageTypeId is { } id ? graph.Node(id)?.Name ?? id[(id.LastIndexOf('.') + 1)..] : start.MessageText;
        return start.Kind switch
        {
            StartKind.Host => "BackgroundService.ExecuteAsync",
            StartKind.Process => "IHostedService.StartAsync",
            StartKind.Trigger => start.Schedule is { Expression.Length: > 0 } s ? $"{s.Form}: {s.Expression}" : "timer",
            StartKind.Message => "message: " + (type ?? "?"),
            StartKind.Queued => "queued: " + (type ?? "?"),
            _ => "other",
        };
    }

    /// <summary>The message or item in words; a name that is not a type is quoted.</summary>
    private static string? Thing(StartSpec start, CodeGraph graph) =>
        start.MessageTypeId is { } id ? PlainLanguage.Words(graph.Node(id)?.Name ?? id)
        : start.MessageText is { Length: > 0 } text ? PlainLanguage.HasWords(text) ? PlainLanguage.Words(text) : AccessWords.Quote(text)
        : null;

    /// <summary>
    /// One item is returned as it is, none as an empty string, and three become "a, b or c".
    /// </summary>
    private static string Or(IReadOnlyList<string> items) =>
        items.Count <= 1 ? items.FirstOrDefault() ?? "" : string.Join(", ", items.Take(items.Count - 1)) + " or " + items[^1];

    private static string Schedule(ScheduleSpec? schedule)
    {
        if (schedule is { Form: ScheduleForm.Interval })
        {
            // An interval that XmlConvert cannot parse falls through to "on a schedule" instead of
            // failing; "PT1M" gives "every minute".
            try { return "every " + Span(XmlConvert.ToTimeSpan(schedule.Expression)); }
            catch (FormatException) { }
        }
        return schedule is { Form: ScheduleForm.Cron } ? Cron(schedule.Expression) : "on a schedule";
    }

    /// <summary>"minute", "5 minutes", "1 hour and 30 minutes".</summary>
    private static string Span(TimeSpan span)
    {
        var parts = new List<string>();
        // Only non-zero units are named, singular at 1 and plural otherwise.
        void Add(int n, string unit) { if (n > 0) parts.Add(n == 1 ? "1 " + unit : $"{n} {unit}s"); }
        Add(span.Days, "day");
        Add(span.Hours, "hour");
        Add(span.Minutes, "minute");
        Add(span.Seconds, "second");
        // A span under a second is told in whole milliseconds.
        if (parts.Count == 0) Add((int)span.TotalMilliseconds, "millisecond");
        // A lone single unit drops its "1 ", so one hour reads "hour" and fits after "every".
        return parts.Count == 1 && parts[0].StartsWith("1 ", StringComparison.Ordinal) ? parts[0][2..] : PlainLanguage.List(parts);
    }

    /// <summary>The common five-field forms (a leading seconds field is dropped); anything else is quoted.</summary>
    private static string Cron(string expression)
    {
        // "?" is treated like "*".
        var f = expression.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(x => x == "?" ? "*" : x).ToArray();
        // Six- or seven-field forms drop the leading seconds field and any trailing field, keeping
        // fields 1 to 5.
        if (f.Length is 6 or 7) f = f[1..6];
        var quoted = "on the schedule " + AccessWords.Quote(expression);
        // Only schedules whose month field is "*" are put into words.
        if (f.Length != 5 || f[3] != "*") return quoted;
        static int? Number(string s) => int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : null;
        static int? Every(string s) => s.StartsWith("*/", StringComparison.Ordinal) ? Number(s[2..]) : null;
        var (minute, hour, day, weekday) = (f[0], f[1], f[2], f[4]);
        // daily means that neither a day of the month nor a weekday is fixed.
        var daily = day == "*" && weekday == "*";

        if (daily && hour == "*")
            return minute == "*" ? "every minute"
                : Every(minute) is { } m ? (m == 1 ? "every minute" : $"every {m} minutes")
                : Number(minute) is { } at ? $"every hour at {at} minutes past" : quoted;
        if (daily && Every(hour) is { } h && Number(minute) is not null)
            return h == 1 ? "every hour" : $"every {h} hours";
        // From here, minute and hour must both be plain digits, so values such as "-1" or "1,2"
        // are quoted.
        if (Number(minute) is not { } mm || Number(hour) is not { } hh) return quoted;

        // Minute 5 and hour 9 give "09:05".
        var time = $"{hh:00}:{mm:00}";
        if (daily) return $"every day at {time}";
        // "5 9 * * 1-5" gives "every weekday at 09:05".
        if (day == "*" && weekday == "1-5") return $"every weekday at {time}";
        // "0 8 * * 1" gives "every Monday at 08:00".
        if (day == "*" && Number(weekday) is { } w) return $"every {Days[w % 7]} at {time}";
        // "0 0 1 * *" gives "on day 1 of every month at 00:00".
        if (weekday == "*" && Number(day) is { } d) return $"on day {d} of every month at {time}";
        return quoted;
    }
}
