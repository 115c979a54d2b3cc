/*
 * Reads the game-side JSON state file under local application data and turns it into either a
 * yes/no freshness check or a full EvaluatedState. DayZCryoRadioModGate only asks whether the file
 * was written this session within five seconds and carries the expected protocol, game tag and
 * sequence, returning false on any doubt. DayZReceiverState.Evaluate adds frequency and flag
 * checks, retries a failed read up to three times, and explains silence through its Reason code.
 * Both read through ReadSharedText so the writer can keep the file open.
 */
using System.Text;
using System.Text.Json;

namespace LanmeFen.CryoRadio;

internal static class DayZCryoRadioModGate
{
    /// <summary>
    /// With the skew limit, a write time from 5 s ahead to 5 s ago is accepted.
    /// </summary>
    private const long MaximumHeartbeatAgeMs = 5000;
    private const long MaximumFutureClockSkewMs = 5000;
    /// <summary>
    /// 256 * 1024 = 262,144 bytes; files outside 2 bytes to this size are rejected unparsed.
    /// </summary>
    private const long MaximumStateBytes = 256 * 1024;

    private static string StatePath
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DayZ",
                "CryoRadio",
                "receiver_state_v1.json"
            );
        }
    }

    /// <summary>
    /// sessionStartedUtc must be UTC, since DateTime comparison ignores Kind; a file written before
    /// it counts as left from an earlier run. A file written after session start and 3,000 ms ago
    /// passes on to the JSON checks; 6,000 ms ago returns false.
    /// </summary>
    internal static bool HasFreshCryoRadioHeartbeat(DateTime sessionStartedUtc)
    {
        try
        {
            if (!File.Exists(StatePath))
            {
                return false;
            }

            var info = new FileInfo(StatePath);

            if (info.Length < 2 || info.Length > MaximumStateBytes)
            {
                return false;
            }

            var modifiedUtc = info.LastWriteTimeUtc;

            if (modifiedUtc < sessionStartedUtc)
            {
                return false;
            }

            var ageMs = (DateTime.UtcNow - modifiedUtc).TotalMilliseconds;

            if (
                ageMs < -MaximumFutureClockSkewMs ||
                ageMs > MaximumHeartbeatAgeMs
            )
            {
                return false;
            }

            using var document = JsonDocument.Parse(
                DayZReceiverState.ReadSharedText(StatePath)
            );

            var root = document.RootElement;

            // GetInt32, GetString and GetInt64 throw on a wrong JSON kind, which the catch turns
            // into false, so "protocolVersion": "1" fails.
            if (
                !root.TryGetProperty(
                    "protocolVersion",
                    out var protocolVersion
                ) ||
                protocolVersion.GetInt32() != 1
            )
            {
                return false;
            }

            if (
                !root.TryGetProperty("game", out var game) ||
                !string.Equals(
                    game.GetString(),
                    "dayz",
                    StringComparison.OrdinalIgnoreCase
                )
            )
            {
                return false;
            }

            if (
                !root.TryGetProperty("sequence", out var sequence) ||
                sequence.GetInt64() < 0
            )
            {
                return false;
            }

            // updatedAtMs only has to exist; its value is never read.
            if (!root.TryGetProperty("updatedAtMs", out _))
            {
                return false;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }
}

internal static class DayZReceiverState
{
    internal static string StatePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DayZ",
        "CryoRadio",
        "receiver_state_v1.json"
    );

    private const int SupportedProtocol = 1;
    private const long CryoRadioFrequencyKhz = 107_400;
    private const long MaximumStateBytes = 64 * 1024;
    private const long StaleAfterMs = 5_000;
    private const int ReadAttempts = 3;

    /// <summary>
    /// A missing file or a stale one returns at once without retry; each thrown check in the loop,
    /// including a file that vanishes or a future timestamp, is retried after 20 ms, and the third
    /// failure becomes a dayz-invalid-state result with the last exception's message.
    /// </summary>
    internal static EvaluatedState Evaluate()
    {
        // Stays -1 until a read gets past the sequence check and keeps its last value across
        // retries: if each attempt reads sequence 42 and then fails on cryoRadioActive "yes", the
        // invalid result still reports 42.
        long sequence = -1;

        try
        {
            if (!File.Exists(StatePath))
                return new EvaluatedState(false, false, "dayz-state-file-missing", sequence, 0, 0, null);

            Exception? lastReadFailure = null;
            for (var attempt = 1; attempt <= ReadAttempts; attempt++)
            {
                try
                {
                    var info = new FileInfo(StatePath);
                    if (info.Length < 2 || info.Length > MaximumStateBytes)
                        throw new InvalidDataException($"DayZ state file size is invalid: {info.Length} bytes.");

                    var ageMs = (DateTime.UtcNow - info.LastWriteTimeUtc).TotalMilliseconds;
                    if (ageMs < -5_000)
                        throw new InvalidDataException($"DayZ state file timestamp is unexpectedly in the future: {ageMs:F0}ms.");
                    // A file last written 6,200 ms ago gives reason "dayz-state-stale-6200ms" with
                    // StateValid false.
                    if (ageMs > StaleAfterMs)
                        return new EvaluatedState(false, false, $"dayz-state-stale-{ageMs:F0}ms", sequence, 0, 0, null);

                    using var document = JsonDocument.Parse(ReadSharedText(StatePath));
                    var root = document.RootElement;
                    Require(root, "protocolVersion");
                    Require(root, "stationFrequencyKhz");
                    Require(root, "game");
                    Require(root, "sequence");
                    Require(root, "updatedAtMs");
                    Require(root, "cryoRadioActive");

                    var protocol = root.GetProperty("protocolVersion").GetInt32();
                    if (protocol != SupportedProtocol)
                        throw new InvalidDataException($"Unsupported DayZ state protocol: {protocol}");
                    var game = root.GetProperty("game").GetString() ?? string.Empty;
                    if (!string.Equals(game, "dayz", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Unexpected DayZ state game identifier: " + game);
                    var frequency = root.GetProperty("stationFrequencyKhz").GetInt64();
                    if (frequency != CryoRadioFrequencyKhz)
                        throw new InvalidDataException($"Unexpected CryoRadio DayZ frequency: {frequency} kHz");
                    sequence = root.GetProperty("sequence").GetInt64();
                    if (sequence < 0)
                        throw new InvalidDataException($"DayZ state sequence is invalid: {sequence}");
                    var active = GetBooleanOrZeroOne(root.GetProperty("cryoRadioActive"), "cryoRadioActive");
                    // Gain and pan are read only when active; an inactive radio reports 0 for both
                    // and still counts as valid.
                    var gain = active ? GetOptionalClampedNumber(root, "finalGain", 1.0, 0.0, 1.0) : 0.0;
                    var pan = active ? GetOptionalClampedNumber(root, "pan", 0.0, -1.0, 1.0) : 0.0;
                    return active
                        ? new EvaluatedState(true, true, "audible", sequence, gain, pan, null)
                        : new EvaluatedState(false, true, "not-audible", sequence, 0, 0, null);
                }
                catch (Exception exception)
                {
                    lastReadFailure = exception;
                    if (attempt < ReadAttempts)
                        Thread.Sleep(20);
                }
            }
            throw new InvalidDataException($"DayZ state read failed after {ReadAttempts} attempts: {lastReadFailure?.Message}", lastReadFailure);
        }
        catch (Exception exception)
        {
            return new EvaluatedState(false, false, "dayz-invalid-state", sequence, 0, 0, exception.Message);
        }
    }

    /// <summary>
    /// Sharing ReadWrite and Delete lets the writer keep writing or replace the file while it is
    /// open here; the decoder throws on invalid UTF-8 instead of substituting, so a torn write
    /// becomes a failed attempt.
    /// </summary>
    internal static string ReadSharedText(string path)
    {
        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete
        );
        using var reader = new StreamReader(stream, new UTF8Encoding(false, true));
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Falls back when the key is absent, not a number, NaN or infinite, and otherwise clamps:
    /// finalGain 1.7 gives 1.0, pan -3 gives -1.0, and a string "0.5" gives the 1.0 fallback.
    /// </summary>
    private static double GetOptionalClampedNumber(
        JsonElement root,
        string propertyName,
        double fallback,
        double minimum,
        double maximum)
    {
        if (!root.TryGetProperty(propertyName, out var value) ||
            value.ValueKind != JsonValueKind.Number ||
            !value.TryGetDouble(out var number) ||
            double.IsNaN(number) ||
            double.IsInfinity(number))
        {
            return fallback;
        }
        return number < minimum ? minimum : number > maximum ? maximum : number;
    }

    /// <summary>
    /// Accepts true, false, 0 or 1; 2, 1.0 or "1" throws and fails the current attempt.
    /// </summary>
    private static bool GetBooleanOrZeroOne(JsonElement value, string propertyName)
    {
        if (value.ValueKind == JsonValueKind.True)
            return true;
        if (value.ValueKind == JsonValueKind.False)
            return false;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) && (number == 0 || number == 1))
            return number == 1;
        throw new InvalidDataException("DayZ state property " + propertyName + " must be boolean or 0/1.");
    }

    private static void Require(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out _))
            throw new InvalidDataException("DayZ state property is missing: " + propertyName);
    }
}
