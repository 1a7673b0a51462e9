using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zalveno;

/// <summary>
/// One note or reminder as the window holds it. Named fields rather than parallel arrays a row
/// indexes positionally.
/// </summary>
internal sealed class NoteRow
{
    public long Ts, Due;
    public bool Pinned, Edited;
    public JsonNode? Raw;
    public string Id = "", Text = "", Source = "", Kind = "note";

    public static NoteRow From(JsonNode n)
    {
        bool pinned = false;
        // A pinned value that is not a boolean reads as false rather than failing the row.
        try { pinned = n["pinned"]?.GetValue<bool>() ?? false; } catch { }
        return new() {
            Id = Read.Str(n, "id"),
            Text = Read.Str(n, "text"),
            Source = Read.Str(n, "source"),
            Kind = Read.Str(n, "kind") == "reminder" ? "reminder" : "note",
            Ts = Read.Long(n, "ts", 0),
            Due = Read.Long(n, "due", 0),
            Pinned = pinned,
            Edited = Read.Str(n, "editedAt").Length > 0,
            // A detached copy of the row as it came, so it can be sent back whole.
            Raw = JsonNode.Parse(n.ToJsonString())
        };
    }
}
