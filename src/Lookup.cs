using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Zalveno;

/// <summary>
/// Pages this PC fetches when the server asks it to: the page's words, not its markup, handed back
/// for the answer to be made from.
/// </summary>
internal static class Lookup
{
    private const int Most = 20000;

    /// <summary>Fetches the page the server names, and returns what goes back to /api/room/fetched:
    /// {id, status, text}.</summary>
    public static async Task<JsonObject> Fetch(JsonNode? ask, CancellationToken token)
    {
        string id = Read.Str(ask, "id");
        try
        {
            if (!Uri.TryCreate(Read.Str(ask, "url"), UriKind.Absolute, out var url) || (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps))
                return new JsonObject { ["id"] = id, ["status"] = 400, ["text"] = "that is not a web address" };
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            http.DefaultRequestHeaders.TryAddWithoutValidation("user-agent", "zalveno/" + Updater.Mine);
            using var resp = await http.GetAsync(url, token);
            var html = await resp.Content.ReadAsStringAsync();
            return new JsonObject { ["id"] = id, ["status"] = (int)resp.StatusCode, ["text"] = Words(html) };
        }
        catch (Exception e) when (e is not OperationCanceledException || !token.IsCancellationRequested)
        {
            return new JsonObject { ["id"] = id, ["status"] = 0, ["text"] = "the page could not be fetched: " + e.Message };
        }
    }

    /// <summary>A page's words: scripts, styles and tags gone, entities read, spaces collapsed.</summary>
    private static string Words(string html)
    {
        var text = Regex.Replace(html, @"<(script|style|noscript|svg|head)\b[\s\S]*?</\1\s*>", " ", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"<!--[\s\S]*?-->", " ");
        text = Regex.Replace(text, @"<(br|p|div|li|h[1-6]|tr|section|article)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"<[^>]+>", " ");
        text = WebUtility.HtmlDecode(text);
        text = Regex.Replace(text, @"[ \t\r\f\v]+", " ");
        text = Regex.Replace(text, @"\s*\n\s*", "\n").Trim();
        return text.Length > Most ? text[..Most] : text;
    }
}
