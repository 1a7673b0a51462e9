using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Zalveno;

/// <summary>
/// Self-update, so nobody has to find the website again to get a fix.
/// </summary>
/// <remarks>
/// The offer is one small request, and the answer is kept. Taking it needs a click, and the download is checked
/// against the announced size, fingerprint and version before anything is replaced. On Windows a running program
/// may be renamed but not overwritten, so the running file is renamed aside and the new copy removes it when it
/// starts.
/// </remarks>
internal static class Updater
{
    /// <summary>Larger than anything we make, so a wrong address cannot fill the disk.</summary>
    private const long MaxBytes = 300L * 1024 * 1024;

    /// <summary>
    /// The running build as the server reads it.
    /// </summary>
    /// <remarks>
    /// A version without a build number reads as older than the same version with build zero, so the build is
    /// counted as zero here; otherwise every such copy would be offered its own version again.
    /// </remarks>
    public static System.Version Mine
    {
        get
        {
            // With no version stamped, 0.0.0 reads as older than any offer, so such a copy is
            // always offered the latest build.
            System.Version raw = typeof(Program).Assembly.GetName().Version ?? new System.Version(0, 0, 0);
            return new System.Version(raw.Major, raw.Minor, Math.Max(0, raw.Build));
        }
    }

    /// <summary>The current offer, kept from the last check.</summary>
    public static Offer? Ready { get; private set; }

    /// <summary>Asks the server whether there is a newer build. Nothing is asked while the server is rationed.</summary>
    public static async Task<Offer?> Look(AppState state)
    {
        // While rationed the last kept offer is not returned either; the caller sees null.
        if (state.Config.Rationed)
        {
            return null;
        }
        try
        {
            using var server = new Server(state, 20);
            (int code, string body) = await server.GetJson("/api/app");
            if (code != 200)
            {
                // A failed check keeps the earlier offer instead of clearing it, so a passing
                // outage does not withdraw an update already shown.
                return Ready;
            }
            var node = JsonNode.Parse(body);
            string sha = Read.Str(node, "sha256");
            long size = Read.Long(node, "size");
            // The offer is rebuilt from three parts so a fourth, revision number cannot make an
            // equal build look newer. A missing build (-1) is refused, and the size must lie in
            // 1..MaxBytes.
            Ready = System.Version.TryParse(Read.Str(node, "version"), out System.Version? v)
                && v.Build >= 0 && new System.Version(v.Major, v.Minor, v.Build) > Mine
                && sha.Length == 64 && size > 0 && size <= MaxBytes
                    ? new Offer(new System.Version(v.Major, v.Minor, v.Build), size, sha)
                    : null;
        }
        catch { }
        return Ready;
    }

    /// <summary>
    /// Downloads the latest build and puts it in place, returning what went wrong, or null when it worked.
    /// </summary>
    /// <remarks>
    /// Everything is checked before the old file is moved aside: the size the server announced, the fingerprint
    /// it announced, the program's own version, that it is a Windows program. A download that fails any of them
    /// is thrown away and the old one keeps running.
    /// </remarks>
    public static async Task<string?> Install(AppState state, Offer offer, Action<int>? percent = null)
    {
        Uri src;
        // The server address is the only base; the download path is joined to it below, so an
        // address with its own path loses that path.
        try { src = new Uri(state.Config.Server.TrimEnd('/')); }
        catch { return "the server's address could not be read"; }
        // Plain http is allowed only to this machine, so a local test server still works.
        if (!string.Equals(src.Scheme, Uri.UriSchemeHttps) && !src.IsLoopback)
        {
            return "updates are only taken over https";
        }
        string? me = Environment.ProcessPath;
        // Under "dotnet app.dll" the process path is dotnet.exe itself, which must never be
        // renamed.
        if (me is null || !me.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || Path.GetFileName(me).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase))
        {
            // A copy running from a project folder has nothing of its own to replace.
            return "this copy cannot replace itself";
        }
        string fresh = me + ".new";
        string old = me + ".old";
        try
        {
            // Redirects are off so the file can only come from the configured host; a redirect
            // arrives as a non-200 status and is refused.
            using var http = new HttpClient(new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false
            });
            // The 15-minute limit covers the whole body, because the default 100 seconds is too
            // short for a large download.
            http.Timeout = TimeSpan.FromMinutes(15);
            using HttpResponseMessage resp = await http.GetAsync(new Uri(src, "/app/download/Zalveno.exe"),
                HttpCompletionOption.ResponseHeadersRead);
            if (resp.StatusCode != HttpStatusCode.OK)
            {
                return $"the download was refused ({(int)resp.StatusCode})";
            }
            using (Stream from = await resp.Content.ReadAsStreamAsync())
            using (FileStream to = new(fresh, FileMode.Create, FileAccess.Write, FileShare.None))
            using (IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                byte[] buf = new byte[64 * 1024];
                long got = 0;
                int shown = -1;
                int n;
                while ((n = await from.ReadAsync(buf)) > 0)
                {
                    got += n;
                    // Stopping as soon as the count passes the announced size also caps the disk
                    // use at MaxBytes.
                    if (got > offer.Size)
                    {
                        return Drop(fresh, "the download was longer than announced");
                    }
                    hash.AppendData(buf, 0, n);
                    await to.WriteAsync(buf.AsMemory(0, n));
                    // The percentage never passes 100, since got never exceeds offer.Size here.
                    // For example, 150 MB of 300 MB gives 50; the callback fires only when the
                    // whole number changes.
                    int pct = (int)(got * 100 / offer.Size);
                    if (pct != shown) { shown = pct; percent?.Invoke(pct); }
                }
                // The writing stream closes at the end of this block, before the file is reopened
                // to read its head.
                await to.FlushAsync();
                if (got != offer.Size)
                {
                    return Drop(fresh, "the download stopped early. Try again.");
                }
                if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(offer.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    return Drop(fresh, "the download did not match its fingerprint, so it was thrown away");
                }
            }
            // A Windows program starts with the two bytes MZ.
            byte[] head = new byte[2];
            using (FileStream file = File.OpenRead(fresh))
            {
                if (file.Read(head, 0, 2) != 2 || head[0] != (byte)'M' || head[1] != (byte)'Z')
                {
                    return Drop(fresh, "the download is not a Windows program");
                }
            }
            System.Version? got2 = System.Version.TryParse(FileVersionInfo.GetVersionInfo(fresh).FileVersion, out System.Version? v)
                ? new System.Version(v.Major, v.Minor, Math.Max(0, v.Build)) : null;
            // offer.Version <= Mine is checked again in case the offer was kept from a check made
            // before this copy changed.
            if (got2 is null || got2 != offer.Version || offer.Version <= Mine)
            {
                // Nothing was put anywhere, so nothing is undone: the old copy is still the program.
                return Drop(fresh, "the download is not the version that was announced");
            }
            // A leftover .old from an earlier update would make the Move below fail; if it cannot
            // be deleted, that Move throws and is reported as an IOException.
            try { if (File.Exists(old)) { File.Delete(old); } } catch { }
            // Renaming the running file is allowed, while overwriting it is not, so the name is
            // freed by a move.
            File.Move(me, old);
            try { File.Move(fresh, me); }
            catch (Exception ex)
            {
                // Putting the old one back is the whole point of keeping it until here.
                File.Move(old, me);
                // If this move back also throws, the exception leaves the method and the program
                // stays under the .old name.
                return Drop(fresh, $"the new file could not be put in place: {ex.Message}");
            }
            try
            {
                var start = new ProcessStartInfo(me)
                {
                    UseShellExecute = false
                };
                start.ArgumentList.Add("--updated");
                // The new copy waits for this process id before it deletes the .old file.
                start.ArgumentList.Add(Environment.ProcessId.ToString());
                if (state.MainWindow is not { Visible: true })
                {
                    // A copy that was sitting in the tray comes back in the tray.
                    start.ArgumentList.Add("--tray");
                }
                Process.Start(start);
            }
            catch (Exception ex)
            {
                // Delete first: Move refuses rather than overwrites, and the new file is no good to anyone.
                File.Delete(me);
                File.Move(old, me);
                return $"the new one would not start, so this one stays: {ex.Message}";
            }
            // This process is still running; the caller is expected to exit so the new copy's wait
            // can end.
            return null; // the new copy is already running
        }
        catch (UnauthorizedAccessException)
        {
            // Drop also runs when fresh was never created; Drop only deletes a file that exists.
            return Drop(fresh, "this folder cannot be written to. Download it from the website instead.");
        }
        catch (HttpRequestException)
        {
            return Drop(fresh, "the connection dropped. Try again.");
        }
        catch (TaskCanceledException)
        {
            return Drop(fresh, "the download took too long. Try again.");
        }
        catch (IOException ex)
        {
            return Drop(fresh, ex.Message);
        }
    }

    /// <summary>
    /// Returns the reason, and removes the partly written file in the background, trying a few times while it
    /// may still be held open.
    /// </summary>
    private static string Drop(string? file, string why)
    {
        // The deletion runs in the background so the reason comes back at once. It waits 300 ms
        // before each try, because the file may still be held open just after the return; it gives
        // up after about 3 seconds.
        _ = Task.Run(async () =>
        {
            for (int i = 0; i < 10; i++)
            {
                await Task.Delay(300);
                try { if (file is not null && File.Exists(file)) { File.Delete(file); } break; }
                catch { }
            }
        });
        return why;
    }

    /// <summary>
    /// After being started over an older copy of this program: waits a while for that copy to exit, then removes
    /// the files the update left behind.
    /// </summary>
    public static void Arrive(string[] args)
    {
        int i = Array.IndexOf(args, "--updated");
        // A missing or unreadable id skips the wait, and cleanup starts at once.
        if (i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out int pid))
        {
            try
            {
                using Process p = Process.GetProcessById(pid);
                // After 15 seconds cleanup goes ahead anyway; the retries below cover a file that
                // is still locked.
                p.WaitForExit(15_000);
            }
            catch { /* already gone */ }
        }
        string? me = Environment.ProcessPath;
        if (me is null)
        {
            return;
        }
        _ = Task.Run(async () =>
        {
            foreach (string f in new[] { me + ".old", me + ".new" })
            {
                // Up to 12 tries, one second apart, for each of the two files.
                for (int tries = 0; tries < 12; tries++)
                {
                    try
                    {
                        if (File.Exists(f))
                        {
                            File.Delete(f);
                        }
                        break;
                    }
                    catch { await Task.Delay(1000); }
                }
            }
        });
    }

    internal sealed record Offer(System.Version Version, long Size, string Sha256);
}
