using System.Text.Json.Nodes;

namespace Zalveno;

/// <summary>
/// Pulls named fields out of a server answer.
/// </summary>
/// <remarks>
/// One place where a missing field or one of another kind is survived rather than found by whoever is looking
/// at the window.
/// </remarks>
internal static class Read
{
    /// <summary>A string: "" where the field is missing or not a string.</summary>
    public static string Str(JsonNode? node, string key)
    {
        if (node is null)
        {
            return "";
        }
        // A field of another kind throws from GetValue; that is caught, so a number field also
        // reads as "".
        try { return node[key]?.GetValue<string>() ?? ""; }
        catch { return ""; }
    }

    /// <summary>A whole number, written either as a number or as its text; the fallback where it cannot be
    /// read.</summary>
    public static long Long(JsonNode? node, string key, long fallback = 0)
    {
        if (node is null)
        {
            return fallback;
        }
        // The try also catches anything thrown by LongOf, so a bad value gives the fallback.
        try { return AppState.LongOf(node[key], fallback); }
        catch { return fallback; }
    }

    /// <summary>A true or false: false where the field is missing or not a boolean.</summary>
    public static bool Bool(JsonNode? node, string key)
    {
        if (node is null)
        {
            return false;
        }
        try { return node[key]?.GetValue<bool>() ?? false; }
        catch { return false; }
    }
}
