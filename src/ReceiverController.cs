/*
 * Runs one long-lived worker that loads the gateway configuration, writes the station policy for
 * both games and starts a LivePcmReceiver, then polls every 100 ms. Each poll takes the game state
 * from DayZ when its mod heartbeat is fresh and otherwise from the Project Zomboid bridge file. It
 * sets the receiver's gain and pan, publishes a UI state under a lock and writes the status file
 * about once a second. A restart request or a failure ends the pass, disposes the receiver and
 * loops, with a 3 s pause after failures; DisposeAsync cancels and waits for the worker.
 */
namespace LanmeFen.CryoRadio;

/// <summary>
/// Plays the gateway stream at the gain and pan the game asks for. One background worker loads the
/// configuration, runs a LivePcmReceiver, follows the game state and writes the status file.
/// </summary>
internal sealed class ReceiverController : IAsyncDisposable
{
    private const int ControlIntervalMs = 100;
    private const int StatusIntervalMs = 1000;
    private const int RetryDelayMs = 3000;
    /// <summary>
    /// A bridge state file not written for more than 5000 ms counts as stale.
    /// </summary>
    private const long StateStaleAfterMs = 5000;

    /// <summary>
    /// Guards _uiState, which the worker writes and the UI thread reads.
    /// </summary>
    private readonly object _sync = new();
    private readonly CancellationTokenSource _stopping = new();
    private ReceiverUiState _uiState = ReceiverUiState.Starting;
    /// <summary>
    /// 1 when a restart is requested; an int so Interlocked and Volatile can be used on it.
    /// </summary>
    private int _restartRequested;
    private Task? _worker;

    internal ReceiverUiState UiState
    {
        get
        {
            lock (_sync)
            {
                return _uiState;
            }
        }
    }

    internal void Start()
    {
        // Only the first call starts a worker. LongRunning gives Run its own thread, since it
        // blocks in waits for its whole life.
        _worker ??= Task.Factory.StartNew(Run, TaskCreationOptions.LongRunning);
    }

    internal void RequestRestart()
    {
        Interlocked.Exchange(ref _restartRequested, 1);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling wakes the worker's token waits at once, so it leaves its loop within one
        // pass.
        _stopping.Cancel();
        if (_worker is not null)
            await _worker.ConfigureAwait(false);
        // Disposed only after the worker has finished, because the worker waits on the token's
        // wait handle.
        _stopping.Dispose();
    }

    private void Run()
    {
        // Kept for the whole run and passed unchanged to every Follow, so restarts do not move it.
        var startedUtc = DateTime.UtcNow;
        while (!_stopping.IsCancellationRequested)
        {
            // Cleared before loading, so a request made before this point is met by this reload,
            // while a later one ends the coming Follow at once.
            Interlocked.Exchange(ref _restartRequested, 0);
            GatewayConfiguration configuration;
            BridgePaths paths;
            try
            {
                configuration = GatewayConfiguration.Load();
                paths = new BridgePaths(configuration.BridgeProfile);
                // A failure here, including a policy write to either path, lands in the
                // configuration-error branch.
                WriteStationPolicy(configuration, paths);
            }
            catch (Exception error)
            {
                AppLogger.Warning("Receiver configuration error: " + error.Message);
                SetUiState(new ReceiverUiState("Configuration error", null, error.Message, false, false));
                // Waits up to 3000 ms, returning early if stopping is cancelled.
                _stopping.Token.WaitHandle.WaitOne(RetryDelayMs);
                continue;
            }

            var receiver = new LivePcmReceiver();
            try
            {
                SetUiState(new ReceiverUiState("Connecting", null, null, false, false));
                receiver.Start(configuration.StreamUri.AbsoluteUri);
                AppLogger.Info("Receiving " + configuration.StreamDisplayUri);
                // Follow returns normally only on stop or restart, after which the receiver is
                // disposed and the loop reloads.
                Follow(receiver, configuration, paths, startedUtc);
            }
            catch (Exception error)
            {
                AppLogger.Error("Receiver audio failed.", error);
                SetUiState(new ReceiverUiState("Audio error", null, error.Message, false, false));
                DisposeReceiver(receiver);
                _stopping.Token.WaitHandle.WaitOne(RetryDelayMs);
                continue;
            }

            DisposeReceiver(receiver);
        }
    }

    /// <summary>
    /// Returns on stop or restart; a failing SetOutput (the audio device) throws to the caller.
    /// </summary>
    private void Follow(LivePcmReceiver receiver, GatewayConfiguration configuration, BridgePaths paths, DateTime startedUtc)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Starting at -1000 makes the first pass write at once: 0 - (-1000) = 1000, which meets
        // the 1000 ms interval.
        long lastStatusWrite = -StatusIntervalMs;
        while (!_stopping.IsCancellationRequested && Volatile.Read(ref _restartRequested) == 0)
        {
            // A fresh DayZ heartbeat takes precedence over the Project Zomboid bridge file.
            var state = DayZCryoRadioModGate.HasFreshCryoRadioHeartbeat(startedUtc)
                ? DayZReceiverState.Evaluate()
                : EvaluateBridgeState(paths, configuration.StationKey);
            // Output is silenced with gain 0 and centred pan whenever the radio is not active.
            receiver.SetOutput(state.RadioActive ? state.Gain : 0, state.RadioActive ? state.Pan : 0);
            var snapshot = receiver.GetSnapshot();
            var audible = state.RadioActive && snapshot.AudioReady;
            var status = StatusText(state, snapshot);
            // The game-state error takes precedence over the stream's last error.
            var error = state.Error ?? snapshot.LastError;
            SetUiState(new ReceiverUiState(status, NowPlaying(snapshot), error, audible, snapshot.Connected));
            // With 100 ms polls this writes about every tenth pass.
            if (clock.ElapsedMilliseconds - lastStatusWrite >= StatusIntervalMs)
            {
                lastStatusWrite = clock.ElapsedMilliseconds;
                try
                {
                    ReceiverStatusWriter.Write(paths, configuration, snapshot, audible, state.RadioActive, state.StateValid, state.Reason, state.Sequence, state.Gain, state.Pan, error, status);
                }
                catch (Exception writeError)
                {
                    // A failed status write is only logged; playback and polling go on.
                    AppLogger.Warning("Receiver status could not be written: " + writeError.Message);
                }
            }
            // Waits 100 ms, ending early on stop; a restart is noticed at the next loop check.
            _stopping.Token.WaitHandle.WaitOne(ControlIntervalMs);
        }
    }

    /// <summary>
    /// Evaluates the Project Zomboid bridge state file. The legacy file is read only when the
    /// current one does not exist.
    /// </summary>
    internal static EvaluatedState EvaluateBridgeState(BridgePaths paths, string? stationKey)
    {
        var path = File.Exists(paths.StatePath) ? paths.StatePath : File.Exists(paths.LegacyStatePath) ? paths.LegacyStatePath : null;
        if (path is null)
            return new EvaluatedState(false, false, "state-file-missing", -1, 0, 0, null);
        BridgeState state;
        try
        {
            // Staleness is judged from the file's modification time before any read: a file
            // written 6 s ago gives state-stale without being parsed.
            if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(path)).TotalMilliseconds > StateStaleAfterMs)
                return new EvaluatedState(false, false, "state-stale", -1, 0, 0, null);
            state = BridgeState.Parse(File.ReadAllText(path));
        }
        catch (Exception error)
        {
            // Read and parse failures give invalid-state with the message as the error.
            return new EvaluatedState(false, false, "invalid-state", -1, 0, 0, error.Message);
        }

        // The first failing check names the reason: a disconnected state with the radio off gives
        // not-connected. A null FrequencyAccepted passes, and the station key is compared only
        // when the state carries one.
        var reason = !state.Connected ? "not-connected"
            : !state.StationEnabled ? "station-disabled"
            : !state.RadioOn ? "radio-off"
            : state.FrequencyAccepted == false ? "frequency-rejected"
            : state.FrequencyKhz != state.StationFrequencyKhz ? "off-frequency"
            : state.StationKey is not null && !string.Equals(state.StationKey, stationKey, StringComparison.Ordinal) ? "station-mismatch"
            : !state.Audible ? "not-audible"
            : null;
        // Gain is clamped to 0..1 and pan to -1..1, so FinalGain 1.4 gives 1 and Pan -2 gives -1;
        // the non-audible states stay valid with zero gain and pan.
        return reason is null
            ? new EvaluatedState(true, true, "audible", state.Sequence, Math.Min(1, Math.Max(0, state.FinalGain)), Math.Min(1, Math.Max(-1, state.Pan)), null)
            : new EvaluatedState(false, true, reason, state.Sequence, 0, 0, null);
    }

    private static string StatusText(EvaluatedState state, ReceiverSnapshot snapshot)
    {
        // Connection comes first, then radio state: connected but inactive gives, for example,
        // "Standby - radio-off".
        if (!snapshot.Connected)
            return snapshot.StreamStatus == "reconnecting" ? "Reconnecting" : "Connecting";
        if (!state.RadioActive)
            return "Standby - " + state.Reason;
        return snapshot.AudioReady ? "Playing" : "Buffering";
    }

    private static string? NowPlaying(ReceiverSnapshot snapshot)
    {
        // Blank parts are dropped: artist and title give "A - T", only a title gives the title,
        // and neither gives null.
        var parts = new[] { snapshot.Artist, snapshot.Title }.Where(part => !string.IsNullOrWhiteSpace(part)).ToArray();
        return parts.Length == 0 ? null : string.Join(" - ", parts);
    }

    /// <summary>
    /// The policy the game mods read; the Project Zomboid state echoes its station_key, revision and
    /// source back.
    /// </summary>
    private static void WriteStationPolicy(GatewayConfiguration configuration, BridgePaths paths)
    {
        // A frequency of 0 is written as null, and revision is the current Unix time in ms, so
        // each configuration load publishes a new revision.
        var policy = new
        {
            schema = 1,
            station_key = configuration.StationKey,
            frequency_khz = configuration.FrequencyKhz == 0 ? (long?)null : configuration.FrequencyKhz,
            revision = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            source = "receiver-config"
        };
        AtomicJsonFile.Write(paths.PolicyPath, policy);
        // The same policy goes to both games' paths; if either write throws, the pass fails as a
        // configuration error.
        AtomicJsonFile.Write(AppPaths.DayZPolicyPath, policy);
    }

    private void SetUiState(ReceiverUiState state)
    {
        lock (_sync)
        {
            _uiState = state;
        }
    }

    private static void DisposeReceiver(LivePcmReceiver receiver)
    {
        try
        {
            receiver.Dispose();
        }
        catch (Exception error)
        {
            // Errors while stopping are logged and not rethrown, so the worker loop keeps running.
            AppLogger.Warning("Receiver stop warning: " + error.Message);
        }
    }
}
