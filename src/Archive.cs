using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace Zalveno;

/// <summary>
/// Takes the archive around now and then, so one bad minute with the server is never the whole history.
///
/// The archive is pulled from whichever server is saved, over the same cookie the app already holds.
/// It is kept as JSONL, exactly as the server sends it.
/// </summary>
internal static class Archive
{
    /// <summary>
    /// Number of backup files left in place after each successful pull; it is passed straight to
    /// TrimBackups.
    /// </summary>
    public const int Keep = 14;
    public static readonly TimeSpan DueAfter = TimeSpan.FromHours(20);   // a touch under a day, so it never slips two

    /// <summary>
    /// MinValue means the first Nightly call in a session is never held back by the one-hour guard.
    /// </summary>
    private static DateTime _lastAttempt = DateTime.MinValue;
    private static string _stateNote = "";

    /// <summary>Pulls one now and writes it beside its elders. Returns null on success, else why not.</summary>
    public static async Task<string?> Pull(string server, string cookie)
    {
        try
        {
            // Fetch returns null for a status of 400 or above, or for a blank body, and writes no
            // file in either case.
            var got = await Fetch(server, cookie);
            if (got is null)
            {
                _stateNote = "backup failed: the archive could not be read";
                return "the archive could not be read";
            }
            // Trimming happens only after a new file is on disk, so a failing server never shrinks
            // the set of backups that already exist.
            Paths.TrimBackups(Keep);
            _stateNote = "last taken by the button";
            return null;
        }
        catch (Exception ex)
        {
            // Network errors, the 60 second timeout and disk errors all end here and become the
            // returned reason instead of propagating.
            _stateNote = "backup failed: " + ex.Message;
            return ex.Message;
        }
    }

    public static async Task<(string Name, long Bytes)?> Fetch(string server, string cookie)
    {
        // Trimming the slash makes a saved server with or without a trailing slash produce the
        // same URL.
        var url = server.TrimEnd('/') + "/api/export?format=jsonl";
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.TryAddWithoutValidation("x-requested-with", "zalveno");
        if (!string.IsNullOrEmpty(cookie)) req.Headers.TryAddWithoutValidation("cookie", cookie);

        using var resp = await http.SendAsync(req);
        if ((int)resp.StatusCode >= 400) return null;
        var text = await resp.Content.ReadAsStringAsync();
        if (string.IsNullOrWhiteSpace(text)) return null;     // an empty file from a failed read would look like a memory that was lost

        Paths.EnsureBackups();
        // The name has minute resolution (zalveno-YYYY-MM-DD-HHmm.jsonl), so two pulls in the same
        // minute write the same file and the second replaces the first.
        var name = $"zalveno-{DateTime.Now:yyyy-MM-dd-HHmm}.jsonl";
        var path = Path.Combine(Paths.Backups, name);
        // UTF-8 without a BOM, so the file's first bytes are the first JSON line as the server
        // sent it.
        await File.WriteAllTextAsync(path, text, new UTF8Encoding(false));
        return (name, new FileInfo(path).Length);
    }

    /// <summary>
    /// Takes one if the latest is old enough. Called once a night while the app runs - and only
    /// while it is signed in, because there is nothing to pull the archive with until then.
    /// </summary>
    public static async Task Nightly(string server, string cookie)
    {
        if (string.IsNullOrEmpty(cookie)) return;
        if (DateTime.Now - _lastAttempt < TimeSpan.FromHours(1)) return;   // a sweep that fails should not become one a minute

        var latest = Paths.LatestBackup();
        if (latest is not null && DateTime.Now - LastWriteOf(latest.Value.File) < DueAfter) return;

        // The attempt time is stamped before the pull, so a failed pull also holds off the next
        // try for an hour.
        _lastAttempt = DateTime.Now;
        var why = await Pull(server, cookie);
        // This replaces the note Pull just set, so the log line always reads as automatic.
        _stateNote = why is null ? "automatic backup written" : "automatic backup: " + why;
        // A failure to write the log is swallowed so logging can never make the nightly run throw.
        try
        {
            var log = Path.Combine(Paths.Root, "backup.log");
            // The line is marked "ok" only when Pull returned null, because only that path
            // produces "automatic backup written".
            File.AppendAllText(log, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {(_stateNote.StartsWith("automatic backup written") ? "ok" : "note")}  {_stateNote}\n");
        }
        catch { }
    }

    public static string LastOutcome => _stateNote;

    private static DateTime LastWriteOf(string name)
    {
        try
        {
            var fi = new FileInfo(Path.Combine(Paths.Backups, name));
            // A missing file reads as MinValue, which is older than DueAfter, so a pull becomes
            // due.
            return fi.Exists ? fi.LastWriteTime : DateTime.MinValue;
        }
        catch { return DateTime.MinValue; }
    }
}
