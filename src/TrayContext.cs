using System.Diagnostics;
using System.Text.Json.Nodes;
using Timer = System.Threading.Timer;

namespace Zalveno;

/// <summary>
/// The tray icon and everything behind it. It also holds a long poll on /api/rev, so a change
/// made elsewhere is mirrored within seconds; the timer is the back-up.
/// </summary>
internal sealed class TrayContext : ApplicationContext
{
    private readonly NotifyIcon _icon;
    private readonly ContextMenuStrip _menu;
    private readonly ToolStripItem _statusLine, _openItem, _showItem, _searchItem, _autostartItem, _syncItem, _addRemItem;
    private readonly Timer _timer;
    private readonly CancellationTokenSource _stop = new();
    private readonly AppState _state;
    private readonly HotkeySink _hotkey;
    private readonly ReminderClock _clock;
    private readonly ToolStripItem _updateItem;
    private QuickAddForm? _quickAdd;
    private bool _busy;
    private readonly object _gate = new();
    /// <summary>The main window, once there is one.</summary>
    internal static Form? Window;
    /// <summary>The page the last balloon opens when clicked, or null for the default one.</summary>
    private string? _balloonOpens;
    /// <summary>The update version already told you about, so the same one is not told again
    /// every few hours.</summary>
    private string _toldUpdate = "";
    /// <summary>Whether a long poll is open.</summary>
    private int _looking;

    public TrayContext(AppState state)
    {
        _state = state;
        state.Tray = this;

        _statusLine = new ToolStripMenuItem("starting…") { Enabled = false };
        _showItem = new ToolStripMenuItem("Open zalveno");
        _syncItem = new ToolStripMenuItem("Sync now");
        _addRemItem = new ToolStripMenuItem("Quick add…   " + state.Config.Hotkey);
        _openItem = new ToolStripMenuItem("Open the website");
        _searchItem = new ToolStripMenuItem("Search notes…");
        _autostartItem = new ToolStripMenuItem("Start with Windows") { Checked = AutoStart.Enabled() };
        var signInItem = new ToolStripMenuItem("Sign in…");
        var quitItem = new ToolStripMenuItem("Quit");
        _menu = new ContextMenuStrip();
        _menu.Items.Add(_statusLine);
        _menu.Items.Add(new ToolStripSeparator());
        _updateItem = new ToolStripMenuItem("Update") { Visible = false, ForeColor = Theme.Accent };
        _updateItem.Click += async (_, _) =>
        {
            _updateItem.Enabled = false;
            string? msg = await Update();
            _updateItem.Enabled = true;
            if (msg != null) Balloon(8000, "zalveno was not updated", msg, ToolTipIcon.Warning);
        };
        _menu.Items.Add(_updateItem);
        _menu.Items.Add(_showItem);
        _menu.Items.Add(_syncItem);
        _menu.Items.Add(_addRemItem);
        _menu.Items.Add(_searchItem);
        _menu.Items.Add(_openItem);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(_autostartItem);
        _menu.Items.Add(signInItem);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(quitItem);

        _syncItem.Click += async (_, _) => await SyncOnce(triggeredByUser: true);
        _searchItem.Click += (_, _) => (Window as MainWindow)?.SearchNotes();
        _showItem.Click += (_, _) => (Window as MainWindow)?.Surface();
        _showItem.Font = new Font(_showItem.Font, System.Drawing.FontStyle.Bold);
        _openItem.Click += (_, _) => OpenBrowser();
        _autostartItem.Click += (_, _) =>
        {
            if (_autostartItem is ToolStripMenuItem it) it.Checked = AutoStart.Toggle();
        };
        signInItem.Click += (_, _) =>
        {
            using var form = new LoginForm(_state);
            if (form.ShowDialog() == DialogResult.OK)
            {
                // Resetting the cursor and version makes the next sync and long poll start from
                // scratch for the account just signed in.
                _state.Cursor = 0;
                _state.Rev = "";
                // This call is not awaited, so the click handler returns at once, and a failure
                // inside it is only handled by SyncOnce's own catch.
                SyncOnce(true);
                Task.Run(() => Where.Check(_state));
            }
        };
        quitItem.Click += (_, _) => { _state.KeepRunning = false; ExitThread(); };
        _addRemItem.Click += (_, _) => QuickAdd();
        _hotkey = HotkeySink.TryAttach(_state.Config.Hotkey, QuickAdd);

        _icon = new NotifyIcon
        {
            Icon = Theme.TrayIcon(false),
            Visible = true,
            Text = "zalveno",
            ContextMenuStrip = _menu
        };
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) (Window as MainWindow)?.Surface();
        };
        _icon.BalloonTipClicked += (_, _) => (Window as MainWindow)?.Surface(_balloonOpens);

        _clock = new ReminderClock(_state);

        // The first timed sync comes after 2 s and then at the polling interval. The call just
        // below also starts one straight away, and whichever of the two arrives second is skipped
        // while the first is busy.
        _timer = new Timer(async _ => await SyncOnce(false),
                           null, TimeSpan.FromSeconds(2), PollInterval(_state));

        SyncOnce(triggeredByUser: false);

        // Three things run beside the timer: the long poll, the look for a new version, and
        // the watch on where the archive lives.
        Task.Run(LookOn);
        Task.Run(WatchForUpdates);
        Task.Run(() => Where.Watch(_state, _stop.Token));
    }

    /// <summary>What one long poll heard.</summary>
    private enum Heard { Nothing, NoNews, News }

    private async Task LookOn()
    {
        try
        {
            await Task.Delay(3000, _stop.Token);
            while (!_stop.IsCancellationRequested)
            {
                if (_state.Config.Rationed || _state.LoginRefused)
                {
                    // Nothing expects news while the exports are rationed, or while signing in is
                    // what is awaited; look, rarely, for the change in those states instead.
                    await Task.Delay(6000, _stop.Token);
                    continue;
                }
                var began = DateTime.UtcNow;
                var heard = await Look();
                // A failure is not a reason to knock several times a second, and neither is an
                // empty answer that came back at once.
                bool earlyEmpty = heard == Heard.NoNews
                                  && (DateTime.UtcNow - began).TotalSeconds < 2;
                // A failure waits 8 s and an empty answer that came back in under 2 s waits 4 s.
                // Anything else, news or a wait that ran its full length, reopens after 150 ms so
                // that the next change is caught quickly.
                int pause = heard == Heard.Nothing ? 8000 : earlyEmpty ? 4000 : 150;
                await Task.Delay(pause, _stop.Token);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Crash.Note(e); }
    }

    /// <summary>
    /// Looks for a new version from time to time: twelve seconds after start, then every three
    /// hours.
    /// </summary>
    private async Task WatchForUpdates()
    {
        try
        {
            await Task.Delay(12000, _stop.Token);
            while (!_stop.IsCancellationRequested)
            {
                OfferUpdate(await Updater.Look(_state));
                await Task.Delay(TimeSpan.FromHours(3), _stop.Token);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Crash.Note(e); }
    }

    private void OfferUpdate(Updater.Offer? offer)
    {
        var win = Window;
        if (win != null && win.IsHandleCreated && win.InvokeRequired)
        {
            try { win.BeginInvoke(() => OfferUpdate(offer)); } catch { }
            return;
        }
        _updateItem.Visible = offer != null;
        if (offer == null) return;
        _updateItem.Text = $"Update to {offer.Version}";
        // The balloon shows only once for each version, but only while this process lives. After a
        // restart, the same version is announced again.
        if (_toldUpdate == offer.Version.ToString()) return;
        _toldUpdate = offer.Version.ToString();
        Balloon(9000, $"zalveno {offer.Version} is ready",
                "Click to see it in Settings. It takes a few seconds and keeps everything.",
                ToolTipIcon.Info, "settings");
    }

    /// <summary>Install the ready version (or look for one first) and close; returns the
    /// message to show when that did not happen.</summary>
    public async Task<string?> Update(Action<int>? percent = null)
    {
        // An offer that is already downloaded is used first; only without one does this ask the
        // server.
        var offer = Updater.Ready ?? await Updater.Look(_state);
        if (offer == null) return "this is already the newest one";
        string? error = await Updater.Install(_state, offer, percent);
        if (error != null) return error;
        // Keeping the app running is switched off before the exit, so that leaving this thread
        // ends the process instead of restarting the tray.
        _state.KeepRunning = false;
        ExitThread();
        return null;
    }

    private void Balloon(int ms, string title, string text, ToolTipIcon icon, string? opens = null)
    {
        _balloonOpens = opens;
        _icon.ShowBalloonTip(ms, title, text, icon);
    }

    private void QuickAdd()
    {
        if (_quickAdd is { IsDisposed: false, Visible: true })
        {
            _quickAdd.Activate();
            return;
        }
        _quickAdd = new QuickAddForm(_state, () => _state.Changed());
        _quickAdd.Show();
        _quickAdd.Activate();
    }

    /// <summary>Hold a request open until the archive changes (or the wait runs out), then sync.</summary>
    private async Task<Heard> Look()
    {
        // One wait open at a time.
        if (_state.Config.Rationed || _state.LoginRefused
            || Interlocked.Exchange(ref _looking, 1) == 1) return Heard.NoNews;
        try
        {
            // The 45 s given here is longer than the 25 s the server is asked to wait, so the
            // reply is not cut off by the timeout on this side.
            using var wait = new Server(_state, 45);
            var (code, body) = await wait.TryGet("/api/rev?wait=25&since=" + Uri.EscapeDataString(_state.Rev));
            if (_state.LoginRefused)
            {
                // Found out here rather than at the next sync: say so now.
                _state.ServerError = "sign in again";
                Paint();
                _state.RaiseMoved();
                Balloon(10000, "zalveno needs you to sign in again",
                        "The password was changed somewhere else. Reminders still ring from this PC's copy.",
                        ToolTipIcon.Warning, "settings");
                return Heard.Nothing;
            }
            if (code != 200) return Heard.Nothing;   // the timer's sync is the fallback
            string rev = Read.Str(JsonNode.Parse(body), "rev");
            // Answered but unchanged (the wait ran out) is no news; an answer without a version
            // is nothing heard.
            if (rev.Length == 0 || rev == _state.Rev) return rev.Length > 0 ? Heard.NoNews : Heard.Nothing;
            // The version is stored before the sync runs. If that sync is skipped because another
            // one is busy, this change is still counted as seen.
            _state.Rev = rev;
            await SyncOnce(triggeredByUser: false);
            _state.RaiseMoved();
            return Heard.News;
        }
        catch
        {
            return Heard.Nothing;
        }
        finally
        {
            Interlocked.Exchange(ref _looking, 0);
        }
    }

    /// <summary>
    /// Closing the window only removes it from sight: the mirror, the reminders and this icon
    /// keep working. One balloon says so the first time, kept by a marker file so it is said once.
    /// </summary>
    public void SayHiddenOnce()
    {
        string told = Path.Combine(Paths.Root, "told-tray.txt");
        // If the marker cannot be checked or written, the balloon is skipped rather than risked
        // being shown on every close.
        try { if (File.Exists(told)) return; File.WriteAllText(told, "1"); } catch { return; }
        Balloon(5000, "zalveno is still here",
                "It waits by the clock and rings your reminders. Click its icon to open it; "
                + "Quit is in its right-click menu.",
                ToolTipIcon.Info);
    }

    internal void Attach(Form window)
    {
        window.VisibleChanged += (_, _) => Reschedule();
        window.Resize += (_, _) => Reschedule();
        Reschedule();
    }

    /// <summary>Moves the polling timer to the interval that fits the window's state now.</summary>
    private void Reschedule()
    {
        // The timer may already be disposed during shutdown when a window event arrives, so any
        // exception here is swallowed.
        try { _timer.Change(TimeSpan.FromSeconds(1), PollInterval(_state)); } catch { }
    }

    /// <summary>How often this PC syncs: every two minutes unless the exports are rationed; then
    /// the configured interval while the window is open and five times that while it is not.</summary>
    private static TimeSpan PollInterval(AppState state)
    {
        var win = Window;
        // Minimized counts as open here, so a window parked on the taskbar keeps the quicker
        // interval; only a hidden or disposed window gets the slower one.
        bool visible = win != null && !win.IsDisposed && (win.Visible || win.WindowState == FormWindowState.Minimized);
        // The floor of ten seconds holds even when the setting is zero or negative. With 300
        // configured, the interval is 300 s with the window open and 1500 s with it shut.
        int s = Math.Max(10, state.Config.SyncSeconds);
        // Unless exports are rationed, the answer is a fixed two minutes and the window's state
        // plays no part.
        if (!state.Config.Rationed) return TimeSpan.FromSeconds(120);
        return TimeSpan.FromSeconds(visible ? s : s * 5);
    }

    /// <summary>
    /// Checks that the rationed poll slows down while the window is shut, and says what it found.
    /// </summary>
    internal static string IntervalCheck()
    {
        // PollInterval reads the window through its static, so a throwaway Form stands in for it
        // and is disposed before leaving.
        var state = new AppState();
        state.Config.SyncSeconds = 300;
        state.Config.Server = "https://rationed.workers.dev";
        var probe = new Form { Visible = true };
        var was = Window;
        try
        {
            Window = probe;
            int open = (int)PollInterval(state).TotalSeconds;
            probe.Visible = false;
            int shut = (int)PollInterval(state).TotalSeconds;
            bool backsOff = shut == open * 5 && open == 300;
            return $"open window => {open}s, shut window => {shut}s, "
                 + (backsOff ? "slows down when hidden, as intended" : "POLLING BUG: it does not slow down when the window is shut");
        }
        finally { Window = was; try { probe.Dispose(); } catch { } }
    }

    private void OpenBrowser()
    {
        try
        {
            Process.Start(new ProcessStartInfo(_state.Config.Server.TrimEnd('/') + "/app") { UseShellExecute = true });
        }
        catch { }
    }

    public async Task SyncAsync(bool triggeredByUser = false) => await SyncOnce(triggeredByUser);

    /// <summary>
    /// One sync at a time: a pass that arrives while one is running is skipped.
    /// </summary>
    private async Task SyncOnce(bool triggeredByUser)
    {
        // The timer calls in from the thread pool, so the flag is taken under a lock below, and of
        // two passes that start together only one gets past it.
        if (_busy) return;

        // A spent daily allowance is forgotten at the change of day. While it holds, the timer
        // asks again at most every half hour; "Sync now" always asks.
        const int quotaRetryMinutes = 30;
        // A spent allowance is only kept while the day it was spent on, in UTC, is still today;
        // otherwise all quota state is cleared and the sync goes ahead. The probe time below uses
        // local time, so the two clocks differ on purpose or by accident, and nothing here
        // reconciles them.
        if (!_state.QuotedOut || _state.QuotedOutOn.Date != DateTime.UtcNow.Date)
        {
            _state.QuotedOut = false;
            _state.QuotaProbedAt = DateTime.MinValue;
        }
        else
        {
            // A user-triggered pass skips this wait but still stamps the probe time on the line
            // below, so the next timed attempt waits a full 30 minutes from that press.
            if (!triggeredByUser && (DateTime.Now - _state.QuotaProbedAt).TotalMinutes < quotaRetryMinutes)
            {
                _state.ServerError = "the cloud's daily allowance for looking up the archive is spent; trying again every "
                                     + quotaRetryMinutes + " minutes";
                await TryBriefing(false);
                Paint();
                return;
            }
            _state.QuotaProbedAt = DateTime.Now;
        }

        lock (_gate) { if (_busy) return; _busy = true; }
        try
        {
            using var server = new Server(_state, 20);
            var outcome = await server.Sync();
            // A sync that did not complete still counts as online when it fetched something (zero
            // or more) and reported no error.
            _state.Online = outcome.Ok || (outcome.Fetched >= 0 && outcome.Error == null);
            if (outcome.Rejected) _state.SessionRejected = true;
            if (outcome.Ok) _state.SessionRejected = false;
            // A rejected session stays rejected until some sync succeeds. A later failure that is
            // not a rejection leaves it unchanged.
            _state.SignedIn = !_state.SessionRejected && !string.IsNullOrWhiteSpace(_state.Cookie);
            _state.LastSync = DateTime.Now.ToString("HH:mm:ss");
            _state.ServerError = outcome.Error;
            if (outcome.Quota || (outcome.Error != null && ServerError.IsQuotaExhausted(outcome.Error)))
            {
                // The balloon only shows on the change into the spent state. Later passes that are
                // still over quota only refresh the timestamp.
                if (!_state.QuotedOut)
                {
                    Balloon(8000, "zalveno is waiting on the cloud",
                        "The daily allowance for looking up the archive is spent. Your notes and reminders are safe; the app will resume on its own and you can still press Sync now.",
                        ToolTipIcon.Info);
                }
                _state.QuotedOut = true;
                _state.QuotedOutOn = DateTime.UtcNow;
            }
            if (outcome.Ok)
            {
                _state.ServerCount = _state.MirrorCount();
                // The cursor only moves forward, so an older high-water mark never overwrites a
                // newer saved one.
                if (outcome.MaxTs > _state.Cursor) _state.SaveCursor(outcome.MaxTs);
                await Archive.Nightly(_state.Config.Server, _state.Cookie);
                await TryBriefing();
            }
            _state.BrainUp = await Brain.Probe(_state.Config.AiUrl);
            _state.BrainLabel = "brain" + (_state.BrainUp ? $": awake on port {Brain.PortOf(_state.Config.AiUrl)}" : ": asleep -- no model answering");

            if (triggeredByUser && outcome.Error != null)
                Balloon(2500, "zalveno could not sync", outcome.Error, ToolTipIcon.Warning);
            else if (triggeredByUser && outcome.New > 0)
                Balloon(2000, "zalveno", $"{outcome.New} new note{(outcome.New == 1 ? "" : "s")} mirrored", ToolTipIcon.Info);
        }
        catch (Exception e)
        {
            _state.ServerError = e.Message;
            _state.Online = false;
        }
        // The menu is painted once the pass is over, so that "Sync now" can be pressed again.
        finally { _busy = false; Paint(); }
    }

    private async Task TryBriefing(bool refreshSettings = true)
    {
        if (refreshSettings) _state.InvalidateSettingsCache();
        int hour = 8;
        try
        {
            // A missing, malformed or non-integer setting leaves the hour at 8. An out-of-range
            // value is clamped, so 30 becomes 23.
            if (_state.Settings()["briefingHour"] is JsonNode n) hour = Math.Clamp(n.GetValue<int>(), 0, 23);
        }
        catch { }
        if (await MorningBriefing.MaybeRaise(_state.Config.Server, _state.Cookie, hour,
                text => Balloon(12000, "your morning briefing", text, ToolTipIcon.Info, opens: "today")) != null)
        {
            Paint();
        }
    }

    private void Paint()
    {
        var win = Window;
        // Calls from a timer or background task are marshalled to the window's thread. Without a
        // window, or before its handle exists, the painting runs on the calling thread.
        if (win != null && win.IsHandleCreated && win.InvokeRequired)
        {
            try { win.BeginInvoke(Paint); } catch { }
            return;
        }

        int n = _state.MirrorCount();
        // The server count is overwritten with the local mirror count on every paint, so it never
        // shows anything the server reported.
        _state.ServerCount = n;

        var (_, rOpen, _) = _state.MirrorReminders();
        bool offline = !_state.Online || _state.ServerError != null;
        _syncItem.Enabled = !_busy;
        _syncItem.Text = _busy ? "Syncing…" : "Sync now";
        string rem = rOpen == 0 ? "" : $" · {rOpen} {(rOpen == 1 ? "reminder" : "reminders")} open";
        if (!offline)
        {
            _icon.Icon = Theme.TrayIcon(false);
            _statusLine.Text = $"synced · {n} mirrored{rem} · {_state.LastSync}";
        }
        else
        {
            _icon.Icon = Theme.TrayIcon(true);
            _statusLine.Text = $"not syncing · {n} kept locally{rem} · {_state.LastSync}";
        }
        string lines = $"zalveno\n{_statusLine.Text}\n{_state.BrainLabel}\narchive: {_state.Config.Server.TrimEnd('/')}";
        // A tray tip takes at most 63 characters on .NET Framework, which refuses a longer one.
        _icon.Text = lines.Length > 63 ? lines[..63] : lines;
        _menu.Refresh();

        try
        {
            if (Window is MainWindow { IsDisposed: false } main)
                main.RefreshStatus();
        }
        catch { }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
            // The token is cancelled after the timer is disposed, so the loops that wait on it
            // stop at their next delay.
            _stop.Cancel();
            _clock.Dispose();
            _hotkey?.Dispose();
            _quickAdd?.Dispose();
            _menu.Dispose();
            _icon.Dispose();
        }
        base.Dispose(disposing);
    }
}
