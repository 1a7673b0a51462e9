// The dialog for editing one reminder: its words, when it is due, how it
// repeats and how important it is. Every control is created once, when the
// dialog is built.
namespace Zalveno;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Lets the user change one reminder row's words, due time, repeat kind and priority, then posts
/// the changes to the server and closes. Typing in the time box restarts a 550 ms timer, and when
/// it fires the phrase goes through DateSay.Ask and the answer is shown as a preview. A shared
/// counter, _asked, lets only the newest request write that preview. Save parses the phrase again
/// instead of reusing the preview, builds a JSON body, and on HTTP 200 calls the afterSave callback
/// before closing.
/// </summary>
internal sealed class EditReminderForm : Form
{
	private readonly AppState _state;
	private readonly JsonNode _row;
	private readonly Action _afterSave;
	private readonly TextBox _text, _when;
	private readonly CheckBox _clear;
	private readonly ComboBox _recurs;
	/// <summary>
	/// Kept in the same order as the combo's items, so SelectedIndex maps straight back to an id.
	/// </summary>
	private readonly List<(string id, string label)> _kinds;
	private readonly ComboBox _priority;
	private readonly Label _preview, _status;
	/// <summary>
	/// Bumped by each preview request and each tick change; a preview whose number no longer
	/// matches is dropped.
	/// </summary>
	private int _asked;
	private readonly System.Windows.Forms.Timer _debounce = new() { Interval = 550 };

	public EditReminderForm(AppState state, JsonNode row, Action afterSave)
	{
		Label Cap(string label, int x, int y)
		{
			var caption = new Label
			{
				Text = label, Location = new(x, y), AutoSize = true,
				ForeColor = Theme.Dim, BackColor = Color.Transparent,
				Font = Theme.Font(9.5f),
			};
			Controls.Add(caption);
			return caption;
		}

		_state = state;
		_row = row;
		_afterSave = afterSave;
		var id = Read.Str(row, "id");

		Text = "zalveno - edit a reminder";
		ClientSize = new Size(560, 330);
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = MinimizeBox = false;
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.CenterScreen;
		TopMost = true;
		BackColor = Theme.Bg;

		Cap("what it says", 16, 14);
		_text = new TextBox
		{
			Location = new(16, 34), Size = new(528, 30),
			Font = Theme.Font(11), BackColor = Theme.Card, ForeColor = Theme.Ink,
			BorderStyle = BorderStyle.FixedSingle, Text = Read.Str(row, "text"),
		};
		Controls.Add(_text);

		Cap("change when it is due  (leave empty to keep it)", 16, 78);
		_when = new TextBox
		{
			Location = new(16, 98), Size = new(528, 28),
			Font = Theme.Font(10.5f), BackColor = Theme.Card, ForeColor = Theme.Ink,
			BorderStyle = BorderStyle.FixedSingle,
			PlaceholderText = "friday at 6, tomorrow, in 2 hours, dec 1, next week",
		};
		Controls.Add(_when);

		_clear = new CheckBox
		{
			Text = "no particular time - just keep it on the list",
			Location = new(16, 132), AutoSize = true,
			ForeColor = Theme.Dim, BackColor = Color.Transparent,
			Font = Theme.Font(9.5f),
		};
		Controls.Add(_clear);

		_preview = new Label
		{
			Location = new(16, 162), Size = new(528, 34),
			ForeColor = Theme.Dim, BackColor = Color.Transparent,
			Font = Theme.Font(9.5f), Text = CurrentDueText(row),
		};
		Controls.Add(_preview);

		Cap("repeats", 16, 206);
		_recurs = new ComboBox
		{
			Location = new(16, 226), Size = new(170, 26),
			DropDownStyle = ComboBoxStyle.DropDownList,
			BackColor = Theme.Card, ForeColor = Theme.Ink, FlatStyle = FlatStyle.Flat,
			Font = Theme.Font(9.5f),
		};
		_kinds = Repeats.Common.ToList();
		var now = Read.Str(row, "recurs");
		// An empty recurs value is shown and treated as none.
		now = now is { Length: > 0 } ? now : "none";
		// The reminder's own kind may not be in the list -- a weekly Monday
		// must still show as weekly, not be silently turned into none.
		if (_kinds.All(k => k.id != now)) _kinds.Add((now, Repeats.Words(now)));
		_recurs.Items.AddRange(_kinds.Select(k => (object)k.label).ToArray());
		// Because a missing kind was appended above, FindIndex always finds it, so the combo never
		// starts with no selection.
		_recurs.SelectedIndex = _kinds.FindIndex(k => k.id == now);
		DarkCombo.Dark(_recurs);
		Controls.Add(_recurs);

		Cap("how important", 216, 206);
		_priority = new ComboBox
		{
			Location = new(216, 226), Size = new(120, 26),
			DropDownStyle = ComboBoxStyle.DropDownList,
			BackColor = Theme.Card, ForeColor = Theme.Ink, FlatStyle = FlatStyle.Flat,
			Font = Theme.Font(9.5f),
		};
		_priority.Items.AddRange(new object[] { "normal", "important" });
		DarkCombo.Dark(_priority);
		// Only the stored value "high" selects important; any other priority shows as normal and
		// is saved back as normal.
		_priority.SelectedIndex = Read.Str(row, "priority") == "high" ? 1 : 0;
		Controls.Add(_priority);

		var save = new Button
		{
			Text = "Save", Location = new(404, 262), Size = new(100, 32),
			FlatStyle = FlatStyle.Flat, BackColor = Theme.Accent, ForeColor = Theme.AccentInk,
			Font = Theme.Font(10.5f, true),
		};
		save.FlatAppearance.BorderSize = 0;
		var cancel = new Button
		{
			Text = "Cancel", Location = new(300, 262), Size = new(92, 32),
			FlatStyle = FlatStyle.Flat, BackColor = Theme.Card, ForeColor = Theme.Dim,
			Font = Theme.Font(9.5f),
		};
		cancel.FlatAppearance.BorderSize = 0;
		Controls.Add(save);
		Controls.Add(cancel);

		_status = new Label
		{
			Location = new(16, 268), Size = new(280, 22),
			ForeColor = Theme.Dim, BackColor = Color.Transparent,
			Font = Theme.Font(9), Text = string.IsNullOrWhiteSpace(id) ? "" : "reminder " + id,
		};
		Controls.Add(_status);

		// Stopping first makes one pause yield one preview rather than a repeating request every
		// 550 ms.
		_debounce.Tick += async (_, _) => { _debounce.Stop(); await ShowPreview(); };
		_when.TextChanged += (_, _) =>
		{
			// Restarting the timer on each keystroke means the parse runs only after typing pauses
			// for 550 ms, so "friday at 6" typed quickly sends a single request.
			_debounce.Stop(); _debounce.Start();
			_preview.Text = Question(_when.Text) is null
				? CurrentDueText(_row) + "  (unchanged)"
				: "working it out...";
			_preview.ForeColor = Theme.Dim;
		};
		_clear.CheckedChanged += (_, _) =>
		{
			// While ticked the box is disabled and Question ignores its text, so a leftover phrase
			// cannot change the time.
			_when.Enabled = !_clear.Checked;
			_debounce.Stop();
			_asked++;   // a preview still out for the typed words is not shown
			if (_clear.Checked)
			{
				_preview.Text = "it will sit in your open tasks with no time";
				_preview.ForeColor = Theme.Dim;
			}
			else UpdatePreviewLocal();
		};
		save.Click += async (_, _) => await SaveNow();
		cancel.Click += (_, _) => Close();
		AcceptButton = save;
		CancelButton = cancel;
	}

	// Empty keeps the time, and so does ticking "no particular time".
	private string? Question(string? raw)
	{
		// With the box ticked, even "friday at 6" yields null, which Save reads as "no phrase".
		if (_clear.Checked) return null;
		var t = (raw ?? "").Trim();
		// Whitespace-only input counts as empty; " in 2 hours " becomes "in 2 hours".
		return t.Length == 0 ? null : t;
	}

	private void UpdatePreviewLocal()
	{
		_preview.Text = Question(_when.Text) is null
			? CurrentDueText(_row) + "  (unchanged)"
			: "working it out...";
		_preview.ForeColor = Theme.Dim;
	}

	private async Task ShowPreview()
	{
		var q = Question(_when.Text);
		if (q is null)
		{
			_preview.Text = CurrentDueText(_row) + "  (unchanged)";
			_preview.ForeColor = Theme.Dim;
			return;
		}
		// The counter is taken only after the empty check. If request 3 is still out when the
		// timer fires request 4, request 3's answer arrives with mine 3 against _asked 4 and is
		// discarded.
		int mine = ++_asked;
		var parsed = await DateSay.Ask(_state, q);
		if (mine != _asked) return; // the words changed while this was out
		if (parsed is null)
		{
			_preview.Text = "I cannot find a time in those words. Try \"friday at 6\", \"in 2 hours\", or tick no particular time.";
			_preview.ForeColor = Theme.Warn;
			return;
		}
		// The note is added only when DateSay reports that it supplied the hour itself.
		var assumed = parsed.Value.Assumed ? "  (no time given, so I picked the hour)" : "";
		var kind = Repeats.Words(parsed.Value.Recurs);
		// The repeat words are appended only when non-empty, giving e.g. "it will be due Fri 5
		// Dec, 18:00".
		_preview.Text = "it will be due " + parsed.Value.LocalTime.ToString("ddd d MMM, HH:mm")
			+ (kind.Length > 0 ? ", " + kind : "") + assumed;
		_preview.ForeColor = Theme.Accent;
	}

	private static string CurrentDueText(JsonNode row)
	{
		// The phrase from when it was set is shown in full rather than
		// paraphrased.
		var when = Read.Str(row, "when");
		if (!string.IsNullOrWhiteSpace(when)) return "it is due " + when;
		// Reached only without a stored phrase; a due of zero or below means no time, and a value
		// When.Local cannot convert gives the fallback text.
		var due = Read.Long(row, "due");
		if (due <= 0) return "it has no time, so it sits in your open tasks";
		try { return "it is due " + When.Local(due).ToString("ddd d MMM, HH:mm"); }
		catch { return "its time could not be read"; }
	}

	private async Task SaveNow()
	{
		var text = _text.Text.Trim();
		// Empty words are rejected before any parse or server call, leaving the dialog open.
		if (text.Length == 0) { _status.Text = "a reminder needs some words"; _status.ForeColor = Theme.Bad; return; }
		// No selection falls back to none.
		var recurs = _recurs.SelectedIndex >= 0 ? _kinds[_recurs.SelectedIndex].id : "none";
		var phrase = Question(_when.Text);
		// A changed schedule that did NOT mention a kind keeps the kind it has,
		// and a fresh phrase that named one wins. Never the other way around.
		var keepTime = phrase is null && !_clear.Checked;
		long? due = null;
		if (phrase is not null)
		{
			var parsed = await DateSay.Ask(_state, phrase);
			if (parsed is null)
			{
				_preview.Text = "I could not find a time in \"" + (phrase.Length > 40 ? phrase[..40] + "..." : phrase) + "\", so nothing was changed.";
				_preview.ForeColor = Theme.Bad;
				_status.Text = "not saved"; _status.ForeColor = Theme.Bad;
				return;
			}
			due = When.Ms(parsed.Value.LocalTime);
			// A phrase that names no kind, or names none, leaves the combo's choice in place.
			if (parsed.Value.Recurs is { Length: > 0 } said && said != "none") recurs = said;
		}
		// With the box empty and unticked, the stored due is kept. A ticked box leaves due null,
		// so keep is 0, and a weekly reminder is then blocked below until its repeat is set to
		// none.
		var keep = keepTime ? Read.Long(_row, "due") : due ?? 0;
		if (recurs != "none" && keep <= 0)
		{
			_status.Text = "something that repeats needs a time - set one, or let it not repeat";
			_status.ForeColor = Theme.Bad; return;
		}
		var zone = IanaZone.Best();
		var body = new JsonObject
		{
			["id"] = Read.Str(_row, "id"),
			["text"] = text,
			["recurs"] = recurs,
			["priority"] = _priority.SelectedIndex == 1 ? "high" : "normal",
		};
		// Three cases: kept time omits "due", a parsed phrase sends its milliseconds, and the
		// ticked box sends JSON null.
		if (!keepTime) body["due"] = due is long d ? JsonValue.Create(d) : null;
		// tz goes only when a zone name was found, while tzOffset is always sent.
		if (zone.Length > 0) body["tz"] = zone;
		body["tzOffset"] = When.OffsetMinutes;

		_status.Text = "saving..."; _status.ForeColor = Theme.Dim;
		try
		{
			using var server = new Server(_state, 20);
			var (http, raw) = await server.PostJson("/api/reminders/update", body.ToJsonString());
			// Any status but 200 keeps the dialog open with the server's error text so the user
			// can retry.
			if (http != 200)
			{
				_status.Text = "not saved: " + ServerError.Read(raw, http);
				_status.ForeColor = Theme.Bad; return;
			}
			// The reply names the time the server itself settled on, so what
			// the user is told is what the server now holds.
			var said = "";
			// An unparsable reply or a missing field leaves said empty, giving plain "saved".
			try { said = JsonNode.Parse(raw)?["reminder"]?["when"]?.GetValue<string>() ?? ""; }
			catch { }
			_status.Text = string.IsNullOrWhiteSpace(said) ? "saved" : "saved - " + said;
			_status.ForeColor = Theme.Accent;
			// The callback runs before the close, and only after a 200 reply.
			_afterSave();
			DialogResult = DialogResult.OK;
			Close();
		}
		catch (Exception e)
		{
			// The message is cut to 120 characters to fit the status label; the dialog stays open
			// for another try.
			_status.Text = "not saved: " + (e.Message.Length > 120 ? e.Message[..120] : e.Message);
			_status.ForeColor = Theme.Bad;
		}
	}
}
