namespace Zalveno;

/// <summary>
/// The user's clock. Times travel as Unix milliseconds; on screen they are read in the zone the
/// user is in (the one Where found, when Windows knows it), else in this PC's own.
/// </summary>
internal static class When
{
    private static (string Name, TimeZoneInfo Zone) _zone = ("", TimeZoneInfo.Local);

    /// <summary>The zone the clock reads in, looked up again only when Where's zone changes.</summary>
    private static TimeZoneInfo Zone
    {
        get
        {
            var name = Where.Zone;
            var held = _zone;
            if (held.Name == name) return held.Zone;
            var zone = (name.Length > 0 ? IanaZone.Find(name) : null) ?? TimeZoneInfo.Local;
            _zone = (name, zone);
            return zone;
        }
    }

    public static DateTime Now => TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Zone).DateTime;

    public static DateTime Today => Now.Date;

    /// <summary>A Unix-millisecond time on the user's clock.</summary>
    public static DateTime Local(long ms) => TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), Zone).DateTime;

    /// <summary>A time on the user's clock back in Unix milliseconds.</summary>
    public static long Ms(DateTime local)
    {
        var wall = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        return new DateTimeOffset(wall, Zone.GetUtcOffset(wall)).ToUnixTimeMilliseconds();
    }

    /// <summary>Minutes the user's clock is ahead of UTC, sent with every time the server reads.</summary>
    public static int OffsetMinutes => (int)Zone.GetUtcOffset(DateTime.UtcNow).TotalMinutes;

    /// <summary>How a due time reads: "today 18:00", "tomorrow 09:00", "Friday 10:30", "Tue 3 Mar 08:00".</summary>
    public static string Due(long ms)
    {
        var at = Local(ms);
        // The same whole-day count the Today page sorts its groups by.
        int days = (at.Date - Today).Days;
        string time = at.ToString("HH:mm");
        return days switch
        {
            0 => "today " + time,
            1 => "tomorrow " + time,
            -1 => "yesterday " + time,
            > 1 and < 7 => at.ToString("dddd") + " " + time,
            _ => at.ToString(at.Year == Today.Year ? "ddd d MMM" : "d MMM yyyy") + " " + time,
        };
    }

    /// <summary>How long ago something was written: "just now", "5 min ago", "3 h ago", "yesterday", "4 days ago", or its date.</summary>
    public static string Ago(long ms)
    {
        if (ms <= 0) return "";
        var age = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(ms);
        if (age.TotalMinutes < 2) return "just now";
        if (age.TotalHours < 1) return $"{(int)age.TotalMinutes} min ago";
        if (age.TotalDays < 1) return $"{(int)age.TotalHours} h ago";
        int days = (Today - Local(ms).Date).Days;
        if (days <= 1) return "yesterday";
        if (days < 7) return $"{days} days ago";
        var at = Local(ms);
        return at.ToString(at.Year == Today.Year ? "d MMM" : "d MMM yyyy");
    }
}
