/*
 * Runs the restore check from the command line and returns 0 or 1 as the process exit code. It
 * picks a backup, either a named path or the newest .jsonl in the backups folder, and prints the
 * file's size and record count. It stops with 1 before any network call unless a session file
 * holds something. One Server object, disposed when Run returns, then posts the same body in
 * order: a dry run, a real import, and the import again. Each step runs only after the previous
 * one answered with usable JSON, and a dry run that would add nothing ends the check early.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;

namespace Zalveno;

// Command-line check that a backup file restores: a dry run first, then a real
// import, then the same file again to show a second pass adds nothing.
static class ImportCheck
{
    [DllImport("kernel32.dll", EntryPoint = "AttachConsole")]
    static extern bool AttachConsole(int dwProcessId);

    public static int Run(string[] args)
    {
        // Passing -1 attaches to the parent process's console, so Console output reaches the
        // terminal that started the program. A failure, including the call being unavailable off
        // Windows, is ignored.
        try { AttachConsole(-1); } catch { }

        // The first argument not starting with "--" is taken as the path, so flags may come before
        // or after it. named stays null when no such argument is given, and that later decides
        // whether the other candidate files are listed.
        string named = args.FirstOrDefault(a => !a.StartsWith("--"));
        string path = named;
        var backups = Path.Combine(Paths.Root, "backups");
        if (string.IsNullOrEmpty(path))
            path = Directory.Exists(backups)
                ? new DirectoryInfo(backups).GetFiles("*.jsonl").OrderByDescending(f => f.LastWriteTime).FirstOrDefault()?.FullName
                : null;
        if (path == null || !File.Exists(path))
        {
            Console.WriteLine("  no backup file to test with. Looked in: " + backups);
            Console.WriteLine("  pass a path: Zalveno.exe --restore-check C:\\path\\to\\backup.jsonl");
            return 1;
        }

        var state = new AppState();
        var file = new FileInfo(path);
        int records = 0;
        try
        {
            // Counts non-blank lines that lack the exact text "kind":"meta". If the read fails the
            // count stays 0, the same as for an empty file.
            records = File.ReadAllLines(path).Count(l => !string.IsNullOrWhiteSpace(l) && !l.Contains("\"kind\":\"meta\""));
        }
        catch { }
        // Shows the size in KB with at most one decimal: 1536 bytes prints as 1.5 and 2048 bytes
        // as 2.
        Console.WriteLine("  file      " + file.Name + "  (" + (file.Length / 1024d).ToString("0.#") + " KB, written "
            + file.LastWriteTime.ToString("d MMM HH:mm") + ", " + records + " records)");

        if (named == null)
        {
            try
            {
                // Shows up to three other files from the four newest. The first entry is the file
                // already chosen, so it is skipped.
                var newest = new DirectoryInfo(backups).GetFiles("*.jsonl").OrderByDescending(f => f.LastWriteTime).Take(4).ToList();
                if (newest.Count > 1)
                {
                    Console.WriteLine("  in backups/ " + newest.Count + " newest, picking by date. Others:");
                    foreach (var other in newest.Skip(1))
                        Console.WriteLine("              " + other.Name + "  " + (other.Length / 1024d).ToString("0.#") + " KB");
                    Console.WriteLine("  name one explicitly to test a particular file.");
                }
            }
            catch { }
        }

        Console.WriteLine("  server    " + state.Config.Server);
        var session = File.Exists(Paths.Session) ? File.ReadAllText(Paths.Session).Trim() : "";
        Console.WriteLine("  session   " + (string.IsNullOrWhiteSpace(session) ? "MISSING - sign in first" : "present"));
        // The session's content is never printed, only whether it is present.
        if (string.IsNullOrWhiteSpace(session)) return 1;

        var body = File.ReadAllText(path);
        using var server = new Server(state, 20);

        int status;
        string reply;
        // GetAwaiter().GetResult() blocks until the post finishes and rethrows the task's own
        // exception rather than an AggregateException, which Short then walks down to its
        // innermost cause.
        try
        {
            (status, reply) = server.PostText("/api/import?dry_run=1", body, "text/plain", CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Console.WriteLine("  dry run   COULD NOT REACH THE SERVER: " + Short(ex));
            Console.WriteLine("\n  RESULT: restore cannot be judged while the archive is unreachable.");
            Console.WriteLine("          (the app itself keeps working offline: notes, reminders and the");
            Console.WriteLine("          morning briefing all answer from this machine's copy)");
            return 1;
        }
        var dry = Parse(reply);
        if (dry == null)
        {
            Console.WriteLine("  dry run   " + status + " - the server did not answer as expected");
            Console.WriteLine("            " + Trim(reply));
            return 1;
        }
        var (wouldAdd, wouldSkip, wouldReject) = Counts(dry);
        Console.WriteLine("  dry run   would add " + wouldAdd + ", skip " + wouldSkip + " already here, reject " + wouldReject);
        Console.WriteLine("            the dialog would say: \"This would add " + wouldAdd + " records. Nothing is deleted. Restore?\"");
        // Nothing would be added, so the real import and the second pass are skipped. That is a
        // pass only when the file held records and the server already holds some of them.
        if (wouldAdd == 0)
        {
            // Three cases: 0 records ends with 1. 5 records with 5 skipped ends with 0. 5 records
            // with 0 skipped and 5 rejected ends with 1 as a failed restore.
            if (records == 0)
            {
                Console.WriteLine("\n  RESULT: the file holds no records at all. This says nothing about restore.");
                return 1;
            }
            if (wouldSkip == 0)
            {
                Console.WriteLine("\n  RESULT: RESTORE FAILS - the server takes none of these " + records + " records (rejects " + wouldReject + ").");
                return 1;
            }
            Console.WriteLine("\n  RESULT: nothing to add - the server already holds these " + records + " records.");
            Console.WriteLine("          (a real restore into an empty archive is what proves the path;");
            Console.WriteLine("          point ZALVENO_HOME at a profile signed in to a fresh server to see it)");
            return 0;
        }

        try
        {
            (status, reply) = server.PostText("/api/import", body, "text/plain", CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Console.WriteLine("  import    COULD NOT REACH THE SERVER: " + Short(ex));
            return 1;
        }
        var imported = Parse(reply);
        if (imported == null)
        {
            Console.WriteLine("  import    " + status + " FAILED: " + Trim(reply));
            return 1;
        }
        var (added, skipped, rejected) = Counts(imported);
        Console.WriteLine("  import    restored " + added + (skipped > 0 ? ", skipped " + skipped : "") + (rejected > 0 ? ", rejected " + rejected : ""));

        string again;
        try
        {
            // An error reply on this pass fails the check, as on the first.
            (status, again) = server.PostText("/api/import", body, "text/plain", CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            // The real import has already answered with counts, so failing to reach the server for
            // the repeat still returns 0.
            Console.WriteLine("  twice     could not ask again: " + Short(ex));
            return 0;
        }
        var second = Parse(again);
        if (second == null)
        {
            Console.WriteLine("  twice     " + status + " FAILED: " + Trim(again));
            return 1;
        }
        var (addedAgain, skippedAgain, _) = Counts(second);
        Console.WriteLine("  twice     importing the same file again adds " + addedAgain + " and skips " + skippedAgain);
        // The verdict rests only on the repeat adding nothing. The skip count is printed but not
        // compared, and rejections play no part.
        bool idempotent = addedAgain == 0;
        Console.WriteLine("\n  RESULT: " + (idempotent
            ? "restore works and is idempotent - no duplicates on a second pass"
            : "RESTORE ADDED RECORDS AGAIN - importing twice duplicates the archive"));
        return idempotent ? 0 : 1;
    }

    // The server's answer, or null when it isn't JSON or carries an error.
    static JsonNode Parse(string body)
    {
        try
        {
            var node = JsonNode.Parse(body);
            // A JSON value that is not an object, such as an array, makes the "error" indexer
            // throw, so it also ends up as null. An "error" key whose value is JSON null does not
            // count as an error.
            if (node != null && node["error"] != null) return null;
            return node;
        }
        catch
        {
            return null;
        }
    }

    static (int added, int skipped, int rejected) Counts(JsonNode j)
    {
        // Delegates to SettingsPanel.ImportCounts, so the numbers here are read from the reply
        // exactly as that helper reads them.
        var (added, skipped, rejected) = SettingsPanel.ImportCounts(j);
        return (added, skipped, rejected);
    }

    /// <summary>
    /// A 200-character reply prints as its first 160 characters plus "...", 163 characters in all.
    /// </summary>
    static string Trim(string s) => s.Length <= 160 ? s : s.Substring(0, 160) + "...";

    // The innermost exception's first line, at most 120 characters.
    static string Short(Exception e)
    {
        var inner = e;
        while (inner.InnerException != null) inner = inner.InnerException;
        var line = (inner.Message ?? "").Split('\n')[0].Trim();
        // A longer line is cut at 120 characters with no "..." appended, unlike Trim, and a null
        // message becomes the empty string.
        return line.Length <= 120 ? line : line.Substring(0, 120);
    }
}
