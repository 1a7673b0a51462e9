using System.Runtime.InteropServices;
using System.Text.Json;
using JObj = System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>;

namespace Zalveno;

// A small dialog of text fields and, when there is more than one choice, a chooser.
// save gets what was typed and the chosen index, and hands back null when done or
// the reason it could not be, which is shown under the fields.
sealed class AskForm : Form
{
    /// <summary>
    /// Holds the inner text boxes in field order, which is the order of the strings handed to save.
    /// </summary>
    readonly List<TextBox> _boxes = new();
    readonly ComboBox _pick;
    readonly Label _why = new();

    public AskForm(string title, (string Title, string Val)[] fields, string[]? choices, string ok,
        Func<string[], int, Task<string?>> save)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Bg;
        Font = Theme.Font(10.5f);
        int y = 16;
        foreach (var (t, val) in fields)
        {
            Lbl(t);
            var f = new InputBox(false, 11) { Location = new Point(18, y), Size = new Size(404, 42) };
            f.Box.Text = val;
            f.Box.AccessibleName = t;
            f.Box.MaxLength = 300;
            Controls.Add(f);
            _boxes.Add(f.Box);
            y += 54;
        }
        // With one choice or none there is no chooser and save always gets index 0.
        if (choices != null && choices.Length > 1)
        {
            // DropDownList keeps the answer to one of the offered choices.
            Lbl("Which");
            _pick = new ComboBox
            {
                Location = new Point(18, y),
                Size = new Size(240, 30),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = Theme.Font(10),
                AccessibleName = "Which",
            };
            _pick.Items.AddRange(choices.Cast<object>().ToArray());
            _pick.SelectedIndex = 0;
            DarkCombo.Dark(_pick);
            Controls.Add(_pick);
            y += 44;
        }
        // The reason, set into this label when save hands one back; the fields keep
        // what the user typed.
        _why.SetBounds(18, y, 404, 22);
        _why.ForeColor = Theme.Bad;
        _why.BackColor = Theme.Bg;
        _why.Font = Theme.Font(9.5f);
        _why.UseMnemonic = false;
        Controls.Add(_why);
        y += 28;

        var b = new FlatBtn(ok, BtnKind.Primary, 10.5f) { Bounds = new Rectangle(312, y, 110, 36) };
        var no = new FlatBtn("Cancel", BtnKind.Ghost, 10f) { Bounds = new Rectangle(204, y, 98, 36), DialogResult = DialogResult.Cancel };
        b.Click += async (_, _) =>
        {
            // Disabled while save runs so Enter or a second click cannot start another save at the
            // same time.
            b.Enabled = false;
            string? err;
            // Values are trimmed before save sees them.
            try { err = await save(_boxes.Select(b => b.Text.Trim()).ToArray(), _pick?.SelectedIndex ?? 0); }
            catch (Exception ex) { Crash.Note(ex); err = "that did not work"; }
            // The form can be closed while save is awaited; touching it after that would act on a
            // disposed control.
            if (IsDisposed) return;
            b.Enabled = true;
            if (err == null) { DialogResult = DialogResult.OK; Close(); return; }
            // Capitalises the first letter and adds a full stop; an empty reason string would
            // throw here.
            _why.Text = char.ToUpperInvariant(err[0]) + err[1..] + ".";
            // Indexes the first box, so at least one field is needed here and on Shown.
            _boxes[0].Focus();
        };
        Controls.Add(b);
        Controls.Add(no);
        AcceptButton = b;
        CancelButton = no;
        ClientSize = new Size(440, y + 52);
        // Focus and select-all run on Shown because before then the form is not visible and focus
        // would not stick.
        Shown += (_, _) => { MainWindow.DarkTitle(this); _boxes[0].Focus(); _boxes[0].SelectAll(); };

        Label Lbl(string s)
        {
            var l = new Label { Text = s, Location = new Point(18, y), AutoSize = true,
                ForeColor = Theme.Dim, BackColor = Theme.Bg, Font = Theme.Font(9.5f), UseMnemonic = false };
            Controls.Add(l);
            // Advances the shared y so the control added next sits under its label.
            y += 22;
            return l;
        }
    }
}
