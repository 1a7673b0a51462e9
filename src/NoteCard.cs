/*
 * Shows one note row as a focusable card with a bold title, a body clamped to three lines, and a
 * metadata line, and expands it in place to show an action row. Expanded state lives in the
 * owner's Opened set, so a rebuilt card keeps it, and each toggle or edit calls the relayout
 * callback. FitHeight measures and caches the title and body heights and places the actions or
 * editor. OnPaint draws with those cached heights. Edit swaps the text for a TextBox, and Save and
 * Cancel hand control back to the owner.
 */
using System.Diagnostics;

namespace Zalveno;

/// <summary>A formatted note card with optional details opened in place.</summary>
internal sealed class NoteCard : Control, IFit
{
    private readonly NoteRow _n;
    private readonly string _title;
    private readonly string _body;
    private readonly bool _later;
    private TextBox? _edit;
    private bool _over;
    private bool _open;
    private int _bodyH;
    private int _titleH;
    private readonly Action _relayout;
    private readonly NotesPanel _owner;
    private readonly FlowLayoutPanel _acts = new()
    {
        Visible = false,
        WrapContents = true,
        BackColor = Theme.Card,
        Margin = Padding.Empty
    };

    public NoteCard(NoteRow n, NotesPanel owner, Action relayout)
    {
        _n = n;
        _relayout = relayout;
        _owner = owner;
        // Reading the owner's set lets a card rebuilt by Redraw reopen if it was expanded before.
        _open = owner.Opened.Contains(n.Id);
        DoubleBuffered = true;
        BackColor = Theme.Bg;
        Cursor = Cursors.Hand;
        TabStop = true;
        SetStyle(ControlStyles.Selectable | ControlStyles.UserMouse, true);
        AccessibleRole = AccessibleRole.Link;
        AccessibleName = n.Text;

        // Only kind "note" texts starting with "later:" in any case are flagged, and the
        // six-character prefix is then dropped. For example, "Later: buy milk\nat shop" gives the
        // title "buy milk", the body "at shop" and a later tag.
        _later = n.Kind == "note" && n.Text.StartsWith("later:", StringComparison.OrdinalIgnoreCase);
        var body0 = (_later ? n.Text[6..] : n.Text).Trim();
        int nl = body0.IndexOf('\n');
        var title = nl < 0 ? body0 : body0[..nl].Trim();
        string rest;
        if (nl >= 0)
            rest = body0[(nl + 1)..].Trim();
        else
            rest = "";
        // LastIndexOf searches backward from index 100. If the last space is before index 40, or
        // there is none (-1), the title is cut hard at 100. The cut tail is prepended to the body,
        // so no text is lost.
        if (title.Length > 100)
        {
            int sp = title.LastIndexOf(' ', 100);
            if (sp < 40) sp = 100;
            rest = (title[sp..].Trim() + (rest.Length > 0 ? "\n" + rest : "")).Trim();
            title = title[..sp].Trim() + "…";
        }
        _title = title;
        _body = rest;
        Text = title;

        // Reminders get Change in place of Edit and Pin.
        if (n.Kind == "reminder")
            Mk("Change", () => owner.ChangeReminder(n));
        else
        {
            Mk("Edit", Edit);
            Mk(n.Pinned ? "Unpin" : "Pin", () => owner.Pin(n));
        }
        Mk("Ask Zalveno", () => owner.Ask(n.Text));
        Mk("Copy", () => owner.Copy(n.Text));
        Mk("Delete", () => owner.Delete(n), Theme.Bad);
        Controls.Add(_acts);
    }

    /// <summary>Add an action button to the card's action row.</summary>
    private void Mk(string label, Action run, Color? ink = null)
    {
        var b = new FlatBtn(label, BtnKind.Ghost, 9f) { Margin = new Padding(0, 0, 6, 4) };
        if (ink.HasValue)
            b.ForeColor = ink.Value;
        b.Click += (_, _) => run();
        _acts.Controls.Add(b);
    }

    /// <summary>Switch the card to an inline editor.</summary>
    private void Edit()
    {
        // A second Edit call while the editor exists is ignored.
        if (_edit is not null)
            return;
        // A multiline TextBox shows line breaks only for CRLF, so the stored LF text is converted.
        _edit = new TextBox
        {
            Multiline = true,
            Text = _n.Text.Replace("\n", "\r\n"),
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Theme.Bg,
            ForeColor = Theme.Ink,
            Font = Theme.Font(10.5f, false),
            ScrollBars = ScrollBars.Vertical
        };
        Controls.Add(_edit);
        // The normal actions are replaced by Save and Cancel, and disposed; Cancel relies on the
        // owner's Redraw to rebuild the card.
        var old = _acts.Controls.Cast<Control>().ToList();
        _acts.Controls.Clear();
        old.ForEach(b => b.Dispose());
        // The lambda reads the live editor text at click time.
        Mk("Save", () => _owner.SaveEdit(_n, _edit.Text));
        Mk("Cancel", _owner.Redraw);
        _edit.KeyDown += (_, e) =>
        {
            // Ctrl+Enter saves, and suppressing the key press keeps a newline out of the text.
            // Escape discards the edit by letting the owner rebuild the card.
            if (e.Control && e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                _owner.SaveEdit(_n, _edit.Text);
            }
            if (e.KeyCode == Keys.Escape)
                _owner.Redraw();
        };
        // Relayout is needed so the card grows to the fixed editor height before focus moves to
        // it.
        _relayout();
        _edit.Focus();
    }

    /// <summary>Measure the card height for a width</summary>
    public int FitHeight(int width)
    {
        // Content width leaves the 16-pixel left inset plus 20 on the right.
        var w = width - 36;
        _titleH = Theme.Measure(Title, Theme.Font(11f, true), w).Height;
        _bodyH = 0;
        if (_edit is null && _body.Length > 0)
        {
            var bh = Theme.Measure(_body, Theme.Font(10f, false), w).Height;
            // When collapsed, the body is capped at three lines of the 10pt font.
            _bodyH = _open ? bh : Math.Min(bh, Theme.Font(10f, false).Height * 3);
        }
        // The value is 14 top padding plus the title, plus the body and a 5-pixel gap when there
        // is one. For example, title 20 and body 45 gives 84. Adding 26 for the metadata line and
        // 8 for the margin gives 118 when closed.
        var h = 14 + (_edit is null ? _titleH + (_bodyH > 0 ? _bodyH + 5 : 0) : 0);
        if (_edit is not null)
        {
            // The editor is 120 high at y 14, so the height becomes 144.
            _edit.SetBounds(16, 14, w, 120);
            h = 144;
        }
        else
            h += 26;
        // The action row wraps to the content width and sits 4 pixels below the content. Its
        // measured height grows the card.
        if (_open || _edit is not null)
        {
            _acts.Visible = true;
            _acts.Width = w;
            _acts.Height = _acts.GetPreferredSize(new Size(w, 0)).Height;
            _acts.Location = new Point(16, h + 4);
            h += _acts.Height + 6;
        }
        else
        {
            _acts.Visible = false;
        }
        return h + 8;
    }

    /// <summary>
    /// Measuring and painting both use this pinned-prefixed text, so the cached height matches what
    /// is drawn.
    /// </summary>
    private string Title => (_n.Pinned ? "📌 " : "") + _title;

    protected override void OnMouseEnter(EventArgs e)
    {
        _over = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    /// <summary>Cursor leaves</summary>
    protected override void OnMouseLeave(EventArgs e)
    {
        // Leave also fires when the cursor moves onto a child button, so hover stays on while the
        // cursor is still inside the card.
        _over = ClientRectangle.Contains(PointToClient(Cursor.Position));
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnGotFocus(EventArgs e)
    {
        Invalidate();
        base.OnGotFocus(e);
    }

    protected override void OnLostFocus(EventArgs e)
    {
        Invalidate();
        base.OnLostFocus(e);
    }

    protected override bool IsInputKey(Keys k)
    {
        // Enter and Space count as input keys so OnKeyDown receives them to toggle the card.
        return k is Keys.Enter or Keys.Space || base.IsInputKey(k);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode is Keys.Enter or Keys.Space)
            Toggle();
        base.OnKeyDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Clicks do not toggle while the editor is shown.
        if (e.Button == MouseButtons.Left && _edit is null)
        {
            Focus();
            Toggle();
        }
    }

    /// <summary>Open or close</summary>
    private void Toggle()
    {
        _open = !_open;
        if (_open)
            _owner.Opened.Add(_n.Id);
        else
            _owner.Opened.Remove(_n.Id);
        _relayout();
        Invalidate();
    }
    public bool Editing => _edit is not null;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // The border turns soft when the card is hovered, focused or pinned.
        Theme.Box(g, ClientRectangle, 15f, Theme.Card,
            _over || Focused || _n.Pinned ? Theme.SoftLine : Theme.Line);
        // While editing, only the box is drawn and the TextBox covers the content.
        if (_edit is not null)
            return;
        var width = Width - 36;
        TextRenderer.DrawText(g, Title, Theme.Font(11f, true),
            new Rectangle(16, 14, width, _titleH + 2), Theme.Ink,
            TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
        var y = 14 + _titleH;
        if (_bodyH > 0)
        {
            TextRenderer.DrawText(g, _body, Theme.Font(10f, false),
                new Rectangle(16, y + 5, width, _bodyH), _open ? Theme.Ink : Theme.Dim,
                TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.TextBoxControl);
            y += _bodyH + 5;
        }
        var x = 16;
        // Word draws each metadata label on one line, advancing x by its measured width plus a
        // 14-pixel gap.
        void Word(string s, Color c)
        {
            TextRenderer.DrawText(g, s, Theme.Font(9f, false), new Point(x, y + 7), c,
                TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
            x += TextRenderer.MeasureText(g, s, Theme.Font(9f, false), Size,
                     TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width + 14;
        }

        if (_n.Kind == "reminder")
        {
            // A Due of zero or less shows "no deadline".
            Word(_n.Due > 0 ? When.Due(_n.Due) : "no deadline", Theme.Dim);
            Word("reminder", Theme.Warn);
        }
        else
            Word(When.Ago(_n.Ts), Theme.Dim);
        if (_later)
            Word("later", Theme.Accent);
        if (_n.Edited)
            Word("edited", Theme.Dim);
        // The source tag is omitted when it is empty or "web".
        if (_n.Source.Length > 0 && _n.Source != "web")
            Word(_n.Source, Theme.Dim);
    }
}
