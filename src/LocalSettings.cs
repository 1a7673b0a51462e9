using System.Text.Json.Nodes;

namespace Zalveno;

/// <summary>
/// Settings that live in <c>settings.json</c>. One place reads them, so every caller agrees about
/// whether one is set.
/// </summary>
internal static class LocalSettings
{
    /// <summary>
    /// The persona: read from the <c>persona</c> entry (an object, or an object written as a string),
    /// falling back to top-level keys, and to the defaults when neither says anything.
    /// </summary>
    public static JsonObject Persona(AppState state)
    {
        // The defaults when settings are absent, unreadable or say nothing.
        string style = "jarvis", callMe = "sir";
        try {
            var s = state.Settings();
            var raw = s["persona"];
            // The persona may be stored as a JSON string of an object; it is parsed here and then
            // handled like an object.
            if (raw is JsonValue v && v.TryGetValue<string>(out var text)) raw = JsonNode.Parse(text);
            if (raw is JsonObject p) {
                // Empty counts as unset for the style.
                var st = Read.Str(p, "style");
                if (st is { Length: > 0 }) style = st;
                callMe = Read.Str(p, "callMe");
            } else { var st = Read.Str(s, "style"); if (st is { Length: > 0 }) { style = st; callMe = Read.Str(s, "callMe"); } }
        } catch { /* settings absent or malformed: the defaults above */ }
        // Any style other than "plain" becomes "jarvis", so callers only ever see those two
        // values.
        return new JsonObject { ["style"] = style == "plain" ? "plain" : "jarvis", ["callMe"] = callMe };
    }
}
