using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace Zalveno;

/// <summary>
/// The morning briefing: asked of the cloud once a day after the morning hour, composed from this
/// machine's reminders when the cloud cannot answer.
/// </summary>
internal static class MorningBriefing
{
    public const int DefaultHour = 8;
    public static string FlagPath => Path.Combine(Paths.Root, "briefed.txt");

    /// <summary>The date it was last raised for, or "" if it never has been.</summary>
    public static string LastDate()
    {
        try { return File.Exists(FlagPath) ? File.ReadAllText(FlagPath).Trim() : ""; }
        catch { return ""; }
    }

    private static void MarkToday()
    {
        try { Directory.CreateDirectory(Paths.Root); File.WriteAllText(FlagPath, When.Now.ToString("yyyy-MM-dd")); }
        catch { /* not being marked only means it may be raised again */ }
    }

    /// <summary>
    /// Raise today's briefing if it is due: the morning hour has come, it has not been raised today,
    /// somebody is signed in, and we have not looked in the last ten minutes. A forced raise skips
    /// the hour, the ten minutes and the date. Returns what it raised, or null.
    ///
    /// The cloud is the source and composes it; this machine's copy is the fallback, so the
    /// briefing still says something when the cloud is unreachable.
    /// </summary>
    public static async Task<string?> MaybeRaise(string server, string? cookie, int hour,
        Action<string> present, bool force = false)
    {
        var now = When.Now;
        // The hour is clamped to 0 to 23, so an out-of-range setting still gives a usable morning
        // hour.
        if (!force && now.Hour < Math.Clamp(hour, 0, 23)) return null;
        // No cookie means nobody is signed in; this applies even to a forced raise.
        if (string.IsNullOrEmpty(cookie)) return null;
        // The ten-minute gap is counted from the last attempt, successful or not, so a cloud
        // outage is not retried on every tick.
        if (!force && now - _lastTry < TimeSpan.FromMinutes(10)) return null;
        // The local date, because a briefing is for a morning on this clock.
        string today = now.ToString("yyyy-MM-dd");
        // LastDate is "" when the flag file is absent or unreadable, which never equals today, so
        // the briefing is then due.
        if (!force && LastDate() == today) return null;
        _lastTry = now;
        string? raised = null;
        try {
            string url = server.TrimEnd('/') + "/api/briefing";
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.TryAddWithoutValidation("x-requested-with", "zalveno");
            req.Headers.TryAddWithoutValidation("cookie", cookie);
            var tz = IanaZone.Best();
            if (tz is { Length: > 0 }) req.Headers.TryAddWithoutValidation("x-zalveno-tz", tz);
            using var resp = await http.SendAsync(req);
            // An error status is treated like no answer, leading to the local copy below.
            if ((int)resp.StatusCode >= 400) raised = null;
            else {
                var briefing = Compose(JsonNode.Parse(await resp.Content.ReadAsStringAsync()));
                if (!string.IsNullOrWhiteSpace(briefing)) raised = briefing;
            }
        } catch { raised = null; }
        // The local copy is used when the cloud failed, errored or composed nothing.
        raised ??= LocalCompose(now);
        if (string.IsNullOrWhiteSpace(raised)) return null;
        // Only a briefing that was not forced marks the day.
        if (!force) MarkToday();
        present(raised);
        return raised;
    }

    /// <summary>
    /// The briefing from this machine's own copy of the reminders, for when the cloud cannot be
    /// reached. Said as coming from the machine's copy, with how old that copy is.
    /// </summary>
    internal static string? LocalCompose(DateTime now)
    {
        string path = Paths.Reminders;
        if (!File.Exists(path)) return null;
        List<JsonNode> rows;
        try {
            rows = File.ReadAllLines(path).Where(l => !string.IsNullOrWhiteSpace(l))
                .Select(l => { try { return JsonNode.Parse(l); } catch { return null; } })
                .Where(n => n != null).Select(n => n!).ToList();
        } catch { return null; }
        if (rows.Count == 0) return null;
        // The same local day the briefing is raised under.
        var day = now.Date;
        var tomorrow = day.AddDays(1);
        int overdue = 0, dueToday = 0, tomorrowN = 0, upcoming = 0, open = 0;
        foreach (var n in rows) {
            // A missing or mistyped done or due counts as not done and undated.
            bool done = false; try { done = n["done"]?.GetValue<bool>() ?? false; } catch { }
            if (done) continue;
            long due = 0; try { due = n["due"]?.GetValue<long>() ?? 0; } catch { }
            // Reminders without a due time are counted as open tasks, not by day.
            if (due <= 0) { open++; continue; }
            var d = When.Local(due);
            // d falls before today, today, tomorrow, or later: due at 09:00 on the day after now
            // counts as tomorrow.
            if (d < day) overdue++;
            else if (d < tomorrow) dueToday++;
            else if (d < tomorrow.AddDays(1)) tomorrowN++;
            else upcoming++;
        }
        var said = new List<string>();
        if (overdue > 0) said.Add($"{overdue} overdue");
        if (dueToday > 0) said.Add($"{dueToday} due today");
        if (tomorrowN > 0) said.Add($"{tomorrowN} tomorrow");
        if (upcoming > 0) said.Add($"{upcoming} booked beyond tomorrow");
        if (open > 0) said.Add($"{open} open task{(open == 1 ? "" : "s")}");
        if (said.Count == 0) return "A quiet day. Nothing was waiting for you.";
        // The age of the copy is said, so it is not taken for the live word.
        string age = "";
        try {
            double mins = (DateTime.Now - File.GetLastWriteTime(path)).TotalMinutes;
            // Under 90 minutes reads as a minute ago; 150 minutes gives "2 h ago" and 3000 minutes
            // "2 days ago", both rounded down.
            age = mins < 90 ? ", synced a minute ago" : mins < 1440 ? $", synced {(int)(mins / 60)} h ago" : $", synced {(int)(mins / 1440)} days ago";
        } catch { }
        return $"Good morning. You have {string.Join(", ", said)} - from this machine's copy{age}; the cloud could not answer.";
    }

    /// <summary>
    /// The briefing, composed from the cloud's answer: the counts, any balances, and the written
    /// words after them. With no counts, the loose ends in the notes or the written words alone.
    /// </summary>
    public static string? Compose(JsonNode? j)
    {
        // A missing, non-object or non-integer count reads as 0, so a partial answer still
        // composes.
        int Read(string key) { try { return j?["counts"]?[key]?.GetValue<int>() ?? 0; } catch { return 0; } }
        // A JSON null answer gives "", which the caller treats as nothing and replaces with the
        // local copy.
        if (j == null) return "";
        int overdue = Read("overdue"), dueToday = Read("dueToday"), open = Read("openTasks");
        int tomorrowN = Read("tomorrow"), upcoming = Read("upcoming");

        var said = new List<string>();
        if (overdue > 0) said.Add($"{overdue} overdue");
        if (dueToday > 0) said.Add($"{dueToday} due today");
        if (tomorrowN > 0) said.Add($"{tomorrowN} tomorrow");
        if (upcoming > 0) said.Add($"{upcoming} booked beyond tomorrow");
        if (open > 0) said.Add($"{open} open task{(open == 1 ? "" : "s")}");

        var sb = new StringBuilder();
        string written = ""; try { written = j["written"]?.GetValue<string>() ?? ""; } catch { }
        if (said.Count == 0) {
            // Nothing dated, but the notes may still carry loose ends worth passing on.
            int loops = 0; try { loops = j["loops"]?.AsArray()?.Count ?? 0; } catch { }
            if (loops > 0) return $"{loops} loose end{(loops == 1 ? "" : "s")} in your notes - nothing scheduled";
            // With no counts, no loose ends and no written words this returns "", leading to the
            // local fallback.
            return string.IsNullOrWhiteSpace(written) ? "" : written.Trim();
        }
        sb.Append("Good morning. ").Append(string.Join(", ", said)).Append('.');
        try {
            // A bad money entry stops the rest of the balances but keeps what was already written.
            foreach (var m in j["money"]?.AsArray() ?? new JsonArray())
                sb.Append(" Your ").Append(m?["name"]?.GetValue<string>() ?? "balance").Append(" is ")
                  .Append(m?["text"]?.GetValue<string>() ?? "").Append('.');
        } catch { }
        // The words the web wrote, verbatim, after the figures.
        if (!string.IsNullOrWhiteSpace(written)) sb.Append("\n").Append(written.Trim());
        return sb.ToString();
    }

    /// <summary>
    /// Held only in memory, so a restart allows an immediate attempt.
    /// </summary>
    private static DateTime _lastTry = DateTime.MinValue;
}
