using System;
using System.Text.Json.Nodes;

namespace Zalveno;

/// <summary>
/// Reads an error out of a server answer.
/// </summary>
internal static class ServerError
{
    public static string Read(string body, int status)
    {
        // The server's own error names the problem and is what is worth showing.
        try
        {
            // A body that is not JSON, or an "error" that is not a string, throws here and falls
            // through to the plain-text handling.
            string? text = JsonNode.Parse(body)?["error"]?.GetValue<string>();
            if (!string.IsNullOrWhiteSpace(text))
            {
                return ExplainKnown(text);
            }
        }
        catch { }
        // Only an empty body gets the status wording; a body with text is always shown, even on
        // 401 or 404.
        if (body.Trim().Length == 0)
        {
            return status switch
            {
                400 => "the server did not like that",
                401 => "you are signed out - sign in again",
                404 => "that reminder is no longer there",
                503 => "the server is not answering",
                _ => $"the server said {status}"
            };
        }
        // Anything else is shown on one line and cut short.
        string line = body.Replace("\n", " ").Trim();
        // The known phrases are looked for in the whole body; anything else is cut to 140 characters.
        string known = ExplainKnown(line);
        return known != line || line.Length <= 140 ? known : line[..140] + "...";
    }

    /// <summary>True when the server has run out of what it allows in one day.</summary>
    public static bool IsQuotaExhausted(string body, int status)
    {
        // The code is matched first; the text checks after it cover failures that give no code.
        try { if (string.Equals(JsonNode.Parse(body)?["code"]?.GetValue<string>(), "kv_list_limit", StringComparison.OrdinalIgnoreCase)) { return true; } }
        catch { /* not every failure says what code it is */ }
        string text = body ?? "";
        // "daily allowance" counts only on 503, so a normal answer that uses those words is not
        // taken for a limit.
        return text.Contains("KV list() limit exceeded", StringComparison.OrdinalIgnoreCase)
            || (text.Contains("daily allowance", StringComparison.OrdinalIgnoreCase) && status == 503);
    }

    /// <summary>True when a failure that has already been turned into a sentence is one of those limits.</summary>
    public static bool IsQuotaExhausted(string text) =>
        !string.IsNullOrWhiteSpace(text)
        && (text.Contains("KV list() limit exceeded", StringComparison.OrdinalIgnoreCase)
            || text.Contains("daily allowance", StringComparison.OrdinalIgnoreCase));

    private static string ExplainKnown(string text)
    {
        // The KV list check must come before the general "limit exceeded" check, which would also
        // match it.
        if (text.Contains("KV list() limit exceeded", StringComparison.OrdinalIgnoreCase))
        {
            return "the cloud has used up its daily allowance for looking up your archive, so it cannot list it right now";
        }
        if (text.Contains("limit exceeded", StringComparison.OrdinalIgnoreCase))
        {
            return "the cloud has hit a daily limit and cannot answer that right now";
        }
        if (text.Trim().Equals("internal error", StringComparison.OrdinalIgnoreCase))
        {
            return "the server made an error and gave no reason";
        }
        return text;
    }
}
