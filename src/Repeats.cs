using System;
using System.Linq;

namespace Zalveno;

/// <summary>
/// How often something comes back, written in the words people use: the choice the tray makes from, and what a
/// repeating reminder says its rule is.
/// </summary>
/// <remarks>
/// The keys are the server's (daily, weekdays, weekends, weekly, monthly, yearly, every:2:d, every:12:h, on:4,
/// on:0,6). The menu and the account line use the same words, so a rule reads the same in both places.
/// </remarks>
internal static class Repeats
{
    /// <summary>The intervals offered in the menu.</summary>
    public static readonly (string Key, string Words)[] Common =
    [
        ("none", "does not repeat"),
        ("daily", "every day"),
        ("weekdays", "every weekday"),
        ("weekends", "every weekend"),
        ("every:2:d", "every other day"),
        ("weekly", "every week"),
        ("every:2:w", "every other week"),
        ("monthly", "every month"),
        ("every:3:m", "every 3 months"),
        ("yearly", "every year"),
        ("every:4:h", "every 4 hours"),
        ("every:8:h", "every 8 hours"),
        ("every:12:h", "every 12 hours"),
    ];

    /// <summary>
    /// The words for a key, in the words a person would use of it. Unknown shapes come back as the key: a
    /// made-up sentence is worse than the name they know.
    /// </summary>
    public static string Words(string key)
    {
        if (key.Length == 0 || key == "none")
        {
            return "";
        }
        foreach ((string k, string w) in Common)
        {
            if (k == key)
            {
                return w;
            }
        }
        string[] parts = key.Split(':');
        if (parts.Length == 3 && parts[0] == "every" && int.TryParse(parts[1], out int n))
        {
            // Any unit letter other than h, d or w reads as months.
            string unit = parts[2] switch { "h" => "hour", "d" => "day", "w" => "week", _ => "month" };
            // "every other hour" is not said, so n=2 with hours reads as "every 2 hours". For
            // example, every:2:w reads "every other week" and every:5:d reads "every 5 days".
            return n == 1 ? "every " + unit
                : n == 2 && unit != "hour" ? "every other " + unit
                : $"every {n} {unit}s";
        }
        if (parts.Length == 2 && parts[0] == "on")
        {
            // Only single digits 0..6 are kept, read as Sunday..Saturday; others are dropped
            // without notice. For example, on:0,6 reads "every Sunday and Saturday".
            string[] names = parts[1].Split(',').Where(x => x.Length == 1 && x[0] is >= '0' and <= '6')
                .Select(x => ((DayOfWeek)(x[0] - '0')).ToString()).ToArray();
            // When no day survives, the raw key is returned.
            if (names.Length > 0)
            {
                return "every " + (names.Length == 1 ? names[0]
                    : string.Join(", ", names[..^1]) + " and " + names[^1]);
            }
        }
        return key;
    }
}
