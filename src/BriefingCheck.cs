using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Zalveno;

/// <summary>
/// Exercises the composer without a window, a network or a model.
///
/// The composer is a pure function of parsed JSON, so it is run here as a pure function - and
/// handed a local copy of the diary whose numbers are known in advance, so the offline briefing
/// can be checked against a count that is not what the network said.
/// </summary>
internal static class BriefingCheck
{
    /// <summary>
    /// Returns the process exit code: 0 when every check passed, 1 when any failed.
    /// </summary>
    public static int Run()
    {
        // AttachConsole(-1) joins the parent process's console so the output is visible when run
        // from a terminal. A failure is ignored.
        try { AttachConsole(-1); } catch { }
        var a = new Tally();

        // Converts local time to Unix milliseconds, the form the diary's "due" field is written
        // in.
        long Ms(DateTime local) => new DateTimeOffset(local).ToUnixTimeMilliseconds();

        // ---- the sentence itself -----------------------------------------------------------

        var busy = MorningBriefing.Compose(JsonNode.Parse(
            "{\"counts\":{\"dueToday\":2,\"overdue\":1,\"tomorrow\":3,\"openTasks\":4},\"written\":\"Quiet day so far, two things still owed.\",\"loops\":[]}"));
        // The expected order is overdue, due today, tomorrow, then open tasks, whatever order the
        // JSON keys arrive in.
        Has("busy morning leads with the counts", busy, "Good morning. 1 overdue, 2 due today, 3 tomorrow, 4 open tasks.", ref a);
        Has("  and carries the model line underneath", busy, "Quiet day so far", ref a);

        var odd = MorningBriefing.Compose(JsonNode.Parse(
            "{\"counts\":{\"dueToday\":1,\"overdue\":2},\"written\":null,\"loops\":[]}"));
        Same("overdue is named before due today", odd, "Good morning. 2 overdue, 1 due today.", ref a);

        var one = MorningBriefing.Compose(JsonNode.Parse(
            "{\"counts\":{\"openTasks\":1},\"written\":null,\"loops\":[]}"));
        Same("one task is singular", one, "Good morning. 1 open task.", ref a);

        // Only tasks - no dated work at all.
        var tasks = MorningBriefing.Compose(JsonNode.Parse(
            "{\"counts\":{\"openTasks\":2},\"written\":null,\"loops\":[]}"));
        Has("two tasks is plural", tasks, "2 open tasks", ref a);

        // A clear diary with loose ends in the notes still names them.
        var loops = MorningBriefing.Compose(JsonNode.Parse(
            "{\"counts\":{},\"written\":null,\"loops\":[{\"text\":\"ring the vet\"},{\"text\":\"pay the printer\"}]}"));
        Same("a clear diary with loose ends still speaks", loops,
            "2 loose ends in your notes - nothing scheduled", ref a);
        var oneLoop = MorningBriefing.Compose(JsonNode.Parse(
            "{\"counts\":{},\"written\":null,\"loops\":[{\"text\":\"ring the vet\"}]}"));
        Same("  and one loose end is singular", oneLoop, "1 loose end in your notes - nothing scheduled", ref a);

        // Genuinely nothing: no words at all.
        var quiet = MorningBriefing.Compose(JsonNode.Parse(
            "{\"counts\":{},\"written\":null,\"loops\":[]}"));
        // Same demands an exact match, so this fails on any stray space or punctuation, not just
        // on words.
        Same("nothing at all is silence, not an empty sentence", quiet, "", ref a);

        // And with the model still asleep.
        var offline = MorningBriefing.Compose(JsonNode.Parse(
            "{\"counts\":{\"dueToday\":1},\"written\":null,\"loops\":[]}"));
        Same("works with the model asleep", offline, "Good morning. 1 due today.", ref a);

        // A clear diary with a model line is the ordinary morning, and it must still speak.
        var clear = MorningBriefing.Compose(JsonNode.Parse(
            "{\"counts\":{},\"written\":\"Nothing due, and the flat is sorted.\",\"loops\":[]}"));
        Same("an empty schedule falls back to the paragraph", clear, "Nothing due, and the flat is sorted.", ref a);

        Same("a null payload is silence", MorningBriefing.Compose(null), "", ref a);
        // A string count must not throw. It counts as zero, and with no other counts the result is
        // silence.
        Same("counts of the wrong type are treated as zero", MorningBriefing.Compose(JsonNode.Parse(
            "{\"counts\":{\"dueToday\":\"two\"},\"written\":null,\"loops\":[]}")), "", ref a);
        Same("a written field of the wrong type does not crash", MorningBriefing.Compose(JsonNode.Parse(
            "{\"counts\":{\"dueToday\":1},\"written\":{\"text\":\"x\"},\"loops\":[]}")), "Good morning. 1 due today.", ref a);

        // A payload without its counts block is not a morning the server could have meant.
        Same("a missing counts block is silence", MorningBriefing.Compose(JsonNode.Parse(
            "{\"written\":null}")), "", ref a);
        Same("an empty json object is silence", MorningBriefing.Compose(JsonNode.Parse(
            "{}")), "", ref a);

        // ---- the offline numbers, taken from a local diary ----------------------------------

        var backup = Paths.Reminders;
        // The check overwrites Paths.Reminders, so the real contents are kept here and put back in
        // the finally block; when they cannot be read, the check stops before touching the file.
        var hadRealDiary = File.Exists(backup);
        var realDiary = "";
        if (hadRealDiary)
        {
            try { realDiary = File.ReadAllText(backup); }
            catch (Exception ex) { Console.WriteLine("  FAIL  this PC's copy of the reminders could not be kept aside: " + ex.Message); return 1; }
        }

        try
        {
            // The diary is written relative to this moment, so the check does not age out.
            var now = DateTime.Now;
            // Two days back keeps this item overdue at any hour of the day.
            var yesterday    = now.AddDays(-2);
            // After 22:00, adding an hour could cross midnight into tomorrow. Using now keeps the
            // item on today's date.
            var later        = now.Hour >= 22 ? now : now.AddHours(1);   // still today, whatever the hour
            var tomorrow     = now.AddDays(1);
            // Four days ahead falls beyond tomorrow but stays inside the same sort of count.
            var nextWeek     = now.AddDays(4);

            var js = string.Join("\n",
                $"{{\"id\":\"L1\",\"text\":\"late thing\",\"due\":{Ms(yesterday)},\"done\":false}}",
                $"{{\"id\":\"T1\",\"text\":\"today thing\",\"due\":{Ms(later)},\"done\":false}}",
                $"{{\"id\":\"N1\",\"text\":\"tomorrow thing\",\"due\":{Ms(tomorrow)},\"done\":false}}",
                $"{{\"id\":\"F1\",\"text\":\"far thing\",\"due\":{Ms(nextWeek)},\"done\":false}}",
                "{\"id\":\"U1\",\"text\":\"undated thing\",\"done\":false}",
                "{\"id\":\"D1\",\"text\":\"already finished\",\"due\":0,\"done\":true}");
            // One JSON object per line: one item for each bucket, U1 with no due date, and D1
            // already done.
            File.WriteAllText(backup, js);

            // With this diary the expected counts are 1 overdue, 1 due today, 1 tomorrow, 1 beyond
            // tomorrow and 1 open task. D1 adds nothing.
            var line = MorningBriefing.LocalCompose(now);
            Console.WriteLine("\n  the offline briefing reads:\n    " + (line ?? "(nothing)") + "\n");

            Says("it counts what is overdue", line, "1 overdue", ref a);
            Says("it counts what is due today", line, "1 due today", ref a);
            Says("it counts tomorrow", line, "1 tomorrow", ref a);
            Says("it counts promises beyond tomorrow", line, "1 booked beyond tomorrow", ref a);
            Says("it counts undated tasks", line, "1 open task", ref a);
            Says("a finished reminder is not counted", line ?? "x", "1 open task - ", ref a);
            // Checks that the finished reminder's text never reaches the sentence.
            if (line is not null && !line.Contains("finished")) { a.pass++; Console.WriteLine("  ok    " + "a closed reminder stays out of the sentence"); }
            else { a.fail++; Console.WriteLine("  FAIL  " + "a closed reminder leaked into the sentence"); }
            Says("it admits where the numbers came from", line, "this machine's copy", ref a);
            Says("it says the cloud could not answer", line, "the cloud could not answer", ref a);
        }
        catch (Exception ex)
        {
            a.fail++;
            Console.WriteLine("  FAIL  the offline briefing could not be built: " + ex.Message);
        }
        finally
        {
            try
            {
                // Puts back the original contents, or deletes the file if none existed before the
                // check.
                if (hadRealDiary) File.WriteAllText(backup, realDiary);
                else File.Delete(backup);
            }
            catch { }
        }

        Console.WriteLine("\n" + a.pass + " passed, " + a.fail + " failed");
        return a.fail == 0 ? 0 : 1;
    }

    /// <summary>
    /// Tally is passed by ref so each helper updates the caller's running counts.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct Tally { public int pass, fail; }

    private static void Same(string name, string got, string want, ref Tally a)
    {
        if (got == want) { a.pass++; Console.WriteLine("  ok    " + name); return; }
        a.fail++; Console.WriteLine("  FAIL  " + name + "\n          got  [" + got + "]\n          want [" + want + "]");
    }

    private static void Has(string name, string got, string needle, ref Tally a)
    {
        if (got.Contains(needle)) { a.pass++; Console.WriteLine("  ok    " + name); return; }
        a.fail++; Console.WriteLine("  FAIL  " + name + "\n          got [" + got + "]\n          missing [" + needle + "]");
    }

    /// <summary>
    /// Unlike Same and Has, this accepts a null line and counts it as a failure instead of
    /// throwing.
    /// </summary>
    private static void Says(string name, string? got, string want, ref Tally a)
    {
        if (got is not null && got.Contains(want)) { a.pass++; Console.WriteLine("  ok    " + name); return; }
        a.fail++; Console.WriteLine("  FAIL  " + name + "\n          got  [" + got + "]\n          want it to contain [" + want + "]");
    }

    [DllImport("kernel32.dll")] private static extern bool AttachConsole(int dwProcessId);
}
