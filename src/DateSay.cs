using System;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Zalveno;

/// <summary>
/// The server's reading of a written date, said back in the writer's own clock.
/// </summary>
/// <remarks>
/// The server holds the grammar; the time zone and its offset go with every question so the answer is in the
/// writer's own time. A failed request simply gives no answer.
/// </remarks>
internal static class DateSay
{
    public record struct Parsed(DateTime LocalTime, string Written, bool Assumed, string Recurs);

    public static async Task<Parsed?> Ask(AppState state, string phrase)
    {
        // A null or blank phrase returns null at once and makes no request.
        string words = (phrase ?? "").Trim();
        if (words.Length == 0)
        {
            return null;
        }
        try
        {
            string tz = IanaZone.Best();
            // The offset always goes with the request, and the zone name only when one is known;
            // both values are escaped.
            string path = "/api/parse?text=" + Uri.EscapeDataString(words)
                + (tz.Length > 0 ? "&tz=" + Uri.EscapeDataString(tz) : "")
                + $"&tzOffset={When.OffsetMinutes}";
            using var server = new Server(state, 20);
            (int code, string body) = await server.GetJson(path);
            if (code != 200)
            {
                return null;
            }
            var node = JsonNode.Parse(body);
            if (node is null)
            {
                return null;
            }
            bool found = false;
            // A "found" that is not a boolean counts as not found.
            try { found = node["found"]?.GetValue<bool>() ?? false; } catch { }
            if (!found)
            {
                return null;
            }
            long due = AppState.LongOf(node["due"]);
            // A zero or negative due means there is no usable time.
            if (due <= 0)
            {
                return null;
            }
            string written = "";
            // "when" is preferred and "local" is the fallback; a non-string value in either leaves
            // "".
            try { written = node["when"]?.GetValue<string>() ?? node["local"]?.GetValue<string>() ?? ""; }
            catch { }
            bool assumed = false;
            // Any entry in "assumed" marks the reading as partly guessed.
            try { var a = node["assumed"]?.AsArray(); assumed = a is not null && a.Count > 0; } catch { }
            DateTime local = When.Local(due);
            // The repeat, as the server wrote it out.
            string recurs = Read.Str(node, "recurs");
            return new Parsed(local, written, assumed, recurs);
        }
        catch
        {
            return null;
        }
    }

}
