using System.Text.Json.Nodes;

namespace Zalveno;

/// <summary>
/// This PC's copy of the reminders and notes, as the sync left them: one JSON object a line. Read
/// leniently, as the rest of the program reads it: a torn line is skipped, not fatal.
/// </summary>
internal static class Mirror
{
    public static List<JsonNode> Reminders() => Lines(Paths.Reminders);

    public static List<JsonNode> Notes() => Lines(Paths.Notes);

    /// <summary>Whether a reminder is finished; one that does not say is not.</summary>
    public static bool Done(JsonNode n) => Read.Bool(n, "done");

    private static List<JsonNode> Lines(string path)
    {
        var rows = new List<JsonNode>();
        try
        {
            if (!File.Exists(path)) return rows;
            foreach (var line in File.ReadAllLines(path))
            {
                if (line.Trim().Length == 0) continue;
                try { if (JsonNode.Parse(line) is JsonObject o) rows.Add(o); } catch { }
            }
        }
        catch { }
        return rows;
    }
}
