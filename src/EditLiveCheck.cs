// Live check for the edit dialog: opens the real dialog on the first open,
// dated reminder stored on this machine and leaves it open carrying its own
// name, so it can be driven from outside.
namespace Zalveno;

using System;
using System.Text.Json.Nodes;
using System.Windows.Forms;

/// <summary>
/// Picks the first stored reminder that has a positive due time and is not marked done, prints its
/// fields, and opens the edit dialog modelessly with a callback that only logs. It then pumps
/// messages itself until the dialog closes or 90 seconds pass. It returns 0 when the dialog closed,
/// and 2 when the file is absent or unreadable, nothing qualifies, or time ran out.
/// </summary>
internal static class EditLiveCheck
{
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int dwProcessId);

    public static int Run()
    {
        // Attaching to the launching process's console lets the Console lines reach that terminal;
        // a failure is swallowed so the check still runs without one.
        try { AttachConsole(-1); } catch { }
        Application.EnableVisualStyles();
        Console.WriteLine("editing a real reminder, through the real dialog\n");
        var state = new AppState();
        VoiceConfig.Load(state);
        JsonNode? pick = null;
        try
        {
            if (!System.IO.File.Exists(Paths.Reminders))
            {
                Console.WriteLine("no reminders on this machine");
                return 2;
            }
            foreach (var line in System.IO.File.ReadAllLines(Paths.Reminders))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var row = JsonNode.Parse(line);
                if (row is null) continue;
                var due = AppState.LongOf(row["due"]);
                bool done = false;
                // A "done" value that is not a boolean throws inside the guard, so done stays
                // false and that row still counts as open.
                try { done = row["done"]?.GetValue<bool>() ?? false; } catch { }
                // Only the first qualifying row is taken; rows with a due of zero or below, or
                // marked done, are passed over.
                if (due > 0 && !done) { pick = row; break; }
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("could not read the mirror: " + e.Message);
            return 2;
        }
        if (pick is null)
        {
            Console.WriteLine("no open dated reminder to edit");
            return 2;
        }
        Console.WriteLine("  id      : " + Read.Str(pick, "id"));
        Console.WriteLine("  text    : " + Read.Str(pick, "text"));
        var pickedDue = AppState.LongOf(pick["due"]);
        Console.WriteLine("  due     : " + System.DateTimeOffset.FromUnixTimeMilliseconds(pickedDue).LocalDateTime.ToString("ddd d MMM, HH:mm"));
        Console.WriteLine("  recurs  : " + (Read.Str(pick, "recurs").Length == 0 ? "none" : Read.Str(pick, "recurs")));
        var form = new EditReminderForm(state, pick, () => Console.WriteLine("  [callback] the panel was asked to refresh"));
        form.Text = "zalveno - edit a reminder [LIVE TEST]";
        // Show rather than ShowDialog keeps control here, so the loop below can enforce its own
        // deadline.
        form.Show();
        Console.WriteLine("\n  dialog open. Drive it with: pwsh -File scripts\\drive-editor.ps1");
        Console.WriteLine("  it will set the words and the time, then press Save.");
        var deadline = DateTime.Now.AddSeconds(90);
        // Visible turns false once Save or Cancel closes the form; the 60 ms sleep keeps this
        // DoEvents loop from spinning a core.
        while (form.Visible && DateTime.Now < deadline)
        {
            Application.DoEvents();
            System.Threading.Thread.Sleep(60);
        }
        if (form.Visible)
        {
            Console.WriteLine("\n  the dialog was still open when the 90 s run out expired.");
            Console.WriteLine("  that is NOT proof of a failed save: this loop cannot pump an");
            Console.WriteLine("  async save reliably. Read the server, or drive-editor.ps1's");
            Console.WriteLine("  own wait, before believing anything either way.");
            form.Close();
            return 2;
        }
        Console.WriteLine("  dialog closed by Save or Cancel");
        return 0;
    }
}
