/*
 * Builds a fixed-size sign-in dialog whose user, password and server boxes start with the saved
 * config values, and checks them with the server only when Sign in is pressed. OnConnect adds a
 * scheme to the address if it has none and awaits the login check. On failure it shows the message
 * and reselects the password. On success it sets aside the old user's local copy if the name
 * changed, saves the config, clears the refusal flags, awaits a fresh sign-in and closes with OK.
 */
namespace Zalveno;

/// <summary>
/// Asks for the user name, the password and the server, checks them against the server and
/// saves them. Signing in as someone else sets the previous user's local copy aside.
/// </summary>
internal sealed class LoginForm : Form
{
    private readonly AppState _state;
    private readonly InputBox _server;
    private readonly InputBox _user;
    private readonly InputBox _pass;
    private readonly Label _status = new();
    private readonly FlatBtn _go = new("Sign in", BtnKind.Primary, 11f);

    public LoginForm(AppState state)
    {
        _state = state;
        Text = "zalveno - sign in";
        Icon = Theme.AppIcon;
        ClientSize = new Size(420, 452);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Bg;
        ForeColor = Theme.Ink;
        // Focus lands in the user box only when it is empty; a saved user name puts the caret in
        // the password box instead.
        Shown += (_, _) =>
        {
            MainWindow.DarkTitle(this);
            Activate();
            (_user.Box.TextLength == 0 ? _user : _pass).Box.Focus();
        };

        var brand = new BrandMark { BackColor = Theme.Bg };
        brand.SetBounds(28, 24, 200, 40);
        Controls.Add(brand);

        _user = Field("Username", 84, state.Config.User);
        _pass = Field("Password", 156, state.Config.Password);
        _pass.Box.UseSystemPasswordChar = true;

        var show = new CheckBox
        {
            Text = "Show password",
            AutoSize = true,
            ForeColor = Theme.Dim,
            BackColor = Theme.Bg,
            Font = Theme.Font(9.5f, false),
            Location = new Point(30, 226)
        };
        // Unticking hides the password again, because the flag is always the opposite of the box.
        show.CheckedChanged += (_, _) => _pass.Box.UseSystemPasswordChar = !show.Checked;
        Controls.Add(show);

        _server = Field("Where your Zalveno lives", 258, state.Config.Server);

        _status.SetBounds(30, 330, 360, 40);
        _status.ForeColor = Theme.Dim;
        _status.BackColor = Theme.Bg;
        _status.Font = Theme.Font(9.5f, false);
        Controls.Add(_status);

        _go.SetBounds(28, 380, 246, 44);
        _go.Click += OnConnect;
        Controls.Add(_go);

        var cancel = new FlatBtn("Cancel", BtnKind.Ghost, 10.5f) { DialogResult = DialogResult.Cancel };
        cancel.SetBounds(284, 380, 108, 44);
        Controls.Add(cancel);

        // Enter presses Sign in and Escape presses Cancel, which closes the dialog without saving
        // anything.
        AcceptButton = _go;
        CancelButton = cancel;
    }

    /// <summary>A label with its input box underneath.</summary>
    private InputBox Field(string label, int y, string value)
    {
        // The label sits at y and its box 22 pixels below, 42 tall: Username at 84 fills 84 to
        // 148, clear of Password at 156.
        Controls.Add(new Label
        {
            Text = label,
            Location = new Point(30, y),
            AutoSize = true,
            ForeColor = Theme.Dim,
            BackColor = Theme.Bg,
            Font = Theme.Font(9.5f, false)
        });
        var box = new InputBox(false, 11f);
        box.SetBounds(28, y + 22, 364, 42);
        box.Box.Text = value;
        box.Box.AccessibleName = label;
        Controls.Add(box);
        return box;
    }

    private async void OnConnect(object? sender, EventArgs e)
    {
        // Disabled while the check is awaited, so a second Enter cannot start another one;
        // re-enabled whatever the outcome.
        _go.Enabled = false;
        _status.ForeColor = Theme.Dim;
        _status.Text = "Checking…";

        // A bare host gets a scheme: plain http for this machine, https for anything else.
        string server = _server.Box.Text.Trim().TrimEnd('/');
        if (server.Length > 0 && !server.Contains("://"))
            server = (server.StartsWith("127.") || server.StartsWith("localhost") ? "http://" : "https://") + server;

        // The user name is trimmed but the password is sent and later saved exactly as typed,
        // spaces included.
        var (ok, message) = await Server.CheckLogin(server, _user.Box.Text.Trim(), _pass.Box.Text);
        _go.Enabled = true;
        if (!ok)
        {
            _status.ForeColor = Theme.Warn;
            _status.Text = message;
            _pass.Box.SelectAll();
            _pass.Box.Focus();
            return;
        }

        string previous = _state.Config.User.Trim();
        // The comparison ignores case, so "User1" then "user1" keeps the copy, and a first sign-in
        // with no previous name sets nothing aside.
        if (previous.Length > 0 && !previous.Equals(_user.Box.Text.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            Paths.SetAside(previous);
            // Cursor and revision restart so the next sync fetches the new user's archive from the
            // beginning.
            _state.Cursor = 0;
            _state.Rev = "";
            _state.InvalidateSettingsCache();
        }

        // The normalised address is saved, not the raw text.
        _state.Config.Server = server;
        _state.Config.User = _user.Box.Text.Trim();
        _state.Config.Password = _pass.Box.Text;
        _state.Config.Save();
        _state.LoginRefused = false;
        _state.SessionRejected = false;

        using var session = new Server(_state, 20);
        await session.SignBackIn();
        DialogResult = DialogResult.OK;
        Close();
    }
}
