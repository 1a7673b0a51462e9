// Stand-in for the Zalveno server's date reader: a small English reader of when something is due,
// in the writer's own zone, and the repeat keys that roll a reminder on (the keys Repeats.cs lists).
using System.Globalization;
using System.Text.RegularExpressions;

namespace StubServer;

sealed record Reading(bool Found, DateTime Local, bool Assumed, string Recurs, string Name);

static class Dates
{
    const string Day = @"(monday|tuesday|wednesday|thursday|friday|saturday|sunday|mon|tues|tue|wed|thurs|thur|thu|fri|sat|sun)";
    const string Month = @"(january|february|march|april|may|june|july|august|september|october|november|december|jan|feb|mar|apr|jun|jul|aug|sept|sep|oct|nov|dec)";
    static readonly string[] Numbers = { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve" };

    /// <summary>The zone a request writes in: its tz name, else its offset, else the one the account
    /// last wrote in, else UTC.</summary>
    public static TimeZoneInfo Zone(string? tz, string? offset, User? user)
    {
        if (Find(tz) is { } named) { if (user != null) user.Zone = tz!; return named; }
        if (int.TryParse(offset, out int minutes))
        {
            if (user != null) { user.Offset = minutes; user.Zone = ""; }
            return Fixed(minutes);
        }
        if (user != null && Find(user.Zone) is { } kept) return kept;
        return user?.Offset is int o ? Fixed(o) : TimeZoneInfo.Utc;
    }

    static TimeZoneInfo? Find(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        try { return TimeZoneInfo.FindSystemTimeZoneById(name); } catch { return null; }
    }

    static TimeZoneInfo Fixed(int minutes) =>
        TimeZoneInfo.CreateCustomTimeZone("UTC" + minutes, TimeSpan.FromMinutes(minutes), "UTC" + minutes, "UTC" + minutes);

    public static DateTime Local(long ms, TimeZoneInfo zone) => TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), zone).DateTime;

    public static long Ms(DateTime local, TimeZoneInfo zone)
    {
        var wall = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        return new DateTimeOffset(wall, zone.GetUtcOffset(wall)).ToUnixTimeMilliseconds();
    }

    public static string Say(DateTime local) => local.ToString("ddd d MMM, HH:mm", CultureInfo.InvariantCulture);

    /// <summary>Reads when the words say something is due, measured from <paramref name="now"/> on the
    /// writer's clock. The name is the words with the date taken out.</summary>
    public static Reading Parse(string text, DateTime now)
    {
        var low = " " + text.ToLowerInvariant() + " ";
        var cut = new List<(int At, int Length)>();
        Match Take(string pattern)
        {
            var m = Regex.Match(low, pattern);
            if (m.Success) { cut.Add((m.Index, m.Length)); low = low[..m.Index] + new string(' ', m.Length) + low[(m.Index + m.Length)..]; }
            return m;
        }

        // How often.
        string recurs = "none";
        Match m;
        if ((m = Take(@"\bevery other (day|week|month)\b")).Success) recurs = "every:2:" + m.Groups[1].Value[0];
        else if ((m = Take(@"\bevery (\d+) (hour|day|week|month)s?\b")).Success) recurs = $"every:{m.Groups[1].Value}:{m.Groups[2].Value[0]}";
        else if (Take(@"\b(every weekday|on weekdays|weekdays)\b").Success) recurs = "weekdays";
        else if (Take(@"\b(every weekend|on weekends|weekends)\b").Success) recurs = "weekends";
        else if ((m = Take($@"\bevery {Day}\b((?:\s*(?:,|and)\s*{Day}\b)*)")).Success)
            recurs = "on:" + string.Join(",", Regex.Matches(m.Value, Day).Select(d => (int)DayOf(d.Value)).Distinct().Order());
        else if (Take(@"\b(every day|each day|daily)\b").Success) recurs = "daily";
        else if (Take(@"\b(every week|weekly)\b").Success) recurs = "weekly";
        else if (Take(@"\b(every month|monthly)\b").Success) recurs = "monthly";
        else if (Take(@"\b(every year|yearly|annually)\b").Success) recurs = "yearly";
        else if (Take(@"\b(every hour|hourly)\b").Success) recurs = "every:1:h";

        // A span from now.
        if ((m = Take(@"\bin (\d+|an?|one|two|three|four|five|six|seven|eight|nine|ten|twelve) (minute|min|hour|hr|day|week)s?\b")).Success)
        {
            int n = Count(m.Groups[1].Value);
            string unit = m.Groups[2].Value;
            if (unit is "minute" or "min" or "hour" or "hr")
                return Done(true, now.AddMinutes(unit.StartsWith("h") ? n * 60 : n), false);
            var (h, mi, said) = TimeOf();
            var day = now.Date.AddDays(unit == "week" ? 7 * n : n);
            return Done(true, day + (said ? new TimeSpan(h, mi, 0) : now.TimeOfDay), false);
        }

        // Which day.
        DateTime? date = null;
        int defaultHour = 9;
        if (Take(@"\btoday\b").Success) date = now.Date;
        else if (Take(@"\btonight\b").Success) { date = now.Date; defaultHour = 20; }
        else if (Take(@"\b(tomorrow|tmrw|tmr)\b").Success) date = now.Date.AddDays(1);
        else if (Take(@"\bnext week\b").Success)
        {
            int toMonday = ((int)DayOfWeek.Monday - (int)now.DayOfWeek + 7) % 7;
            date = now.Date.AddDays(toMonday == 0 ? 7 : toMonday);
        }
        else if ((m = Take($@"\b(?:(next|this|on)\s+)?{Day}\b")).Success)
        {
            int ahead = ((int)DayOf(m.Groups[2].Value) - (int)now.DayOfWeek + 7) % 7;
            date = now.Date.AddDays(ahead == 0 && m.Groups[1].Value != "this" ? 7 : ahead);
        }
        else if ((m = Take($@"\b{Month}\.?\s+(\d{{1,2}})(?:st|nd|rd|th)?\b")).Success || (m = Take($@"\b(\d{{1,2}})(?:st|nd|rd|th)?\s+(?:of\s+)?{Month}\b")).Success)
        {
            bool monthFirst = !char.IsDigit(m.Groups[1].Value[0]);
            int month = MonthOf(monthFirst ? m.Groups[1].Value : m.Groups[2].Value);
            int dayOfMonth = int.Parse(monthFirst ? m.Groups[2].Value : m.Groups[1].Value);
            if (dayOfMonth >= 1 && dayOfMonth <= DateTime.DaysInMonth(now.Year, month))
            {
                var d = new DateTime(now.Year, month, dayOfMonth);
                date = d < now.Date ? d.AddYears(1) : d;
            }
        }
        if (Take(@"\bmorning\b").Success) defaultHour = 9;
        else if (Take(@"\bafternoon\b").Success) defaultHour = 15;
        else if (Take(@"\bevening\b").Success) defaultHour = 19;

        var (hour, minute, given) = TimeOf(date != null || recurs != "none");
        // "tonight at 9" and "tomorrow evening at 7" are the evening's hours.
        if (given && defaultHour >= 15 && hour < 12) hour += 12;
        if (date is { } on)
            return Done(true, on + (given ? new TimeSpan(hour, minute, 0) : TimeSpan.FromHours(defaultHour)), !given);
        if (given)
        {
            var at = now.Date + new TimeSpan(hour, minute, 0);
            return Done(true, Next(at, recurs, now, inclusive: true), false);
        }
        if (recurs != "none")
            return Done(true, Next(now.Date.AddHours(9), recurs, now, inclusive: true), true);
        return Done(false, default, false);

        (int, int, bool) TimeOf(bool bareHour = false)
        {
            Match t;
            if ((t = Take(@"\b(?:at\s+)?(\d{1,2})(?::(\d{2}))?\s*(am|pm|a\.m\.|p\.m\.)(?=\W)")).Success)
            {
                int h = int.Parse(t.Groups[1].Value) % 12 + (t.Groups[3].Value.StartsWith("p") ? 12 : 0);
                return (Math.Min(h, 23), t.Groups[2].Success ? Math.Min(59, int.Parse(t.Groups[2].Value)) : 0, true);
            }
            if (Take(@"\b(?:at\s+)?noon\b").Success) return (12, 0, true);
            if (Take(@"\b(?:at\s+)?midnight\b").Success) return (23, 59, true);
            if ((t = Take(@"\b(?:at\s+)?(\d{1,2}):(\d{2})\b")).Success || (t = Take(@"\bat (\d{1,2})\b()")).Success
                || (bareHour && (t = Take(@"\b(\d{1,2})()\s*$")).Success))
            {
                int h = int.Parse(t.Groups[1].Value);
                if (h > 23) return (0, 0, false);
                // Said without am or pm, an hour from 1 to 7 is the evening's.
                if (h >= 1 && h <= 7 && !t.Value.Contains(':')) h += 12;
                return (h, t.Groups[2].Value.Length > 0 ? Math.Min(59, int.Parse(t.Groups[2].Value)) : 0, true);
            }
            return (0, 0, false);
        }

        Reading Done(bool found, DateTime local, bool assumed)
        {
            string name = text;
            foreach (var (at, length) in cut.OrderByDescending(c => c.At))
            {
                // The spans are in the padded copy, one place to the right of the words.
                int from = Math.Max(0, at - 1), to = Math.Min(name.Length, at - 1 + length);
                if (from < to) name = name[..from] + " " + name[to..];
            }
            name = Regex.Replace(name, @"^\s*(remind me to|remind me|don't forget to|remember to)\s+", "", RegexOptions.IgnoreCase);
            name = Regex.Replace(name, @"\s+", " ").Trim();
            name = Regex.Replace(name, @"(\s+(at|on|in|by|for|this|next|from|,))+$", "", RegexOptions.IgnoreCase).Trim(' ', ',');
            return new Reading(found, local, assumed, recurs, name);
        }
    }

    static int Count(string word) =>
        int.TryParse(word, out int n) ? n : word is "a" or "an" ? 1 : Math.Max(1, Array.IndexOf(Numbers, word));

    static DayOfWeek DayOf(string word) => word[..2] switch
    {
        "mo" => DayOfWeek.Monday, "tu" => DayOfWeek.Tuesday, "we" => DayOfWeek.Wednesday, "th" => DayOfWeek.Thursday,
        "fr" => DayOfWeek.Friday, "sa" => DayOfWeek.Saturday, _ => DayOfWeek.Sunday,
    };

    static int MonthOf(string word) =>
        Array.FindIndex(CultureInfo.InvariantCulture.DateTimeFormat.MonthNames, n => n.Length > 0 && n.StartsWith(word[..3], StringComparison.OrdinalIgnoreCase)) + 1;

    /// <summary>The next time a repeat comes round after <paramref name="now"/>, starting from
    /// <paramref name="at"/> (which counts itself when inclusive and still ahead).</summary>
    public static DateTime Next(DateTime at, string recurs, DateTime now, bool inclusive = false)
    {
        if (recurs is "" or "none") return at > now || !inclusive ? at : at.AddDays(1);
        var t = at;
        for (int i = 0; i < 5000 && (!inclusive || t <= now || !Fits(t, recurs)); i++)
        {
            inclusive = true;
            t = Step(t, recurs);
        }
        return t;
    }

    static bool Fits(DateTime t, string recurs) => recurs switch
    {
        "weekdays" => t.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday),
        "weekends" => t.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday,
        _ when recurs.StartsWith("on:") => recurs[3..].Split(',').Contains(((int)t.DayOfWeek).ToString()),
        _ => true,
    };

    static DateTime Step(DateTime t, string recurs)
    {
        var parts = recurs.Split(':');
        if (parts.Length == 3 && parts[0] == "every" && int.TryParse(parts[1], out int n) && n > 0)
            return parts[2] switch { "h" => t.AddHours(n), "d" => t.AddDays(n), "w" => t.AddDays(7 * n), _ => t.AddMonths(n) };
        return recurs switch { "weekly" => t.AddDays(7), "monthly" => t.AddMonths(1), "yearly" => t.AddYears(1), _ => t.AddDays(1) };
    }

    /// <summary>The repeat in words, as the program's own Repeats says them.</summary>
    public static string Words(string recurs) => recurs switch
    {
        "none" or "" => "", "daily" => "every day", "weekdays" => "every weekday", "weekends" => "every weekend",
        "weekly" => "every week", "monthly" => "every month", "yearly" => "every year",
        _ when recurs.StartsWith("on:") => "every " + string.Join(" and ", recurs[3..].Split(',').Select(d => ((DayOfWeek)int.Parse(d)).ToString())),
        _ when recurs.StartsWith("every:") => "every " + recurs.Split(':')[1] + " " + (recurs.Split(':')[2] switch { "h" => "hours", "d" => "days", "w" => "weeks", _ => "months" }),
        _ => recurs,
    };
}
