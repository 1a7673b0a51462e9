using System.Runtime.InteropServices;

namespace Zalveno;

/// <summary>
/// A read-only, borderless text box for a message's words: selectable and
/// copyable, without a caret.
/// </summary>
sealed class Words : TextBox {
    public Words() {
        Multiline = true;
        ReadOnly = true;
        BorderStyle = BorderStyle.None;
        ScrollBars = ScrollBars.None;
        WordWrap = true;
        TabStop = false;
        Cursor = Cursors.IBeam;
        // A long message is never cut short by the box's length limit.
        MaxLength = int.MaxValue;
        {
            var menu = new ContextMenuStrip();
            // With nothing selected, Copy takes the whole text shown.
            menu.Items.Add("Copy").Click += (_, _) => Put(SelectionLength > 0 ? SelectedText : Text);
            // This prefers the body of the enclosing Bubble and falls back to the shown text when
            // the parent is not a Bubble.
            menu.Items.Add("Copy the whole message").Click += (_, _) => Put((Parent as Bubble)?.Body ?? Text);
            menu.Items.Add("Select all").Click += (_, _) => { Focus(); SelectAll(); };
            menu.Opening += (_, _) => menu.Items[0].Text = SelectionLength > 0 ? "Copy what is selected" : "Copy";
            ContextMenuStrip = menu;
        }
    }

    /// <summary>
    /// An empty string is skipped because Clipboard.SetText rejects it.
    /// </summary>
    static void Put(string s) { try { if (s.Length > 0) Clipboard.SetText(s); } catch { /* clipboard is busy */ } }
    [DllImport("user32.dll")]
    static extern bool HideCaret(IntPtr h);
    [DllImport("user32.dll")]
    static extern IntPtr SendMessage(IntPtr h, int m, nint w, nint l);

    public int Lines_ => GetLineFromCharIndex(TextLength) + 1;
    /// <summary>
    /// The same message is sent again on a font change, but only once a handle exists.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); SendMessage(Handle, 0xD3, (IntPtr)3, 0); }
    protected override void OnFontChanged(EventArgs e) {
        base.OnFontChanged(e);
        if (IsHandleCreated) SendMessage(Handle, 0xD3, (IntPtr)3, 0);
    }
    // A focused box draws a caret; it is hidden where the focus and the click arrive.
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); HideCaret(Handle); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); HideCaret(Handle); }
    protected override void OnLostFocus(EventArgs e) {
        base.OnLostFocus(e);
        // The selection is kept while this box's own menu is open, so Copy still sees it.
        if (!ContextMenuStrip!.Visible) SelectionLength = 0;
    }

    // Typing on the words is handed on to the chat panel.
    protected override void OnKeyPress(KeyPressEventArgs e) {
        base.OnKeyPress(e);
        // Control keys such as Backspace or Enter stay with the box and are not passed on.
        if (char.IsControl(e.KeyChar)) return;
        for (var p = Parent; p != null; p = p.Parent) if (p is ChatPanel c) { e.Handled = true; c.TypeIn(e.KeyChar); return; }
    }

    protected override void WndProc(ref Message m) {
        if (m.Msg == 0x20A)  // the wheel scrolls the list the words sit in
            for (var p = Parent; p != null; p = p.Parent)
                if (p is Stack s) { SendMessage(s.Handle, m.Msg, m.WParam, m.LParam); return; }
        base.WndProc(ref m);
        // The caret is hidden again after these messages, since their default handling can show
        // it.
        if (m.Msg is 0xF or 0x201) HideCaret(Handle);
    }
    protected override void Dispose(bool disposing) { if (disposing) ContextMenuStrip?.Dispose(); base.Dispose(disposing); }
}
