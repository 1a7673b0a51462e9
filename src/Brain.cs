/*
 * Tests whether a server is reachable with a bare TCP connect to the URL's host and port;
 * SyncOutcome is a plain bag of fields.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Zalveno;

internal sealed class SyncOutcome
{
    public bool Ok;
    public int Fetched, New, Reminders;
    public bool Missing;
    public long MaxTs;
    public string Error;
    public bool Rejected;
    public bool Quota;
}

internal static class Brain
{
    static readonly Regex ExplicitPort = new(@"://[^/]*?:(\d{1,5})", RegexOptions.Compiled);

    public static int PortOf(string url, int fallback = 80)
    {
        var m = ExplicitPort.Match(url ?? "");
        // Values such as 0 or 70000 fall back to the default.
        return m.Success && int.TryParse(m.Groups[1].Value, out var p) && p > 0 && p < 65536 ? p : fallback;
    }

    public static async Task<bool> Probe(string url, CancellationToken ct = default)
    {
        try
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
            var port = PortOf(url, u.Scheme == "https" ? 443 : 80);
            using var tcp = new TcpClient();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Limits the connect to 1.2 seconds alongside the caller's token; timeouts, bad hosts
            // and refusals all return false.
            cts.CancelAfter(1200);
            await tcp.ConnectAsync(u.Host, port, cts.Token);
            return tcp.Connected;
        }
        catch { return false; }
    }
}
