/*
 * Fixes where the receiver keeps its own files and where it swaps files with the game's
 * per-profile Lua folder, writes JSON by replacing whole files, and parses the bridge state
 * document into an immutable BridgeState. AppPaths resolves fixed locations from the user profile
 * and local application data folders, and BridgePaths derives a per-profile file set after
 * validating the profile name. EvaluatedState is the result shape that state evaluators hand back.
 */
using System.Text.RegularExpressions;

namespace LanmeFen.CryoRadio;

/// <summary>
/// Each value is computed once when the type is first used.
/// </summary>
internal static class AppPaths
{
    internal static string UserProfile { get; } = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    internal static string LocalAppRoot { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanmeFen", "CryoRadio");
    internal static string LogDirectory { get; } = Path.Combine(LocalAppRoot, "logs");
    internal static string PrimaryConfigPath { get; } = Path.Combine(LocalAppRoot, "receiver-config.json");
    internal static string UpdateDirectory { get; } = Path.Combine(LocalAppRoot, "updates");
    internal static string UpdateStatePath { get; } = Path.Combine(LocalAppRoot, "update-state-v1.json");
    internal static string PendingUpdatePath { get; } = Path.Combine(UpdateDirectory, "pending-update-v1.json");
    internal static string DayZCryoRadioDirectory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DayZ", "CryoRadio");
    internal static string DayZPolicyPath { get; } = Path.Combine(DayZCryoRadioDirectory, "station_policy_v1.json");
    internal static string ExecutableConfigPath { get; } = Path.Combine(AppContext.BaseDirectory, "receiver-config.json");
    internal static string LegacyProofConfigPath { get; } = Path.Combine(UserProfile, "Zomboid", "CryoRadio", "PublicGateway", "receiver-public-gateway-r1.json");
    internal static string PersistentInstallMarkerPath { get; } = Path.Combine(UserProfile, "Zomboid", "Lua", "CryoRadio", "receiver_install_v1.json");

    /// <summary>
    /// CreateDirectory also makes missing parents and does nothing for folders that exist, so
    /// repeated calls are harmless.
    /// </summary>
    internal static void EnsureBaseDirectories()
    {
        Directory.CreateDirectory(LocalAppRoot);
        Directory.CreateDirectory(LogDirectory);
        Directory.CreateDirectory(UpdateDirectory);
    }
}

internal sealed class BridgePaths
{
    internal BridgePaths(string profile)
    {
        // The pattern allows only 1 to 64 ASCII letters, digits, underscores and hyphens, so a
        // profile can hold no separator or dot and every path below stays directly under the Lua
        // folder; "Cryo_Radio-2" passes, "../x" throws.
        if (string.IsNullOrWhiteSpace(profile) || !Regex.IsMatch(profile, "^[A-Za-z0-9_-]{1,64}$"))
        {
            throw new InvalidDataException("Bridge profile is invalid.");
        }

        Profile = profile;
        DirectoryPath = Path.Combine(AppPaths.UserProfile, "Zomboid", "Lua", profile);
        StatePath = Path.Combine(DirectoryPath, "receiver_state_v1.txt");
        LegacyStatePath = Path.Combine(DirectoryPath, "receiver_state_v1.json");
        StatusPath = Path.Combine(DirectoryPath, "receiver_status_v1.json");
        PolicyPath = Path.Combine(DirectoryPath, "station_policy_v1.json");
        InstallMarkerPath = Path.Combine(DirectoryPath, "receiver_install_v1.json");
    }

    internal string Profile { get; }
    internal string DirectoryPath { get; }
    internal string StatePath { get; }
    internal string LegacyStatePath { get; }
    internal string StatusPath { get; }
    internal string PolicyPath { get; }
    internal string InstallMarkerPath { get; }
}

internal static class AtomicJsonFile
{
    /// <summary>
    /// A null naming policy keeps property names exactly as declared, and null-valued properties
    /// are left out.
    /// </summary>
    internal static readonly System.Text.Json.JsonSerializerOptions CompactOptions = new()
    {
        PropertyNamingPolicy = null,
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    internal static void Write(string path, object value)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(value, CompactOptions);
        WriteRaw(path, json);
    }

    /// <summary>
    /// The full text goes to path plus ".tmp" first and only then replaces the destination, so the
    /// target is never left half-written; a leftover .tmp is simply overwritten.
    /// </summary>
    internal static void WriteRaw(string path, string json)
    {
        var parent = Path.GetDirectoryName(path) ?? throw new InvalidOperationException("JSON destination has no parent directory.");
        Directory.CreateDirectory(parent);
        var tempPath = path + ".tmp";
        File.WriteAllText(tempPath, json, new System.Text.UTF8Encoding(false));
        File.Move(tempPath, path, overwrite: true);
    }
}

internal sealed class BridgeState
{
    internal int Protocol { get; init; }
    internal string SessionId { get; init; } = string.Empty;
    internal long Sequence { get; init; }
    internal long UpdatedAtMs { get; init; }
    internal bool Connected { get; init; }
    internal bool StationEnabled { get; init; }
    internal bool RadioOn { get; init; }
    internal bool Audible { get; init; }
    internal long StationFrequencyKhz { get; init; }
    internal long FrequencyKhz { get; init; }
    internal bool? FrequencyAccepted { get; init; }
    internal string? StationKey { get; init; }
    internal long? PolicyRevision { get; init; }
    internal string? PolicySource { get; init; }
    internal double FinalGain { get; init; }
    internal double Pan { get; init; }

    /// <summary>
    /// Malformed text throws JsonException, and a missing key or unknown protocol throws
    /// InvalidDataException; a key of the wrong JSON kind, such as "sequence": "5", passes Require
    /// but makes the typed getter throw InvalidOperationException.
    /// </summary>
    internal static BridgeState Parse(string raw)
    {
        // Every value is copied into plain fields before the using block disposes the document.
        using var document = System.Text.Json.JsonDocument.Parse(raw);
        var root = document.RootElement;
        Require(root, "protocol");
        Require(root, "session_id");
        Require(root, "sequence");
        Require(root, "updated_at_ms");
        Require(root, "connected");
        Require(root, "station_enabled");
        Require(root, "radio_on");
        Require(root, "audible");
        Require(root, "station_frequency_khz");
        Require(root, "frequency_khz");
        Require(root, "final_gain");
        Require(root, "pan");

        var protocol = root.GetProperty("protocol").GetInt32();
        // Protocols 1, 2 and 3 are read with the same field set.
        if (protocol is not (1 or 2 or 3)) throw new InvalidDataException($"Unsupported state protocol: {protocol}");
        // Optional keys become null only when absent; a JSON null makes GetBoolean or GetInt64
        // throw here, while station_key and policy_source just come back null.
        bool? frequencyAccepted = root.TryGetProperty("frequency_accepted", out var accepted) ? accepted.GetBoolean() : null;
        long? policyRevision = root.TryGetProperty("policy_revision", out var revision) ? revision.GetInt64() : null;
        return new BridgeState
        {
            Protocol = protocol,
            SessionId = root.GetProperty("session_id").GetString() ?? string.Empty,
            Sequence = root.GetProperty("sequence").GetInt64(),
            UpdatedAtMs = root.GetProperty("updated_at_ms").GetInt64(),
            Connected = root.GetProperty("connected").GetBoolean(),
            StationEnabled = root.GetProperty("station_enabled").GetBoolean(),
            RadioOn = root.GetProperty("radio_on").GetBoolean(),
            Audible = root.GetProperty("audible").GetBoolean(),
            StationFrequencyKhz = root.GetProperty("station_frequency_khz").GetInt64(),
            FrequencyKhz = root.GetProperty("frequency_khz").GetInt64(),
            FrequencyAccepted = frequencyAccepted,
            StationKey = root.TryGetProperty("station_key", out var key) ? key.GetString() : null,
            PolicyRevision = policyRevision,
            PolicySource = root.TryGetProperty("policy_source", out var source) ? source.GetString() : null,
            FinalGain = root.GetProperty("final_gain").GetDouble(),
            Pan = root.GetProperty("pan").GetDouble()
        };
    }

    private static void Require(System.Text.Json.JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out _))
        {
            throw new InvalidDataException("State property is missing: " + propertyName);
        }
    }
}

/// <summary>
/// Filled by DayZReceiverState.Evaluate: RadioActive mirrors the active flag, StateValid says the
/// file was read and passed checks, Reason is a short code such as "audible", Sequence is the last
/// parsed counter or -1, and Error carries a message only for failed reads.
/// </summary>
internal readonly record struct EvaluatedState(
    bool RadioActive,
    bool StateValid,
    string Reason,
    long Sequence,
    double Gain,
    double Pan,
    string? Error);
