/*
 * A borderless, topmost card that shows one reminder's text and due time, with Done, three snooze
 * choices and a dismiss cross. Each action button posts the reminder's id to the server. On a 200
 * or 404 reply, the button notifies the app state and closes the card; any other status re-enables
 * it labelled "Try again". The dismiss cross only closes the card and sends nothing. Card height
 * follows the measured text, and the window is clipped to a rounded rectangle.
 */
using System.Text.Json.Nodes;

namespace Zalveno;

/// <summary>A reminder card for when nobody is at the window: the last
/// millimetre of a scheduler is delivery, not where the clock lives.</summary>
internal sealed class ReminderPopup : System.Windows.Forms.Form
{
    /// <summary>
    /// This key matches the clock's id:due key, which the clock compares against the mirror to
    /// close cards whose reminder is done or gone.
    /// </summary>
    public readonly string Key;

    private readonly string _text;
    private readonly string _when;
    private readonly int _textH;

    public ReminderPopup(AppState state, JsonNode n, string key)
    {
        Key = key;
        _text = Read.Str(n, "text");
        _when = When.Due(Read.Long(n, "due"));
        var id = Read.Str(n, "id");

        FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        StartPosition = System.Windows.Forms.FormStartPosition.Manual;
        BackColor = Theme.Card;
        DoubleBuffered = true;
        Text = "zalveno reminder";
        AccessibleName = "Reminder: " + _text;

        // Text is measured at a 336-pixel wrap width and capped at 96, so the card is at most 196
        // pixels tall. For example, 40 pixels of text gives a 140-pixel card.
        _textH = Math.Min(96, Theme.Measure(_text, Theme.Font(12, true), 336).Height);
        Size = new System.Drawing.Size(384, 100 + _textH);

        // Act reads Height when it is called, so it must run after Size is assigned; otherwise the
        // buttons would sit at the wrong vertical position.
        void Act(string label, int x, int w, BtnKind kind, string path, Func<JsonObject> body)
        {
            var b = new FlatBtn(label, kind, 9.5f);
            b.SetBounds(x, Height - 46, w, 32);
            b.Click += async (_, _) =>
            {
                // Disabling the button while the request is in flight keeps repeated clicks from
                // posting twice.
                b.Enabled = false;
                using var http = new Server(state, 20);
                // The body is built at click time, so "Tomorrow" computes its due date when
                // clicked rather than when the card opened.
                var payload = body();
                payload["id"] = id;
                var (status, _) = await http.TryPost(path, payload);
                // A 404 is handled like a 200, so a reminder the server no longer knows still
                // closes its card.
                if (status == 200 || status == 404)
                {
                    state.Changed();
                    Close();
                }
                else
                {
                    b.Enabled = true;
                    b.Text = "Try again";
                }
            };
            Controls.Add(b);
        }
        Act("Done", 18, 82, BtnKind.Primary, "/api/reminders/done", () => new JsonObject());
        Act("10 min", 108, 74, BtnKind.Ghost, "/api/reminders/update", () => new JsonObject { ["snoozeMinutes"] = 10 });
        Act("1 hour", 188, 74, BtnKind.Ghost, "/api/reminders/update", () => new JsonObject { ["snoozeMinutes"] = 60 });
        // The new due time is nine hours past the start of the day after When.Today.
        Act("Tomorrow", 268, 98, BtnKind.Ghost, "/api/reminders/update", () => new JsonObject { ["due"] = When.Ms(When.Today.AddDays(1).AddHours(9)) });

        var close = new FlatBtn("×", BtnKind.Plain, 12f) { ForeColor = Theme.Dim, AccessibleName = "Dismiss" };
        close.SetBounds(Width - 40, 8, 30, 30);
        close.Click += (_, _) => Close();
        Controls.Add(close);

        // The rounded clip uses the final Width and Height, so it must follow the Size assignment.
        using var path = Theme.Round(new System.Drawing.RectangleF(0, 0, Width, Height), 16f);
        Region = new System.Drawing.Region(path);
    }

    /// <summary>
    /// The card appears without taking focus from the window the user is working in.
    /// </summary>
    protected override bool ShowWithoutActivation => true;
    protected override System.Windows.Forms.CreateParams CreateParams
    {
        get { var p = base.CreateParams; p.ExStyle |= 0x00000008 | 0x00000080 | 0x08000000; return p; }
    }

    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
        Theme.Box(e.Graphics, ClientRectangle, 16f, Theme.Card, Theme.SoftLine);
        e.Graphics.DrawIcon(Theme.AppIcon, new System.Drawing.Rectangle(18, 15, 18, 18));
        System.Windows.Forms.TextRenderer.DrawText(e.Graphics, "zalveno   ·   " + _when, Theme.Font(9), new System.Drawing.Point(44, 16), Theme.Dim, System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.SingleLine | System.Windows.Forms.TextFormatFlags.EndEllipsis | System.Windows.Forms.TextFormatFlags.NoPadding);
        // The text box gets the same capped height that was measured, plus two pixels; longer text
        // is cut off with an ellipsis instead of overflowing onto the buttons.
        System.Windows.Forms.TextRenderer.DrawText(e.Graphics, _text, Theme.Font(12, true), new System.Drawing.Rectangle(18, 42, 348, _textH + 2), Theme.Ink, System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.WordBreak | System.Windows.Forms.TextFormatFlags.EndEllipsis | System.Windows.Forms.TextFormatFlags.TextBoxControl | System.Windows.Forms.TextFormatFlags.NoPadding);
    }
}
