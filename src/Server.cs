using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zalveno;

/// <summary>
/// Talks to the cloud and keeps the account signed in.
/// </summary>
internal sealed class Server : IDisposable
{
    // One connection pool for everything the program says, configured once: a request no longer
    // builds and tears down its own connection, so every lookup and every sync after the first
    // reuses a warm connection instead of paying the handshake again.
    static readonly SocketsHttpHandler Wire = new SocketsHttpHandler
    {
        UseCookies = false,             // the cookie is carried by hand
        AllowAutoRedirect = false,
        AutomaticDecompression = System.Net.DecompressionMethods.All,
        PooledConnectionLifetime = TimeSpan.FromMinutes(10), // dies of old age before a stale socket can be reused
        ConnectTimeout = TimeSpan.FromSeconds(15),
    };

    readonly HttpClient _http;
    readonly AppState _state;

    public Server(AppState state, int timeoutSeconds = 20)
    {
        _state = state;
        // The handler is static and shared by every Server, so disposing one Server must not close
        // the pool the others still use.
        _http = new HttpClient(Wire, disposeHandler: false)
        {
            Timeout = TimeSpan.FromSeconds(timeoutSeconds),
        };
    }

    Uri Url(string path) => new Uri(new Uri(_state.Config.Server.TrimEnd('/')), path);

    HttpRequestMessage Build(string method, string path, string? jsonBody)
    {
        var msg = new HttpRequestMessage(new HttpMethod(method), Url(path));
        msg.Headers.TryAddWithoutValidation("x-requested-with", "zalveno");
        msg.Headers.TryAddWithoutValidation("accept", "application/json");
        // tells the server the local time zone
        var zone = IanaZone.Best();
        // The header is sent only when a zone name was found.
        if (zone is { Length: > 0 }) msg.Headers.TryAddWithoutValidation("x-zalveno-tz", zone);
        if (!string.IsNullOrEmpty(_state.Cookie))
            msg.Headers.TryAddWithoutValidation("cookie", _state.Cookie);
        if (jsonBody != null)
            msg.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
        return msg;
    }

    /// <summary>Returns (statusCode, body, setCookieHeader).</summary>
    public async Task<(int, string, string?)> Send(string method, string path, string? jsonBody = null, CancellationToken ct = default)
    {
        using var resp = await _http.SendAsync(Build(method, path, jsonBody), ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        string? cookie = null;
        // Only the first Set-Cookie value is returned.
        if (resp.Headers.TryGetValues("set-cookie", out var values))
            cookie = values.FirstOrDefault();
        else if (resp.Headers.Contains("Set-Cookie"))
            cookie = resp.Headers.GetValues("Set-Cookie").FirstOrDefault();
        return ((int)resp.StatusCode, body, cookie);
    }

    /// <summary>Returns (statusCode, body).</summary>
    public async Task<(int Code, string Body)> GetJson(string path, CancellationToken ct = default)
    {
        var (code, body, _) = await Send("GET", path, null, ct);
        return (code, body);
    }

    public async Task<(int, string)> PostJson(string path, string jsonBody, CancellationToken ct = default)
    {
        var (code, body, _) = await Send("POST", path, jsonBody, ct);
        return (code, body);
    }

    // Errors collapse to (0, ""): the cloud isn't reachable, fail quietly and keep what we have.
    public async Task<(int Code, string Body)> TryGet(string path)
    {
        try
        {
            var (status, body) = await GetJson(path);
            // At most one retry; if signing in fails or the retry is also refused, that status is
            // returned.
            if (status == 401 && await SignBackIn()) (status, body) = await GetJson(path);
            return (status, body);
        }
        catch
        {
            // A status of 0 is never an HTTP code, so callers can tell "unreachable" apart from
            // any real answer. Cancellation lands here too.
            return (0, "");
        }
    }

    public async Task<(int Code, string Body)> TryPost(string path, JsonObject payload)
    {
        try
        {
            // Serialised once so the retry sends exactly the same body.
            var json = payload.ToJsonString();
            var (status, body) = await PostJson(path, json);
            if (status == 401 && await SignBackIn()) (status, body) = await PostJson(path, json);
            return (status, body);
        }
        catch
        {
            return (0, "");
        }
    }

    /// <summary>
    /// The cloud can answer 401 on a stale session key. Signing in again with the saved
    /// account hands back a fresh key.
    /// </summary>
    public async Task<bool> SignBackIn(CancellationToken ct = default)
    {
        if (_state.LoginRefused || !_state.Config.IsUsable) return false;
        var (status, _, cookie) = await Send("POST", "/api/login",
            new JsonObject { ["user"] = _state.Config.User, ["pass"] = _state.Config.Password }.ToJsonString(), ct);
        if (status == 200 && !string.IsNullOrEmpty(cookie))
        {
            // Only the name=value part is kept. "sid=abc; Path=/; HttpOnly" is stored as
            // "sid=abc", which is the form a cookie request header takes.
            _state.Cookie = cookie.Split(';')[0];
            // Written to disk so the key survives a restart.
            Disk.Write(Paths.Session, _state.Cookie);
            _state.SessionRejected = false;
            _state.SignedIn = true;
            return true;
        }
        // Refused, not unreachable: remember it rather than knocking on the door again and again.
        if (status == 401)
        {
            // Only a 401 marks the account as refused. A 5xx or a 200 without a cookie changes
            // nothing, so a later call tries again. Once refused, the check at the top stops every
            // further attempt.
            _state.LoginRefused = true;
            _state.SessionRejected = true;
            _state.SignedIn = false;
        }
        return false;
    }

    /// <summary>POST with a custom content type and no JSON shaping - for uploads.</summary>
    public async Task<(int, string)> PostText(string path, string text, string contentType, CancellationToken ct = default)
    {
        using var msg = new HttpRequestMessage(HttpMethod.Post, Url(path))
        {
            Content = new StringContent(text, Encoding.UTF8, contentType),
        };
        msg.Headers.TryAddWithoutValidation("x-requested-with", "zalveno");
        msg.Headers.TryAddWithoutValidation("accept", "application/json");
        if (!string.IsNullOrEmpty(_state.Cookie)) msg.Headers.TryAddWithoutValidation("cookie", _state.Cookie);
        using var resp = await _http.SendAsync(msg, ct);
        return ((int)resp.StatusCode, await resp.Content.ReadAsStringAsync(ct));
    }

    /// <summary>POST arbitrary bytes as the body.</summary>
    public async Task<(int, string)> PostBytes(string path, byte[] bytes, string contentType, CancellationToken ct = default)
    {
        // Each try builds a new request message, because one HttpRequestMessage cannot be sent
        // twice. A second 401 is returned as it is.
        var (code, body) = await PostBytesOnce(path, bytes, contentType, ct);
        if (code == 401 && await SignBackIn(ct))
            (code, body) = await PostBytesOnce(path, bytes, contentType, ct);
        return (code, body);
    }

    async Task<(int, string)> PostBytesOnce(string path, byte[] bytes, string contentType, CancellationToken ct)
    {
        using var msg = new HttpRequestMessage(HttpMethod.Post, Url(path))
        {
            Content = new ByteArrayContent(bytes),
        };
        // ByteArrayContent has no content type of its own. Adding it without validation passes the
        // caller's string through as given.
        msg.Content.Headers.TryAddWithoutValidation("content-type", contentType);
        msg.Headers.TryAddWithoutValidation("x-requested-with", "zalveno");
        msg.Headers.TryAddWithoutValidation("accept", "application/json");
        if (!string.IsNullOrEmpty(_state.Cookie)) msg.Headers.TryAddWithoutValidation("cookie", _state.Cookie);
        using var resp = await _http.SendAsync(msg, ct);
        return ((int)resp.StatusCode, await resp.Content.ReadAsStringAsync(ct));
    }

    /// <summary>
    /// POST a job and keep the audio it hands back. The audio comes back sitting in the reply body,
    /// so an error must be told apart from a file by more than the status code.
    /// </summary>
    public async Task<(int Status, byte[]? Audio, string? Error)> GetBytes(string path, string jsonBody, CancellationToken ct = default)
    {
        using var msg = new HttpRequestMessage(HttpMethod.Post, Url(path))
        {
            Content = new StringContent(jsonBody, Encoding.UTF8, "application/json"),
        };
        msg.Headers.TryAddWithoutValidation("x-requested-with", "zalveno");
        if (!string.IsNullOrEmpty(_state.Cookie)) msg.Headers.TryAddWithoutValidation("cookie", _state.Cookie);
        using var resp = await _http.SendAsync(msg, ct);
        var status = (int)resp.StatusCode;
        if (status != 200)
        {
            var failure = await resp.Content.ReadAsStringAsync(ct);
            return (status, null, FriendlyError(failure));
        }
        // A 200 is only audio if it is audio.
        var type = resp.Content.Headers.ContentType?.MediaType ?? "";
        if (!type.StartsWith("audio/", StringComparison.OrdinalIgnoreCase))
        {
            // The 200 body is read and thrown away rather than returned as audio.
            await resp.Content.ReadAsStringAsync(ct);   // drain it; we are giving up on this body
            return (status, null, "the voice server answered with "
                + (type.Length == 0 ? "no type" : type) + " instead of audio");
        }
        return (status, await resp.Content.ReadAsByteArrayAsync(ct), null);
    }

    /// <summary>Find the server's reason for refusing, if it gave one.</summary>
    static string FriendlyError(string body)
    {
        try
        {
            var message = JsonNode.Parse(body)?["error"]?.GetValue<string>();
            if (!string.IsNullOrWhiteSpace(message)) return message;
        }
        catch { }
        // Falls back to the raw body cut to 120 characters plus "...", or "no answer" when it is
        // empty.
        return body.Length == 0 ? "no answer" : body.Length > 120 ? body[..120] + "..." : body;
    }

    public Task<(int, string, string?)> SendFor(string method, string path, string? jsonBody, CancellationToken ct = default) => Send(method, path, jsonBody, ct);


    /// <summary>
    /// Check a server and account on their own, apart from the saved config. Used by setup's Test
    /// button. This writes NOTHING and rewrites NOTHING.
    /// </summary>
    public static async Task<(bool Ok, string Detail)> CheckLogin(string server, string user, string pass, CancellationToken ct = default)
    {
        try
        {
            // A separate client with its own handler, disposed with it, so the check never sends
            // the saved cookie or uses the shared pool.
            using var http = new HttpClient(new HttpClientHandler
            {
                UseCookies = false,
                AllowAutoRedirect = false,   // a redirect to a sign-in page is not a login
            })
            {
                Timeout = TimeSpan.FromSeconds(20),
            };
            var baseUri = Uri.TryCreate(server.TrimEnd('/'), UriKind.Absolute, out var u) ? u : new Uri("https://" + server.TrimEnd('/'));
            using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, "/api/login"));
            req.Content = new StringContent(
                new System.Text.Json.Nodes.JsonObject { ["user"] = user, ["pass"] = pass }.ToJsonString(),
                System.Text.Encoding.UTF8, "application/json");
            req.Headers.TryAddWithoutValidation("x-requested-with", "zalveno");
            using var resp = await http.SendAsync(req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (resp.StatusCode == System.Net.HttpStatusCode.OK)
            {
                // A missing "created" flag counts as an existing account.
                var created = JsonNode.Parse(body)?["created"]?.GetValue<bool>() ?? false;
                return (true, created ? "account created and signed in" : "signed in");
            }
            // The cut raw body is shown only when there is no "error" string to show instead.
            var detail = body.Length > 220 ? body[..220] : body;
            try { detail = JsonNode.Parse(body)?["error"]?.GetValue<string>() ?? detail; } catch { }
            return (false, $"{(int)resp.StatusCode}: {detail}");
        }
        catch (TaskCanceledException) { return (false, "the server did not answer in time"); }
        catch (Exception ex) { return (false, ex.Message); }
    }

    public async Task<SyncOutcome> Sync(CancellationToken ct = default)
    {
        var outcome = new SyncOutcome();
        try
        {
            var (status, body, _) = await Send("GET", $"/api/sync?since={_state.Cursor}", null, ct);
            if (status == 401)
            {
                // The key expired or was forgotten mid-flight: renew it quietly first.
                if (await SignBackIn(ct))
                    (status, body, _) = await Send("GET", $"/api/sync?since={_state.Cursor}", null, ct);
                // Reached when signing in failed or the renewed key was refused as well.
                if (status == 401)
                {
                    outcome.Rejected = true;
                    outcome.Error = "the password on this PC was refused: sign in again";
                    return outcome;
                }
            }
            if (status != 200)
            {
                outcome.Quota = ServerError.IsQuotaExhausted(body, status);
                outcome.Error = outcome.Quota
                    ? "the cloud has used up its daily allowance for looking up the archive"
                    : $"sync returned {status}";
                return outcome;
            }

            var root = JsonNode.Parse(body);
            var incoming = root?["notes"]?.AsArray();
            outcome.Fetched = incoming?.Count ?? 0;
            // Reminders and settings are mirrored on every 200, before the notes are merged.
            MirrorReminders(root, outcome);
            var serverNow = AppState.LongOf(root?["serverNow"]);

            // When the server lists notes this machine does not have, an answer based on the
            // cursor cannot be complete, so everything is asked for again from the start.
            var merged = MergeNotes(root, incoming);
            outcome.New = merged.Stored;
            outcome.Missing = merged.MissingAreNew;
            // The cursor is set 2000 below the server's clock so notes stamped just before the
            // answer are asked for again next time; repeats are harmless because MergeNotes skips
            // identical ones. serverNow 10000 gives a cursor of 8000; a missing or non-positive
            // serverNow keeps the current cursor.
            outcome.MaxTs = serverNow > 0 ? serverNow - 2000 : _state.Cursor;

            // With a cursor of 0 the first answer was already a full one, so it is not asked for
            // twice. A failed second request leaves the outcome Ok with only the first merge
            // counted.
            if (outcome.Missing && _state.Cursor > 0)
            {
                var (st2, b2, _) = await Send("GET", "/api/sync?since=0", null, ct);
                if (st2 == 200)
                {
                    var r2 = JsonNode.Parse(b2);
                    outcome.New += MergeNotes(r2, r2?["notes"]?.AsArray()).Stored;
                }
            }
            outcome.Ok = true;
        }
        catch (TaskCanceledException) { outcome.Error = "no answer from the server in time"; }
        catch (HttpRequestException ex)
        {
            // An unreachable host can come with an empty message, so say what kind of failure
            // it is and what status the server gave, if any.
            outcome.Error = "network: " + (string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message)
                + (ex.StatusCode is { } code ? $" (HTTP {(int)code})" : "");
        }
        catch (JsonException ex) { outcome.Error = "the server sent something that is not JSON: " + ex.Message; }
        catch (Exception ex) { outcome.Error = ex.GetType().Name + ": " + (string.IsNullOrWhiteSpace(ex.Message) ? "(no message)" : ex.Message); }
        return outcome;
    }

    /// <summary>
    /// Accumulate incoming notes on disk by id. A duplicate id with different content is an
    /// UPDATE; an identical one is skipped. Returns how many were stored, plus whether any id
    /// the SERVER says exists is missing on disk.
    /// </summary>
    static (int Stored, bool MissingAreNew) MergeNotes(JsonNode? root, JsonArray? incoming)
    {
        var have = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        // Keeps file order, so the rewrite leaves existing notes where they were and adds new ids
        // at the end.
        var order = new List<string>();
        try
        {
            if (File.Exists(Paths.Notes))
                foreach (var line in File.ReadLines(Paths.Notes))
                {
                    if (line.Trim().Length == 0) continue;
                    try
                    {
                        if (JsonNode.Parse(line) is not JsonObject o) continue;
                        var id = Read.Str(o, "id");
                        if (id is not { Length: > 0 }) continue;
                        if (!have.ContainsKey(id)) order.Add(id);
                        // If the file repeats an id, the last line wins but the note keeps the
                        // position of its first appearance.
                        have[id] = o;
                    }
                    catch { }
                }
        }
        catch { return (0, false); }   // better to keep what we have than risk the file

        var stored = 0;
        foreach (var node in incoming ?? new JsonArray())
        {
            if (node is not JsonObject o) continue;
            var id = Read.Str(o, "id");
            if (id is not { Length: > 0 }) continue;
            // A detached copy, so the stored note no longer belongs to the incoming array.
            var body = (JsonObject)JsonNode.Parse(o.ToJsonString())!;
            // Content is compared as serialised text, so the same fields in a different order
            // count as an update.
            if (have.TryGetValue(id, out var existing) && existing.ToJsonString() == body.ToJsonString())
                continue;
            if (!have.ContainsKey(id)) order.Add(id);
            have[id] = body;
            stored++;
        }

        var missingAreNew = false;
        // What the SERVER holds is what decides removed: when its id list says it is complete,
        // a note on disk that is not in it has been deleted.
        var removed = new List<string>();
        var remove = root?["noteIds"] as JsonArray;
        if (remove != null)
        {
            var all = new HashSet<string>(remove.Select(x =>
            {
                // An id that is not a string becomes "" and is filtered out.
                try { return x?.GetValue<string>() ?? ""; } catch { return ""; }
            }).Where(x => x.Length > 0), StringComparer.Ordinal);
            var complete = false;
            try { complete = root?["noteIdsComplete"]?.GetValue<bool>() ?? false; } catch { }
            // This runs after the incoming notes are merged, so ids delivered in this same answer
            // never count as missing.
            missingAreNew = all.Any(id => !have.ContainsKey(id));
            // The Count check means an empty id list never deletes anything, even when it claims
            // to be complete.
            if (complete && all.Count > 0)
            {
                foreach (var id in order.Where(id => !all.Contains(id)).ToList())
                {
                    // Removed notes go to the log before the rewrite, so a note is recorded there
                    // before it leaves the notes file.
                    removed.Add(have[id].ToJsonString());
                    have.Remove(id);
                    order.Remove(id);
                }
            }
        }

        // Nothing came and nothing went, so the file is already right and is not touched.
        if (stored == 0 && removed.Count == 0) return (0, missingAreNew);
        if (removed.Count > 0)
            File.AppendAllLines(Path.Combine(Paths.Root, "notes-removed.jsonl"), removed);
        Disk.Write(Paths.Notes,
            string.Join("\n", order.Select(id => have[id].ToJsonString())) + "\n");
        return (stored, missingAreNew);
    }

    /// <summary>
    /// Reminders ride in the sync answer and are written to reminders.jsonl. Every reminder from
    /// the server is marked synced. A local reminder not yet synced is kept when the server does
    /// not have it; a synced local copy the server left out is kept only while the answer is
    /// incomplete.
    /// </summary>
    static void MirrorReminders(JsonNode? root, SyncOutcome outcome)
    {
        if (root?["reminders"] is JsonArray incoming)
        {
            outcome.Reminders = incoming.Count;
            // An answer that says it has all of them is a statement about the SERVER: a synced
            // local reminder absent from it has been deleted. While the answer is still partial,
            // such a reminder is kept, so nothing is lost before it can be read.
            var complete = root?["remindersComplete"]?.GetValue<bool>() ?? false;

            var local = new List<JsonObject>();
            var localById = new Dictionary<string, JsonObject>();
            try
            {
                if (File.Exists(Paths.Reminders))
                    foreach (var line in File.ReadAllLines(Paths.Reminders))
                    {
                        // A line that cannot be read is passed over, not the rest of the file with it.
                        try
                        {
                            if (string.IsNullOrWhiteSpace(line)) continue;
                            if (JsonNode.Parse(line) is not JsonObject o) continue;
                            var id = o["id"]?.GetValue<string>();
                            if (string.IsNullOrEmpty(id)) continue;
                            // Synced copies are keyed by id, so a repeated id keeps the last line.
                            // Unsynced ones are kept as a list, repeats included.
                            if (o["synced"]?.GetValue<bool>() ?? false) localById[id] = o;
                            else local.Add(o);     // no receipt: unsynced, or made here first
                        }
                        catch { }
                    }
            }
            catch { }

            var result = new List<JsonObject>();
            var keep = new HashSet<string>();
            foreach (var entry in incoming)
            {
                if (entry is not JsonObject server) continue;
                var id = server["id"]?.GetValue<string>();
                // The first server entry with a given id wins; later duplicates are dropped.
                if (string.IsNullOrEmpty(id) || !keep.Add(id)) continue;
                server["synced"] = true;
                result.Add(server);
            }

            foreach (var entry in local)
            {
                var id = entry["id"]?.GetValue<string>();
                // When the server also has this id, its copy replaces the unsynced local one.
                if (id is null || keep.Contains(id)) continue;
                result.Add(entry);
            }

            // Then the synced local copies the server's answer left out, only while that answer
            // is incomplete.
            foreach (var (id, entry) in localById)
            {
                // Once the answer is complete, a synced local reminder the server left out is
                // dropped.
                if (keep.Contains(id) || complete) continue;
                result.Add(entry);
            }
            // Ordered to keep the file diff-able from one sync to the next.
            var text = string.Join(Environment.NewLine,
                result.Select(o => o.ToJsonString()).Where(t => !string.IsNullOrWhiteSpace(t)).OrderBy(t => t));
            // No reminders at all leaves an empty file rather than a lone newline.
            Disk.Write(Paths.Reminders, text.Length == 0 ? "" : text + Environment.NewLine);
        }
        // Settings come in the same sync answer and are stored whole, as the server hands them over.
        if (root?["settings"] is JsonObject settings)
            Disk.Write(Paths.Settings, settings.ToJsonString());
    }

    public async Task<List<AlertItem>> Alerts(CancellationToken ct = default)
    {
        var outList = new List<AlertItem>();
        try
        {
            var (status, body, _) = await Send("GET", "/api/alerts", null, ct);
            // Any non-200 answer looks the same as having no alerts.
            if (status != 200) return outList;
            var arr = JsonNode.Parse(body)?["due"]?.AsArray();
            if (arr == null) return outList;
            foreach (var n in arr)
                outList.Add(new AlertItem(
                    n?["text"]?.GetValue<string>() ?? "(no text)",
                    n?["when"]?.GetValue<string>() ?? "",
                    n?["priority"]?.GetValue<string>() ?? "normal",
                    AppState.LongOf(n?["due"])));
        }
        catch { }
        return outList;
    }

    /// <summary>POST a streaming job and read it as Server-Sent Events.</summary>
    public async Task PostStream(string path, string jsonBody, Func<string, JsonNode?, Task> onEvent, CancellationToken ct = default)
    {
        // Headers-only completion lets events be handled as they arrive instead of after the whole
        // body is buffered.
        using var resp = await _http.SendAsync(Build("POST", path, jsonBody), HttpCompletionOption.ResponseHeadersRead, ct);
        if ((int)resp.StatusCode >= 400)
        {
            var b = await resp.Content.ReadAsStringAsync(ct);
            var msg = b.Length > 200 ? b[..200] : b;
            try { msg = JsonNode.Parse(b)?["error"]?.GetValue<string>() ?? msg; } catch { }
            // Errors are handed to the same callback as an "error" event instead of being thrown.
            await onEvent("error", new JsonObject { ["message"] = msg });
            return;
        }
        using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        string evt = "message";
        var dataLines = new List<string>();
        async Task emit()
        {
            if (dataLines.Count == 0) return;
            JsonNode? data = null;
            // Data that is not JSON is still delivered, with null as its payload.
            try { data = JsonNode.Parse(string.Join("\n", dataLines)); } catch { }
            dataLines.Clear();
            // The event name falls back to "message" for the next block.
            var e = evt; evt = "message";
            await onEvent(e, data);
        }
        string? line;
        while ((line = await reader.ReadLineAsync(ct)) != null)
        {
            ct.ThrowIfCancellationRequested();
            // A blank line ends an event and dispatches it. Lines starting with ':' are comments.
            if (line.Length == 0) { await emit(); continue; }
            if (line[0] == ':') continue;
            // "event:" is 6 characters and "data:" is 5. Several data lines are joined with "\n"
            // before parsing.
            if (line.StartsWith("event:", StringComparison.OrdinalIgnoreCase)) evt = line[6..].Trim();
            else if (line.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) dataLines.Add(line[5..].TrimStart());
        }
        // Flushes a last event when the stream ends without a closing blank line.
        await emit();
    }

    public void Dispose() => _http.Dispose();
}
