/*
 * Polls the reminder mirror every four seconds and pops a card for each undone reminder that came
 * due within the last day and has not rung yet, stacking the cards upward from the bottom-right of
 * the primary screen's working area. Rung reminders are kept in a set that is loaded from a file
 * at startup and rewritten after each ring. Open cards close once their reminder is no longer
 * undone in the mirror. While the user's notification state reports busy, nothing rings and
 * nothing is marked.
 */
using System.Runtime.InteropServices;

namespace Zalveno;

/// <summary>
/// Watches reminder due times, rings each due reminder once with a popup
/// card and remembers on disk which reminders have already rung.
/// </summary>
internal sealed class ReminderClock : IDisposable
{
    private readonly AppState _state;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 4000 };
    private readonly HashSet<string> _rung = new(StringComparer.Ordinal);
    private readonly List<ReminderPopup> _open = [];
    private static string RungPath => Path.Combine(Paths.Root, "rung.txt");

    public ReminderClock(AppState state)
    {
        _state = state;
        try
        {
            // Lines are trimmed before use. A missing file triggers first-run seeding instead, and
            // any read failure is swallowed, so the timer still starts with whatever was loaded.
            if (File.Exists(RungPath)) foreach (var k in File.ReadAllLines(RungPath)) _rung.Add(k.Trim());
            else
            {
                // First run: reminders already past 30 minutes are history,
                // recent ones still deserve their one ring.
                var cut = DateTimeOffset.Now.AddMinutes(-30).ToUnixTimeMilliseconds();
                foreach (var r in Mirror.Reminders())
                {
                    var due = Read.Long(r, "due");
                    // Seen first at 10:00, a reminder due at 09:00 is marked rung and stays
                    // silent, while one due at 09:45 rings on the first tick. A due of zero or
                    // less is never marked.
                    if (due > 0 && due < cut) _rung.Add(Key(r));
                }
            }
        }
        catch { }
        _timer.Tick += (_, _) => Check();
        _timer.Start();
    }

    /// <summary>
    /// Because the due time is part of the key, a snoozed or rescheduled reminder gets a new key
    /// and can ring again.
    /// </summary>
    private static string Key(System.Text.Json.Nodes.JsonNode n) => Read.Str(n, "id") + ":" + Read.Long(n, "due");

    private void Check()
    {
        try
        {
            var now = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            var ripe = Mirror.Reminders()
                .Where(n => !Mirror.Done(n))
                .Where(n => { var due = Read.Long(n, "due"); return due > 0 && due <= now && now - due < 86_400_000L && !_rung.Contains(Key(n)); })
                .ToList();

            // Follow the mirror: a reminder handled elsewhere loses its card.
            foreach (var p in _open.ToArray())
                if (!Mirror.Reminders().Any(n => !Mirror.Done(n) && Key(n) == p.Key))
                    p.Close();

            // Stale cards are closed before this check, so they close even when busy. When busy,
            // nothing is marked rung, so the same reminders are tried again on the next tick.
            if (ripe.Count == 0 || Busy()) return;

            // At most four cards open per tick, but every ripe reminder is marked rung. A fifth
            // reminder ripe at the same moment therefore never gets a card.
            foreach (var n in ripe.Take(4))
                Ring(n);
            foreach (var n in ripe) _rung.Add(Key(n));
            Save();
            System.Media.SystemSounds.Exclamation.Play();
            _ = Consume();
        }
        catch { }
    }

    private void Ring(System.Text.Json.Nodes.JsonNode n)
    {
        // The node is round-tripped through JSON text, so the card holds a separate copy rather
        // than a node of the mirror's tree.
        var popup = new ReminderPopup(_state, System.Text.Json.Nodes.JsonNode.Parse(n.ToJsonString())!, Key(n));
        popup.FormClosed += (_, _) => { _open.Remove(popup); Arrange(); };
        _open.Add(popup);
        Arrange();
        popup.Show();
    }

    private void Arrange()
    {
        var area = (System.Windows.Forms.Screen.PrimaryScreen ?? System.Windows.Forms.Screen.AllScreens[0]).WorkingArea;
        // With the working area's bottom at 1040 and a 160-pixel card, the first card's top is at
        // 866, and the next card ends 10 pixels above it.
        var y = area.Bottom - 14;
        foreach (var p in _open)
        {
            y -= p.Height;
            p.Location = new System.Drawing.Point(area.Right - p.Width - 14, y);
            y -= 10;
        }
    }

    private async Task Consume()
    {
        try
        {
            using var http = new Server(_state, 20);
            await http.TryGet("/api/alerts");
        }
        catch { }
    }

    private void Save()
    {
        // Only 400 keys are kept: the last 400 in the set's enumeration order. Write failures are
        // ignored.
        try { File.WriteAllLines(RungPath, _rung.Reverse().Take(400).Reverse()); } catch { }
    }

    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out int state);

    /// Busy covers full-screen, Direct3D full-screen and presentation modes.
    private static bool Busy()
    {
        try
        {
            return SHQueryUserNotificationState(out var s) == 0 && s is 2 or 3 or 4;
        }
        catch
        {
            return false;
        }
    }

    public void Dispose()
    {
        _timer.Dispose();
        // The array copy is needed because closing a card fires FormClosed, which removes it from
        // the list.
        foreach (var p in _open.ToArray()) p.Close();
    }
}
