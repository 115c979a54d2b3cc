using System.Text.Json;
using Xunit;

namespace LanmeFen.CryoRadio.Tests;

/// <summary>
/// The collection gives this class the running gateway and its installed configuration, even though
/// no constructor takes the fixture.
/// </summary>
[Collection("gateway")]
public sealed class ReceiverControllerTests
{
    /// <summary>
    /// Sequence is fixed at 7 and station_frequency_khz at 107400; accepted and stationKey go in as
    /// raw JSON text, so a case can pass false, null or another quoted key.
    /// </summary>
    private static string StateJson(bool radioOn = true, bool connected = true, bool stationEnabled = true, bool audible = true, long frequency = 107400, string accepted = "true", string stationKey = "\"cryoradio-public\"", double gain = 0.5, double pan = 0.25) =>
        $$"""{"protocol":3,"session_id":"s","sequence":7,"updated_at_ms":1,"connected":{{Json(connected)}},"station_enabled":{{Json(stationEnabled)}},"radio_on":{{Json(radioOn)}},"audible":{{Json(audible)}},"station_frequency_khz":107400,"frequency_khz":{{frequency}},"frequency_accepted":{{accepted}},"station_key":{{stationKey}},"final_gain":{{gain}},"pan":{{pan}}}""";

    private static string Json(bool value) => value ? "true" : "false";

    [Fact]
    public async Task PlaysTheGatewayStreamAtTheGainTheGameAsksForAndFollowsTheRadio()
    {
        var audioPath = Path.Combine(Path.GetTempPath(), "cryoradio-audio-" + Guid.NewGuid().ToString("N") + ".raw");
        Environment.SetEnvironmentVariable("CRYORADIO_AUDIO_OUT", audioPath);
        var paths = new BridgePaths("CryoRadio");
        Directory.CreateDirectory(paths.DirectoryPath);
        var radioOn = true;
        using var writing = new CancellationTokenSource();
        // The lambda reads radioOn through Volatile so that the writer task sees the later change
        // made on the test's thread.
        var game = WriteStateLikeTheGame(paths, () => StateJson(radioOn: Volatile.Read(ref radioOn)), writing.Token);
        var controller = new ReceiverController();
        try
        {
            controller.Start();
            await WaitFor(() => controller.UiState.Status == "Playing");
            Assert.Equal("Test Artist - Test Title", controller.UiState.NowPlaying);
            await WaitFor(() => ReadStatus(paths)?.GetProperty("audible").GetBoolean() == true);
            var status = ReadStatus(paths)!.Value;
            Assert.Equal(0.5, status.GetProperty("gain").GetDouble());
            Assert.Equal("opus", status.GetProperty("transport").GetString());
            Assert.DoesNotContain(GatewayFixture.Credential, File.ReadAllText(paths.StatusPath));
            Assert.Equal("cryoradio-public", JsonDocument.Parse(File.ReadAllText(paths.PolicyPath)).RootElement.GetProperty("station_key").GetString());

            // The tone is sent at half of full scale (16384): gain 0.5 leaves about 8192 on the right
            // and pan 0.25 three quarters of that on the left.
            await Task.Delay(500);
            // Peaks covers the last 0.4 s written after 500 ms more playback; the ranges allow
            // about 7 % around 8192 on the right and around 6144 on the left.
            var (left, right) = Peaks(audioPath, seconds: 0.4);
            Assert.InRange(right, 7600, 8800);
            Assert.InRange(left, 5700, 6600);

            // From the next state write on radio_on is false, and both the UI and the status file
            // must then report radio-off.
            Volatile.Write(ref radioOn, false);
            await WaitFor(() => controller.UiState.Status == "Standby - radio-off");
            await WaitFor(() => ReadStatus(paths)?.GetProperty("reason").GetString() == "radio-off");
            Assert.False(ReadStatus(paths)!.Value.GetProperty("audible").GetBoolean());
        }
        finally
        {
            // The writer is stopped and awaited before the controller is disposed, so no state
            // file is written while the controller shuts down.
            writing.Cancel();
            await game;
            await controller.DisposeAsync();
        }
    }

    [Fact]
    public async Task RestartOpensANewStreamConnectionAndPlaysAgain()
    {
        AppLogger.Initialise("restart-test.log");
        var log = Path.Combine(AppPaths.LogDirectory, "restart-test.log");
        int Connections() => File.ReadAllLines(log).Count(line => line.Contains("Receiving wss://"));
        var paths = new BridgePaths("CryoRadio");
        Directory.CreateDirectory(paths.DirectoryPath);
        using var writing = new CancellationTokenSource();
        var game = WriteStateLikeTheGame(paths, () => StateJson(), writing.Token);
        var controller = new ReceiverController();
        try
        {
            controller.Start();
            await WaitFor(() => controller.UiState.Status == "Playing");
            Assert.Equal(1, Connections());

            controller.RequestRestart();
            // Waiting for the second connection first means that the Playing check after it cannot
            // be met by the status left from before the restart.
            await WaitFor(() => Connections() == 2);
            await WaitFor(() => controller.UiState.Status == "Playing");
        }
        finally
        {
            writing.Cancel();
            await game;
            await controller.DisposeAsync();
        }
    }

    [Fact]
    public void LoadsAConfigurationTunedToAnOddTenthFrequency()
    {
        var installed = File.ReadAllText(AppPaths.PrimaryConfigPath);
        try
        {
            // Replace can only hit frequency_khz, since the port is at most 65535 and the
            // credential never holds 107400; finally puts the installed file back for the other
            // tests.
            File.WriteAllText(AppPaths.PrimaryConfigPath, installed.Replace("107400", "101300"));
            Assert.Equal(101300, GatewayConfiguration.Load().FrequencyKhz);
        }
        finally
        {
            File.WriteAllText(AppPaths.PrimaryConfigPath, installed);
        }
    }

    /// <summary>
    /// Columns are the state JSON (null means no file), the legacy path, an aged file, the expected
    /// reason, StateValid, gain and pan. Each case changes one field of a valid state. Out-of-range
    /// values are clamped: gain 1.7 gives 1, pan -3 gives -1, gain -0.2 gives 0 and pan 4 gives 1.
    /// A null station key in the legacy file still counts as audible.
    /// </summary>
    public static TheoryData<string?, bool, bool, string, bool, double, double> BridgeStates => new()
    {
        { null, false, false, "state-file-missing", false, 0, 0 },
        { StateJson(), false, true, "state-stale", false, 0, 0 },
        { "{\"protocol\":3}", false, false, "invalid-state", false, 0, 0 },
        { StateJson(connected: false), false, false, "not-connected", true, 0, 0 },
        { StateJson(stationEnabled: false), false, false, "station-disabled", true, 0, 0 },
        { StateJson(radioOn: false), false, false, "radio-off", true, 0, 0 },
        { StateJson(accepted: "false"), false, false, "frequency-rejected", true, 0, 0 },
        { StateJson(frequency: 101300), false, false, "off-frequency", true, 0, 0 },
        { StateJson(stationKey: "\"other-station\""), false, false, "station-mismatch", true, 0, 0 },
        { StateJson(audible: false), false, false, "not-audible", true, 0, 0 },
        { StateJson(gain: 1.7, pan: -3), false, false, "audible", true, 1, -1 },
        { StateJson(stationKey: "null", gain: -0.2, pan: 4), true, false, "audible", true, 0, 1 },
    };

    [Theory]
    [MemberData(nameof(BridgeStates))]
    public void EvaluatesTheProjectZomboidBridgeState(string? json, bool legacyFile, bool stale, string reason, bool stateValid, double gain, double pan)
    {
        // A profile of its own keeps these files apart from the CryoRadio files the controller
        // tests write, and both state files are deleted so nothing from an earlier case is read.
        var paths = new BridgePaths("EvaluationProfile");
        Directory.CreateDirectory(paths.DirectoryPath);
        File.Delete(paths.StatePath);
        File.Delete(paths.LegacyStatePath);
        if (json is not null)
        {
            var path = legacyFile ? paths.LegacyStatePath : paths.StatePath;
            File.WriteAllText(path, json);
            // A file last written 6 s ago is reported as state-stale with StateValid false, while
            // the freshly written files of the other cases are not.
            if (stale)
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(-6));
        }

        var state = ReceiverController.EvaluateBridgeState(paths, "cryoradio-public");

        Assert.Equal(reason, state.Reason);
        Assert.Equal(stateValid, state.StateValid);
        Assert.Equal(reason == "audible", state.RadioActive);
        Assert.Equal(gain, state.Gain);
        Assert.Equal(pan, state.Pan);
        Assert.Equal(stateValid ? 7 : -1, state.Sequence);
        Assert.Equal(reason == "invalid-state", state.Error is not null);
    }

    /// <summary>
    /// Rewrites the state every 200 ms until stop is cancelled; the delay does not take the token,
    /// so the task can need up to 200 ms to end.
    /// </summary>
    private static Task WriteStateLikeTheGame(BridgePaths paths, Func<string> state, CancellationToken stop) => Task.Run(async () =>
    {
        while (!stop.IsCancellationRequested)
        {
            File.WriteAllText(paths.StatePath, state());
            await Task.Delay(200);
        }
    });

    private static JsonElement? ReadStatus(BridgePaths paths)
    {
        try
        {
            // Clone gives an element that outlives the parsed document; an IOException, such as a
            // missing file, gives null so that WaitFor keeps polling.
            return JsonDocument.Parse(File.ReadAllText(paths.StatusPath)).RootElement.Clone();
        }
        catch (IOException)
        {
            return null;
        }
    }

    private static (int Left, int Right) Peaks(string path, double seconds)
    {
        var bytes = File.ReadAllBytes(path);
        // At 4 bytes per stereo frame, 192000 bytes are one second of 48000 frames, so 0.4 s is
        // 76800 bytes; the start is rounded down to a multiple of 4, so each step reads a left
        // sample and then a right one.
        var start = Math.Max(0, bytes.Length - (int)(seconds * 192000)) & ~3;
        int left = 0, right = 0;
        for (var i = start; i + 3 < bytes.Length; i += 4)
        {
            left = Math.Max(left, Math.Abs((int)BitConverter.ToInt16(bytes, i)));
            right = Math.Max(right, Math.Abs((int)BitConverter.ToInt16(bytes, i + 2)));
        }
        return (left, right);
    }

    internal static async Task WaitFor(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        // Polls every 100 ms and fails the test once the deadline (30 s by default) has passed
        // with the condition still false.
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the condition.");
            await Task.Delay(100);
        }
    }
}
