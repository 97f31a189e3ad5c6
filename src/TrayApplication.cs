/*
 * Runs the tray side of an attendance client. The constructor loads saved state, builds a session
 * engine and the tray icon with its context menu, and then starts an asynchronous startup path.
 * That path asks for consent, pairs the device or restores its token, adopts the server profile's
 * language and resumes any open session. Engine events go through a hidden control to the UI
 * thread before Refresh redraws the icon, menu and tooltip. Pairing replaces the engine and its
 * run token, so later handlers read the _engine field rather than holding an instance. Shutdown
 * cancels the shared token, which also stops the linked engine run and the update-check loop.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CyleNo.Tray;

public sealed class TrayApplication : ApplicationContext
{
    /// <summary>
    /// Used whenever the saved state has no server URL: for the client, the update checks and web
    /// links.
    /// </summary>
    internal const string DefaultServerUrl = "https://api.punchclock.example";

    /// <summary>
    /// Per-user registry key whose values Windows runs at sign-in; the value name below is also
    /// used as the tooltip prefix and as the title of balloons and message boxes.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "Punch Clock";

    private readonly NotifyIcon _icon;
    /// <summary>
    /// Disabled so the status line reads as a label rather than a clickable command.
    /// </summary>
    private readonly ToolStripMenuItem _statusItem = new() { Enabled = false };
    private readonly ToolStripMenuItem _clockInItem = new(Strings.T("menu.clockIn"));
    private readonly ToolStripMenuItem _clockOutItem = new(Strings.T("menu.clockOut"));
    /// <summary>
    /// CheckOnClick flips Checked by itself, and the CheckedChanged handler in BuildMenu then
    /// writes the registry.
    /// </summary>
    private readonly ToolStripMenuItem _startupItem = new(Strings.T("menu.startWithWindows")) { CheckOnClick = true };
    private readonly LocalStore _store = new(null);
    private readonly CyleNoClient _client = new();
    /// <summary>
    /// Cancelled once by Shutdown; its token is passed to engine and network calls, and
    /// ExitRequested reports it.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>Ends the current engine's run loop: on shutdown, or when a re-pair replaces the engine.</summary>
    private CancellationTokenSource _engineRun;
    /// <summary>
    /// Never shown; it exists only so BeginInvokeOnUi has a handle bound to the thread that built
    /// the tray.
    /// </summary>
    private readonly Control _ui = new();
    /// <summary>
    /// Passed to the engine and to the Strings language calls, and written back through _store
    /// after each change made here.
    /// </summary>
    private TrayState _state;
    /// <summary>
    /// Created lazily by ShowWindow and dropped on a language change, so it is rebuilt with the new
    /// labels.
    /// </summary>
    private MainWindow? _window;
    private SessionEngine _engine;
    private readonly UpdateService _updates;

    public TrayApplication()
    {
        // Force the handle so background work can marshal back onto the UI thread.
        _ = _ui.Handle;

        // Loaded first because the engine, the update URL callback and the pairing label all read
        // it.
        _state = _store.Load();
        _engine = new SessionEngine(_store, _client, _state, null);
        // Linked to _shutdown so quitting also stops the engine, while a re-pair can cancel only
        // this source.
        _engineRun = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        // The URL is given as a callback, so update checks pick up a ServerUrl changed by a later
        // pairing.
        _updates = UpdateService.ForApp(_store, () => _state.ServerUrl ?? DefaultServerUrl, true);

        _icon = new NotifyIcon
        {
            Icon = TrayIcons.ForStatus(EngineStatus.Unpaired, 0),
            Visible = true,
            Text = RunValueName,
            ContextMenuStrip = BuildMenu(),
        };
        _icon.DoubleClick += (_, _) => ShowWindow();
        _icon.MouseClick += (_, e) =>
        {
            // Only the left button shows the status box; the right button opens the context menu.
            if (e.Button == MouseButtons.Left) ShowStatus();
        };

        WireEngine();
        // StartAsync runs synchronously up to its first await, so a needed consent dialog is shown
        // modally while this constructor is still running.
        _ = StartAsync();
    }

    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();
        // Replayed events change the waiting count without an engine event, so the status is read afresh.
        menu.Opening += (_, _) => Refresh();

        // Each handler awaits a method that reports the engine's error as a balloon.
        _clockInItem.Click += async (_, _) => await ClockInAsync();
        _clockOutItem.Click += async (_, _) => await ClockOutAsync();

        // Read from the registry, not from saved state, so the tick matches what Windows will
        // actually start.
        _startupItem.Checked = IsRegisteredForStartup();
        // Fires on any change of Checked, so setting it from code also rewrites or deletes the
        // registry value.
        _startupItem.CheckedChanged += (_, _) => SetStartup(_startupItem.Checked);

        // The Tag holds the string key so RelabelMenu can look up the text again after a language
        // change.
        var openWindowItem = new ToolStripMenuItem(Strings.T("menu.openWindow")) { Tag = "menu.openWindow" };
        openWindowItem.Click += (_, _) => ShowWindow();

        var openWebItem = new ToolStripMenuItem(Strings.T("menu.openWeb")) { Tag = "menu.openWeb" };
        openWebItem.Click += (_, _) => OpenWeb("");

        // Its Tag is a marker rather than a real key: RelabelMenu maps it to PairMenuKey, whose
        // value depends on PairedBefore.
        var pairItem = new ToolStripMenuItem(Strings.T(PairMenuKey)) { Tag = "menu.pairOrRepair" };
        pairItem.Click += async (_, _) => await PairAsync();

        var languageItem = new ToolStripMenuItem(Strings.T("menu.language")) { Tag = "menu.language" };
        foreach (var locale in Strings.Locales)
        {
            // Each item captures its own locale; the menu is relabelled only when Choose returns
            // true.
            var localeItem = new ToolStripMenuItem(Strings.LocaleName(locale)) { Checked = Strings.Locale == locale };
            localeItem.Click += (_, _) =>
            {
                if (Strings.Choose(locale, _state, _store))
                {
                    RelabelMenu();
                }
            };
            languageItem.DropDownItems.Add(localeItem);
        }

        var openLogsItem = new ToolStripMenuItem(Strings.T("menu.openLogs")) { Tag = "menu.openLogs" };
        // Opens Explorer with the log file selected; the path is quoted so spaces survive inside
        // the /select argument.
        openLogsItem.Click += (_, _) => Process.Start("explorer.exe", "/select,\"" + _store.LogPath + "\"");

        var quitItem = new ToolStripMenuItem(Strings.T("menu.quit")) { Tag = "menu.quit" };
        quitItem.Click += (_, _) => Shutdown();

        // The status and clock items are fields because Refresh updates them; the others are found
        // again through their Tags.
        menu.Items.AddRange(new ToolStripItem[]
        {
            _statusItem,
            new ToolStripSeparator(),
            _clockInItem,
            _clockOutItem,
            new ToolStripSeparator(),
            openWindowItem,
            openWebItem,
            _startupItem,
            languageItem,
            pairItem,
            openLogsItem,
            new ToolStripSeparator(),
            quitItem,
        });

        return menu;
    }

    private string PairMenuKey => _state.PairedBefore ? "menu.repair" : "menu.pair";

    private void RelabelMenu()
    {
        // These three items have no Tag, so they are relabelled here through their fields.
        _clockInItem.Text = Strings.T("menu.clockIn");
        _clockOutItem.Text = Strings.T("menu.clockOut");
        _startupItem.Text = Strings.T("menu.startWithWindows");

        foreach (var item in _icon.ContextMenuStrip?.Items.OfType<ToolStripMenuItem>() ?? Enumerable.Empty<ToolStripMenuItem>())
        {
            if (item.Tag is string key)
            {
                // For example, the Tag "menu.openLogs" is looked up as it stands, while
                // "menu.pairOrRepair" becomes "menu.repair" or "menu.pair".
                item.Text = Strings.T(key == "menu.pairOrRepair" ? PairMenuKey : key);
            }
        }

        // Locale items have no Tag, so the language item is located by its own Tag and its
        // children are matched by display name.
        foreach (var item in _icon.ContextMenuStrip?.Items.OfType<ToolStripMenuItem>() ?? Enumerable.Empty<ToolStripMenuItem>())
        {
            if (item.Tag as string != "menu.language")
            {
                continue;
            }

            foreach (ToolStripMenuItem localeItem in item.DropDownItems)
            {
                localeItem.Checked = localeItem.Text == Strings.LocaleName(Strings.Locale);
            }
        }

        // The window is rebuilt in the new language the next time it is shown.
        _window?.Dispose();
        _window = null;

        // Refresh rebuilds the status text and tooltip, which also come from Strings.
        Refresh();
    }

    private void ShowWindow()
    {
        if (_window == null)
        {
            // The window gets getters rather than values, so after a re-pair it sees the new
            // engine, employee and token.
            _window = new MainWindow(
                () => _engine,
                _client,
                () => _state.EmployeeId,
                () => _shutdown.Token,
                OpenWeb,
                IsRegisteredForStartup,
                enabled =>
                {
                    // The tick is read back from the registry after the write, so menu and window
                    // agree even when the write failed.
                    SetStartup(enabled);
                    _startupItem.Checked = IsRegisteredForStartup();
                },
                code =>
                {
                    if (!Strings.Choose(code, _state, _store))
                    {
                        return;
                    }

                    RelabelMenu();
                    // RelabelMenu disposed the window, so this call builds a fresh one in the new
                    // language and shows it.
                    ShowWindow();
                },
                PairAsync,
                () => PairMenuKey);

            _window.Shown += (_, _) => _store.Log(_window.Geometry());
        }

        // Restores a minimised window and brings it forward; RefreshAsync is started without being
        // awaited.
        _window.Show();
        _window.WindowState = FormWindowState.Normal;
        _window.Activate();
        _window.RefreshAsync();
    }

    private async Task StartAsync()
    {
        // Discarded task: the loop waits FirstCheckDelay before its first check and ends when
        // _shutdown is cancelled.
        _ = RunUpdateChecksAsync();

        if (!_state.ConsentGiven)
        {
            using (var consent = new ConsentForm())
            {
                consent.Shown += (_, _) => _store.Log(
                    $"consent shown: {consent.Width}x{consent.Height} " +
                    $"dpi={DpiOf(consent)} screen={Screen.PrimaryScreen?.WorkingArea}");

                // Declining consent exits the application, and none of the startup below runs.
                if (consent.ShowDialog() != DialogResult.OK)
                {
                    Shutdown();
                    return;
                }

                _state.ConsentGiven = true;
                // Saved at once so the consent form is not shown on the next start.
                _store.Save(_state);
            }
        }

        // With no protected token stored, pairing does the setup: it configures the client,
        // creates the engine, loads settings and starts the run.
        var firstPairing = _state.ProtectedDeviceToken == null;
        if (firstPairing)
        {
            // PairAsync already calls Shutdown when the first pairing is cancelled, so this return
            // only ends startup.
            if (!await PairAsync())
            {
                return;
            }
        }
        else
        {
            // The stored token is unprotected and the client configured without showing the
            // pairing form.
            _client.Configure(_state.ServerUrl ?? DefaultServerUrl, TokenVault.Unprotect(_state.ProtectedDeviceToken));
        }

        if (_state.EmployeeId is Guid employeeId)
        {
            var profile = await _client.ProfileAsync(employeeId, _shutdown.Token);
            // A missing profile or locale is passed on as null; the menu is relabelled only when
            // Adopt returns true.
            if (Strings.Adopt(profile?.Locale, _state, _store))
            {
                RelabelMenu();
            }
        }

        // A first pairing has already loaded the settings and started the engine.
        if (firstPairing)
        {
            return;
        }

        // Settings load and any open session is resumed before Refresh and the run loop, so the
        // first real icon reflects the recovered state.
        await _engine.LoadSettingsAsync(_shutdown.Token);
        await ResumeAsync();
        Refresh();
        // Not awaited; the loop runs until _engineRun is cancelled by a re-pair or by shutdown.
        _engine.RunAsync(_engineRun.Token);
    }

    private async Task ResumeAsync()
    {
        if (!_state.SessionId.HasValue)
        {
            return;
        }

        // A false result ends here without a question; only true leads to the prompt below.
        if (!await _engine.ResumeOrRecoverAsync(_shutdown.Token))
        {
            return;
        }

        // For example, a last beat at 16:42 UTC shows as 17:42 behind the month-day prefix in a
        // UTC+1 zone; with no beat the localised "earlier" text is used.
        var since = _state.LastBeatAt.HasValue
            ? _state.LastBeatAt.Value.ToLocalTime().ToString("MM-dd HH:mm")
            : Strings.T("recover.earlier");

        var answer = MessageBox.Show(
            Strings.T("recover.question", since) + Environment.NewLine + Environment.NewLine + Strings.T("recover.detail", since),
            RunValueName,
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);

        // Only a No answer calls RecoverCrashedSessionAsync; Yes makes no further call.
        if (answer == DialogResult.No)
        {
            await _engine.RecoverCrashedSessionAsync(_shutdown.Token);
        }
    }

    private async Task<bool> PairAsync()
    {
        // Pre-filled with the saved or default server URL; PairedBefore is passed through to the
        // form.
        using var form = new PairingForm(_client, _state.ServerUrl ?? DefaultServerUrl, _state.PairedBefore);

        form.Shown += (_, _) => _store.Log($"pairing shown: {form.Width}x{form.Height} dpi={DpiOf(form)}");

        // A cancelled dialog or an OK without a result both count as failure.
        if (form.ShowDialog() != DialogResult.OK || form.Result == null)
        {
            // With no earlier pairing there is no token to fall back on, so the app quits; a
            // cancelled re-pair keeps the old pairing.
            if (_state.ProtectedDeviceToken == null)
            {
                Shutdown();
            }

            return false;
        }

        _state.ServerUrl = form.ServerUrl;
        // Only the protected form is stored; the plain token goes straight to the client below.
        _state.ProtectedDeviceToken = TokenVault.Protect(form.Result.DeviceToken);
        _state.EmployeeId = form.Result.EmployeeId;
        _state.DeviceId = form.Result.DeviceId;
        // The session id from the previous pairing is cleared before saving.
        _state.SessionId = null;
        _store.Save(_state);

        _client.Configure(_state.ServerUrl, form.Result.DeviceToken);
        // The old engine is replaced, not reconfigured, so it must be rewired; its handlers stay
        // attached to the discarded instance, whose run loop is stopped first.
        _engineRun.Cancel();
        // A new source, linked to _shutdown as in the constructor, for the replacement engine.
        _engineRun = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        _engine = new SessionEngine(_store, _client, _state, null);
        WireEngine();

        await _engine.LoadSettingsAsync(_shutdown.Token);
        Refresh();
        _engine.RunAsync(_engineRun.Token);

        _icon.ShowBalloonTip(4000, RunValueName, Strings.T("notice.paired"), ToolTipIcon.Info);
        return true;
    }

    private void WireEngine()
    {
        // Each handler goes through BeginInvokeOnUi, which runs it directly on the UI thread or
        // posts it there from any other thread.
        _engine.Changed += () => BeginInvokeOnUi(Refresh);

        _engine.SessionEndedRemotely += () => BeginInvokeOnUi(() =>
            _icon.ShowBalloonTip(8000, RunValueName, Strings.T("notice.sessionEnded"), ToolTipIcon.Warning));

        _engine.QueuedClockInRefused += () => BeginInvokeOnUi(() =>
            _icon.ShowBalloonTip(8000, RunValueName, Strings.T("notice.queuedClockInRefused"), ToolTipIcon.Warning));

        // The install check starts on the UI thread, and its task is discarded.
        _engine.ClockedOut += () => BeginInvokeOnUi(() => _ = InstallAfterClockOutAsync());
    }

    private async Task RunUpdateChecksAsync()
    {
        try
        {
            // A cancelled delay throws OperationCanceledException, which the outer catch absorbs
            // so quitting ends the loop quietly.
            await Task.Delay(UpdateService.FirstCheckDelay, _shutdown.Token);

            while (!_shutdown.IsCancellationRequested)
            {
                try
                {
                    // Runs on the thread pool; a cancelled check returns, and any other failure is
                    // logged and retried after CheckInterval.
                    await Task.Run(() => _updates.CheckAsync(_shutdown.Token));
                    // Refresh shows a new update status in the menu's status text.
                    BeginInvokeOnUi(Refresh);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception exception)
                {
                    _store.Log("UpdateService: check failed: " + exception.Message);
                }

                await Task.Delay(UpdateService.CheckInterval, _shutdown.Token);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task InstallAfterClockOutAsync()
    {
        // Installs only when an update is staged and the engine is neither clocked in nor clocking
        // in.
        if (_updates.Status != UpdateStatus.Ready || IsBusyWithAttendance)
        {
            return;
        }

        _icon.ShowBalloonTip(3000, RunValueName, Strings.T("update.installing"), ToolTipIcon.Info);
        // Gives the balloon time to be read; the busy state is then read again because a clock-in
        // may have begun meanwhile.
        await Task.Delay(TimeSpan.FromSeconds(3));

        var busy = IsBusyWithAttendance;
        // busy is captured on the calling thread before TryInstall moves to the thread pool.
        if (!await Task.Run(() => _updates.TryInstall(busy)))
        {
            // When TryInstall returns false the app keeps running, and Refresh shows the current
            // update status.
            Refresh();
            return;
        }

        // Waits up to 200 × 100 ms, about 20 seconds, for a clock-in in progress before exiting.
        for (var i = 0; i < 200 && _engine.IsClockingIn; i++)
        {
            await Task.Delay(100);
        }

        Shutdown();
    }

    /// <summary>Mono's WinForms has no Control.DeviceDpi; the control's graphics give the same figure.</summary>
    private static int DpiOf(Control control)
    {
        using var graphics = control.CreateGraphics();
        return (int)graphics.DpiX;
    }

    private bool IsBusyWithAttendance => _engine.IsClockedIn || _engine.IsClockingIn;

    private async Task ClockInAsync()
    {
        // The engine returns null on success or a message, which is shown unchanged in a warning
        // balloon.
        var error = await _engine.ClockInAsync(_shutdown.Token);
        if (error != null)
        {
            _icon.ShowBalloonTip(5000, RunValueName, error, ToolTipIcon.Warning);
            return;
        }

        _icon.ShowBalloonTip(3000, RunValueName, Strings.T("notice.clockedIn"), ToolTipIcon.Info);
        Refresh();
    }

    private async Task ClockOutAsync()
    {
        var error = await _engine.ClockOutAsync(_shutdown.Token);
        if (error != null)
        {
            _icon.ShowBalloonTip(5000, RunValueName, error, ToolTipIcon.Warning);
            return;
        }

        _icon.ShowBalloonTip(3000, RunValueName, Strings.T("notice.clockedOut"), ToolTipIcon.Info);
        Refresh();
    }

    private void ShowStatus()
    {
        var pending = _engine.PendingCount;
        // Builds up to three lines: the status, the last heartbeat time when a session exists, and
        // the waiting count when it is above zero.
        var lines = new List<string> { Strings.T("status.line", StatusText(_engine.Status)) };

        if (_state.SessionId.HasValue && _state.LastBeatAt.HasValue)
        {
            lines.Add(Strings.T("status.lastSeen", _state.LastBeatAt.Value.ToLocalTime().ToString("HH:mm:ss")));
        }

        if (pending > 0)
        {
            lines.Add(Strings.T("status.pending", pending));
        }

        MessageBox.Show(string.Join('\n', lines), RunValueName, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void OpenWeb(string path = "")
    {
        // An empty path, as the menu item passes, opens the base web address for the server.
        Shell.Open(WebUrl.From(_state.ServerUrl ?? DefaultServerUrl, path));
    }

    private void Refresh()
    {
        var status = _engine.Status;
        // The unread count picks the badge; TrayIcons caches each icon, so repeated refreshes
        // reuse them.
        var unread = _engine.UnreadNotifications;
        _icon.Icon = TrayIcons.ForStatus(status, unread);

        var pending = _engine.PendingCount;
        // For example, Working with 3 waiting events and a staged update gives the
        // status.withPending text, then " · " and the update.ready text.
        _statusItem.Text = WithUpdate(pending > 0
            ? Strings.T("status.withPending", StatusText(status), pending)
            : StatusText(status));

        // The tooltip text of a tray icon is length-limited.
        var tooltip = "Punch Clock — " + _statusItem.Text;
        // For example, a 70-character tooltip keeps only its first 62 characters.
        _icon.Text = tooltip.Length > 62 ? tooltip.Substring(0, 62) : tooltip;

        var paired = _state.ProtectedDeviceToken != null;
        // Clock in needs a pairing and no open session; clock out needs a pairing and an open
        // session.
        _clockInItem.Enabled = paired && !_engine.IsClockedIn;
        _clockOutItem.Enabled = paired && _engine.IsClockedIn;
    }

    /// <summary>
    /// Statuses other than Ready and GaveUp leave the text unchanged.
    /// </summary>
    private string WithUpdate(string text) => _updates.Status switch
    {
        UpdateStatus.Ready => text + " · " + Strings.T("update.ready", _updates.StagedVersion),
        UpdateStatus.GaveUp => text + " · " + Strings.T("update.gaveUp"),
        _ => text,
    };

    /// <summary>
    /// Any status not listed maps to an empty string.
    /// </summary>
    private static string StatusText(EngineStatus status) => status switch
    {
        EngineStatus.Unpaired => Strings.T("status.unpaired"),
        EngineStatus.ClockedOut => Strings.T("status.clockedOut"),
        EngineStatus.Working => Strings.T("status.working"),
        EngineStatus.Away => Strings.T("status.away"),
        EngineStatus.Offline => Strings.T("status.offline"),
        _ => "",
    };

    /// <summary>
    /// On the UI thread the action runs at once; from any other thread it is queued and this
    /// returns without waiting.
    /// </summary>
    private void BeginInvokeOnUi(Action action)
    {
        if (_ui.InvokeRequired)
        {
            _ui.BeginInvoke(action);
            return;
        }

        action();
    }

    private static bool IsRegisteredForStartup()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        // Only the value's presence is checked, not which executable it points to.
        return key?.GetValue(RunValueName) != null;
    }

    private void SetStartup(bool enabled)
    {
        try
        {
            // Opened writable; a missing key leaves both the registry and the saved state
            // untouched.
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
            if (key == null)
            {
                return;
            }

            if (enabled)
            {
                // The path is quoted so a folder name containing spaces still launches.
                key.SetValue(RunValueName, "\"" + Environment.ProcessPath + "\"");
            }
            else
            {
                // Passing false means no exception is thrown when the value is already absent.
                key.DeleteValue(RunValueName, false);
            }

            // State is saved only after the registry change succeeds; on failure it is logged and
            // the state stays as it was.
            _state.StartWithWindows = enabled;
            _store.Save(_state);
        }
        catch (Exception exception)
        {
            _store.Log("startup registration failed: " + exception.Message);
        }
    }

    public bool ExitRequested => _shutdown.IsCancellationRequested;

    public void RequestShowWindow()
    {
        // Can be called from any thread; showing the window is passed to the UI thread.
        BeginInvokeOnUi(ShowWindow);
    }

    private void Shutdown()
    {
        // Cancelling first stops update checks, the engine run and pending calls before the icon
        // is removed and ExitThread ends the message loop.
        _shutdown.Cancel();
        _icon.Visible = false;
        _icon.Dispose();
        ExitThread();
    }
}
