/*
 * Hosts the receiver as a notification-area icon with a context menu and no window. The
 * constructor builds the menu, starts a 750 ms timer that copies the controller's UiState into the
 * menu and tooltip, starts the controller, and schedules an update check that is not awaited. Two
 * integer busy flags, swapped with Interlocked, keep the update and integration workflows from
 * being entered twice. Every exit path goes through ExitApplication. `_exiting` makes repeated
 * exit calls no-ops. Exit either comes from the menu, which sets the stop-all event, or from the
 * external shutdown event seen on a timer tick, which does not.
 */
namespace LanmeFen.CryoRadio;

internal sealed class ReceiverApplicationContext : ApplicationContext
{
    /// <summary>
    /// Checked without blocking on each timer tick; once it is signalled, the host exits without
    /// setting `_stopAllEvent`.
    /// </summary>
    private readonly EventWaitHandle _shutdownEvent;
    /// <summary>
    /// Set by ExitApplication when exit starts from Exit or Uninstall, so other waiters on this
    /// handle can stop too.
    /// </summary>
    private readonly EventWaitHandle _stopAllEvent;
    private readonly ReceiverController _controller;
    private readonly NotifyIcon _notifyIcon;
    private readonly Icon _applicationIcon;
    private readonly ToolStripMenuItem _statusItem;
    private readonly ToolStripMenuItem _nowPlayingItem;
    private readonly System.Windows.Forms.Timer _timer;
    private readonly ToolStripMenuItem _updateItem;
    private readonly ToolStripMenuItem _integrationItem;
    /// <summary>
    /// Holds 0 or 1. The update workflow sets it with Interlocked.Exchange and clears it in its
    /// finally block, and RequestUninstall reads it to refuse while a check is running.
    /// </summary>
    private int _updateBusy;
    private int _integrationBusy;
    /// <summary>
    /// Set once at the start of ExitApplication. It blocks a second exit, the delayed automatic
    /// check and a new integration repair.
    /// </summary>
    private bool _exiting;
    private readonly string _gameDisplayName;
    private readonly string _gameCloseName;
    private readonly string _receiverTitle;
    private readonly bool _gameContextKnown;

    internal ReceiverApplicationContext(EventWaitHandle shutdownEvent, EventWaitHandle stopAllEvent)
    {
        _shutdownEvent = shutdownEvent;
        _stopAllEvent = stopAllEvent;
        _gameContextKnown = ReceiverGameContext.IsKnown;
        _gameDisplayName = ReceiverGameContext.DisplayName;
        _gameCloseName = ReceiverGameContext.CloseName;
        // For example, a known context with display name "X" gives "CryoRadio Receiver - X"; an
        // unknown context gives the plain title.
        _receiverTitle = _gameContextKnown ? "CryoRadio Receiver - " + _gameDisplayName : "CryoRadio Receiver";
        _controller = new ReceiverController();
        _applicationIcon = LoadApplicationIcon();
        _statusItem = new ToolStripMenuItem("Starting") { Enabled = false };
        _nowPlayingItem = new ToolStripMenuItem("No programme metadata") { Enabled = false };
        ToolStripMenuItem restartItem = new ToolStripMenuItem("Restart Receiver");
        _integrationItem = new ToolStripMenuItem("Enable or Repair Game Integrations...");
        _updateItem = new ToolStripMenuItem("Check for updates");
        ToolStripMenuItem uninstallItem = new ToolStripMenuItem("Uninstall CryoRadio Receiver...");
        ToolStripMenuItem exitItem = new ToolStripMenuItem("Exit");
        restartItem.Click += delegate
        {
            _controller.RequestRestart();
        };
        _integrationItem.Click += delegate
        {
            RunIntegrationRepairFromTray();
        };
        // An async void handler: workflow failures are caught inside
        // CheckForUpdatesAndPromptAsync, which shows or logs them itself.
        _updateItem.Click += async delegate
        {
            await CheckForUpdatesAndPromptAsync(manual: true);
        };
        uninstallItem.Click += delegate
        {
            RequestUninstall();
        };
        exitItem.Click += delegate
        {
            ExitApplication();
        };
        ContextMenuStrip contextMenu = new ContextMenuStrip();
        contextMenu.Items.Add(_statusItem);
        contextMenu.Items.Add(_nowPlayingItem);
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add(restartItem);
        contextMenu.Items.Add(_integrationItem);
        contextMenu.Items.Add(_updateItem);
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add(uninstallItem);
        contextMenu.Items.Add(exitItem);
        _notifyIcon = new NotifyIcon
        {
            Icon = _applicationIcon,
            Text = TrimTooltip(_receiverTitle + " - Starting - right-click for options"),
            ContextMenuStrip = contextMenu,
            Visible = true
        };
        // Only the left button shows the status balloon; the right button is handled by the
        // NotifyIcon's ContextMenuStrip.
        _notifyIcon.MouseClick += delegate(object? _, MouseEventArgs eventArgs)
        {
            if (eventArgs.Button == MouseButtons.Left)
            {
                ShowCurrentStatusBalloon();
            }
        };
        _timer = new System.Windows.Forms.Timer
        {
            Interval = 750
        };
        _timer.Tick += delegate
        {
            RefreshTray();
        };
        // Tray polling starts before the controller, and the update-check task is discarded
        // without awaiting, so that method must catch its own exceptions.
        _timer.Start();
        _controller.Start();
        RunAutomaticUpdateCheckAsync();
        ShowBalloon(_receiverTitle, _gameContextKnown ? "Running with " + _gameDisplayName + ". Left-click for status or right-click for options, including Exit." : "Running. Left-click for status or right-click for options, including Exit.", ToolTipIcon.Info);
        AppLogger.Info("Discreet notification-area host started; no client panel is exposed.");
    }

    /// <summary>
    /// Waits 5 seconds after startup, then runs a silent (non-manual) check unless exit has begun;
    /// any exception is only logged.
    /// </summary>
    private async Task RunAutomaticUpdateCheckAsync()
    {
        try
        {
            await Task.Delay(5000);
            if (!_exiting)
            {
                await CheckForUpdatesAndPromptAsync(manual: false);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warning("Automatic update check warning: " + ex.Message);
        }
    }

    /// <summary>
    /// A call made while another check holds `_updateBusy` returns at once. Skipped results return
    /// silently. Error and UpToDate show a message box only for manual checks. Any other status is
    /// treated as an available update and offered with Yes/No. The finally block restores the menu
    /// text, re-enables the item and clears the flag on every path, including the early returns.
    /// </summary>
    private async Task CheckForUpdatesAndPromptAsync(bool manual)
    {
        if (Interlocked.Exchange(ref _updateBusy, 1) == 1)
        {
            return;
        }

        _updateItem.Enabled = false;
        try
        {
            UpdateCheckResult result = await ReceiverUpdateService.CheckAsync(manual);
            if (result.Status == UpdateCheckStatus.Skipped)
            {
                return;
            }

            if (result.Status == UpdateCheckStatus.Error)
            {
                if (manual)
                {
                    MessageBox.Show(result.Message, "CryoRadio Receiver update check", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return;
            }

            if (result.Status == UpdateCheckStatus.UpToDate)
            {
                if (manual)
                {
                    MessageBox.Show(result.Message, "CryoRadio Receiver update check", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return;
            }

            // Reached by any status other than Skipped, Error or UpToDate; the null-forgiving
            // operator assumes Manifest is set for those statuses.
            ReceiverUpdateManifest manifest = result.Manifest!;
            // Blank or whitespace-only notes are replaced by a fixed sentence; otherwise the notes
            // are trimmed before display.
            string releaseNotes = string.IsNullOrWhiteSpace(manifest.ReleaseNotes) ? "This update includes Receiver improvements from LanmeFen." : manifest.ReleaseNotes.Trim();
            DialogResult answer = MessageBox.Show("CryoRadio Receiver " + manifest.Version + " is available." + Environment.NewLine + Environment.NewLine + releaseNotes + Environment.NewLine + Environment.NewLine + "Download and verify this update now? It will install automatically after " + _gameCloseName + " closes.", "CryoRadio Receiver update", MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
            if (answer != DialogResult.Yes)
            {
                AppLogger.Info("Receiver update " + manifest.Version + " deferred by the player.");
                return;
            }

            _updateItem.Text = "Downloading update...";
            ShowBalloon(_receiverTitle, "Downloading and verifying the Receiver update...", ToolTipIcon.Info);
            // Only downloads and stages; the dialog that follows tells the player installation
            // waits until the game closes.
            await ReceiverUpdateService.DownloadAndStageAsync(manifest);
            MessageBox.Show("The Receiver update has been downloaded and verified." + Environment.NewLine + Environment.NewLine + "It will install automatically after you close " + _gameCloseName + ".", "CryoRadio Receiver update ready", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Unlike Error results from the check, a thrown exception shows a warning box even for
            // automatic checks.
            AppLogger.Warning("Receiver update workflow failed: " + ex.Message);
            MessageBox.Show("The Receiver update could not be prepared." + Environment.NewLine + Environment.NewLine + ex.Message, "CryoRadio Receiver update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            _updateItem.Text = "Check for updates";
            _updateItem.Enabled = true;
            Interlocked.Exchange(ref _updateBusy, 0);
        }
    }

    /// <summary>
    /// Runs synchronously on the UI thread. It calls the repair with the single argument
    /// "--repair-integrations". The disabled item and the busy flag block a second start until the
    /// call returns or throws.
    /// </summary>
    private void RunIntegrationRepairFromTray()
    {
        if (_exiting || Interlocked.Exchange(ref _integrationBusy, 1) == 1)
        {
            return;
        }

        _integrationItem.Enabled = false;
        try
        {
            GameIntegrationRepair.RunFromArguments(new[] { "--repair-integrations" });
        }
        catch (Exception ex)
        {
            AppLogger.Warning("Game integration repair workflow failed: " + ex.Message);
            MessageBox.Show("CryoRadio could not check the game integrations." + Environment.NewLine + Environment.NewLine + ex.Message, "CryoRadio game integrations", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            _integrationItem.Enabled = true;
            Interlocked.Exchange(ref _integrationBusy, 0);
        }
    }

    private void RequestUninstall()
    {
        if (_exiting)
        {
            return;
        }

        // Uninstall is refused while an update check, prompt or download holds the busy flag.
        if (Volatile.Read(ref _updateBusy) != 0)
        {
            MessageBox.Show("Please wait for the current Receiver update check to finish before uninstalling.", _receiverTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The default button is No (Button2), so pressing Enter does not confirm the uninstall.
        DialogResult answer = MessageBox.Show("Uninstall CryoRadio Receiver?" + Environment.NewLine + Environment.NewLine + "CryoRadio will stop for the current session. After " + _gameCloseName + " closes, the normal CryoRadio uninstaller will start automatically and safely restore the Steam integration.", "Uninstall CryoRadio Receiver", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (answer != DialogResult.Yes)
        {
            return;
        }

        try
        {
            ReceiverUpdateService.RequestUninstallAfterGameExit();
            MessageBox.Show("CryoRadio has been scheduled for uninstall." + Environment.NewLine + Environment.NewLine + "The Receiver will now stop for this session. The uninstaller will start automatically after " + _gameCloseName + " closes.", _receiverTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            AppLogger.Info("Receiver uninstall confirmed from the tray menu.");
            // Reached only after scheduling succeeds, so this exit also sets the stop-all event.
            // If scheduling throws, the receiver keeps running and shows the error.
            ExitApplication();
        }
        catch (Exception ex)
        {
            AppLogger.Warning("Receiver uninstall could not be scheduled: " + ex.Message);
            MessageBox.Show("CryoRadio could not schedule the uninstall." + Environment.NewLine + Environment.NewLine + ex.Message, _receiverTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Runs on each 750 ms tick. It checks the shutdown event first, so an external stop is noticed
    /// within about one interval and the state is not redrawn after it.
    /// </summary>
    private void RefreshTray()
    {
        if (_shutdownEvent.WaitOne(0))
        {
            ExitApplication(requestStopAll: false);
            return;
        }

        ReceiverUiState state = _controller.UiState;
        _statusItem.Text = "Status: " + state.Status;
        // Blank metadata shows the placeholder. Longer text is cut to 96 characters; for example,
        // a 110-character line becomes 93 characters plus "...".
        _nowPlayingItem.Text = string.IsNullOrWhiteSpace(state.NowPlaying) ? "No programme metadata" : TrimMenuText("Now playing: " + state.NowPlaying, 96);
        // The tooltip goes through TrimTooltip so the NotifyIcon text stays at 63 characters or
        // fewer.
        _notifyIcon.Text = TrimTooltip(_receiverTitle + " - " + state.Status + " - right-click for options");
    }

    private void ShowCurrentStatusBalloon()
    {
        ReceiverUiState state = _controller.UiState;
        string balloonText = "Status: " + state.Status;
        if (!string.IsNullOrWhiteSpace(state.NowPlaying))
        {
            balloonText = balloonText + Environment.NewLine + "Now playing: " + TrimMenuText(state.NowPlaying, 120);
        }
        balloonText = balloonText + Environment.NewLine + "Right-click the icon for Receiver options.";
        ShowBalloon(_receiverTitle, balloonText, ToolTipIcon.Info);
    }

    private void ShowBalloon(string title, string text, ToolTipIcon icon)
    {
        _notifyIcon.BalloonTipTitle = title;
        _notifyIcon.BalloonTipText = text;
        _notifyIcon.BalloonTipIcon = icon;
        _notifyIcon.ShowBalloonTip(4000);
    }

    /// <summary>
    /// The steps run in order. It marks exiting, optionally sets the stop-all event and ignores any
    /// failure, then stops the timer and hides the icon so no further ticks or clicks arrive. Next
    /// it disposes the controller synchronously, writes a stopped status, and ends the message loop
    /// with ExitThread.
    /// </summary>
    private void ExitApplication(bool requestStopAll = true)
    {
        if (_exiting)
        {
            return;
        }

        _exiting = true;
        if (requestStopAll)
        {
            try
            {
                _stopAllEvent.Set();
            }
            catch
            {
            }
        }

        _timer.Stop();
        _notifyIcon.Visible = false;
        try
        {
            // Blocks the UI thread until the controller's async disposal finishes; a failure is
            // logged and shutdown continues.
            _controller.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            AppLogger.Warning("Receiver shutdown warning: " + ex.Message);
        }

        try
        {
            GatewayConfiguration gatewayConfiguration = GatewayConfiguration.Load();
            // Records a "receiver-stopped" status for the bridge profile from the loaded
            // configuration; failures to load or write are ignored so exit still completes.
            ReceiverStatusWriter.Write(new BridgePaths(gatewayConfiguration.BridgeProfile), gatewayConfiguration, null, false, false, false, "receiver-stopped", -1L, 0.0, 0.0, null, "receiver-stopped");
        }
        catch
        {
        }

        AppLogger.Info("CryoRadio Receiver stopped.");
        ExitThread();
    }

    /// <summary>
    /// Disposes the timer, the tray icon and the icon handle that the context created.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
            _notifyIcon.Dispose();
            _applicationIcon.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Falls back to a clone of the system application icon when extraction returns null or throws,
    /// so Dispose releases an owned copy.
    /// </summary>
    private static Icon LoadApplicationIcon()
    {
        try
        {
            return Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? (Icon)SystemIcons.Application.Clone();
        }
        catch
        {
            return (Icon)SystemIcons.Application.Clone();
        }
    }

    /// <summary>
    /// Text longer than 63 characters becomes its first 60 plus "..."; for example, 70 characters
    /// become 63.
    /// </summary>
    private static string TrimTooltip(string value)
    {
        if (value.Length > 63)
        {
            return value.Substring(0, 60) + "...";
        }

        return value;
    }

    /// <summary>
    /// Text longer than `length` keeps `length - 3` characters plus "...", so the result is exactly
    /// `length`. Text of exactly `length` is returned unchanged.
    /// </summary>
    private static string TrimMenuText(string value, int length)
    {
        if (value.Length > length)
        {
            return value.Substring(0, length - 3) + "...";
        }

        return value;
    }
}
