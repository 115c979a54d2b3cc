/*
 * Loads the receiver's gateway settings from JSON and checks them before use. Load takes the first
 * existing file from a fixed list of paths, deserializes it and calls Validate. Validate rejects
 * anything outside the accepted schema, profile, schemes, host and formats, then fills the Uri
 * properties. A configuration read from a fallback path is copied to the primary path. Finally,
 * the credential and URI texts are registered with the logger as secrets.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace LanmeFen.CryoRadio;

internal sealed class GatewayConfiguration
{
    [JsonPropertyName("schema")]
    public int Schema { get; set; }

    [JsonPropertyName("profile")]
    public string? Profile { get; set; }

    [JsonPropertyName("registry_uri")]
    public string? RegistryUriText { get; set; }

    [JsonPropertyName("stream_base_uri")]
    public string? StreamBaseUriText { get; set; }

    [JsonPropertyName("station_key")]
    public string? StationKey { get; set; }

    [JsonPropertyName("bridge_profile")]
    public string BridgeProfile { get; set; } = "CryoRadio";

    [JsonPropertyName("frequency_khz")]
    public long FrequencyKhz { get; set; }

    [JsonPropertyName("update_manifest_uri")]
    public string? UpdateManifestUriText { get; set; }

    /// <summary>
    /// The Uri properties are assigned only inside Validate, and Load always validates before
    /// returning, so Load never hands out an instance with them unset.
    /// </summary>
    [JsonIgnore]
    public Uri RegistryUri { get; private set; } = null!;

    [JsonIgnore]
    public Uri StreamBaseUri { get; private set; } = null!;

    [JsonIgnore]
    public Uri StreamUri { get; private set; } = null!;
    [JsonIgnore]
    public Uri? UpdateManifestUri { get; private set; }
    /// <summary>
    /// Falls back to a built-in manifest address when none was configured.
    /// </summary>
    [JsonIgnore]
    public Uri EffectiveUpdateManifestUri =>
        UpdateManifestUri ?? new Uri(
            "https://radio-gateway.example/cryoradio/receiver/update-manifest-v1.json");

    /// <summary>
    /// Fixed prefix with a redacted segment, followed by the station key; it carries no credential.
    /// </summary>
    [JsonIgnore]
    public string StreamDisplayUri => "wss://radio-gateway.example/cryoradio/stream/[REDACTED]/" +
                                      StationKey;

    internal static GatewayConfiguration Load()
    {
        AppPaths.EnsureBaseDirectories();
        // The primary path wins over the executable-side and legacy paths; if none exists,
        // FileNotFoundException is thrown.
        var source = new[]
            {
                AppPaths.PrimaryConfigPath,
                AppPaths.ExecutableConfigPath,
                AppPaths.LegacyProofConfigPath
            }.FirstOrDefault(path => File.Exists(path))
            ?? throw new FileNotFoundException(
                "CryoRadio Receiver configuration is not installed.");

        var raw = File.ReadAllText(source);
        // A literal JSON null deserializes to null and is rejected here.
        var configuration = JsonSerializer.Deserialize<GatewayConfiguration>(raw)
                            ?? throw new InvalidDataException(
                                "Receiver configuration is empty.");
        configuration.Validate();

        // Migration copies the raw text rather than a re-serialized object, and a failure only
        // logs a warning.
        if (!string.Equals(
                source,
                AppPaths.PrimaryConfigPath,
                StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                AtomicJsonFile.WriteRaw(AppPaths.PrimaryConfigPath, raw);
                AppLogger.Info(
                    "Receiver configuration migrated into the per-user "
                    + "application directory.");
            }
            catch (Exception error)
            {
                AppLogger.Warning("Configuration migration was skipped: "
                           + error.Message);
            }
        }

        // The credential is the last path segment of the registry URI; the two configured texts
        // and the composed stream URI are masked as well.
        AppLogger.AddSecret(
            ExtractCredential(configuration.RegistryUri.AbsolutePath));
        AppLogger.AddSecret(configuration.RegistryUriText);
        AppLogger.AddSecret(configuration.StreamBaseUriText);
        AppLogger.AddSecret(configuration.StreamUri.AbsoluteUri);
        return configuration;
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failure throws InvalidDataException. The Uri
    /// properties are assigned only after every required check passes.
    /// </summary>
    private void Validate()
    {
        if (Schema != 1
            || !string.Equals(
                Profile,
                "cryoradio-public-gateway-r1",
                StringComparison.Ordinal))
            throw new InvalidDataException(
                "Unsupported CryoRadio Receiver configuration.");
        if (!Uri.TryCreate(
                RegistryUriText,
                UriKind.Absolute,
                out var registryUri)
            || !Uri.TryCreate(
                StreamBaseUriText,
                UriKind.Absolute,
                out var streamBaseUri))
            throw new InvalidDataException("Receiver gateway URI is invalid.");
        if (!string.Equals(
                registryUri.Scheme,
                Uri.UriSchemeHttps,
                StringComparison.OrdinalIgnoreCase)
            || !string.Equals(
                streamBaseUri.Scheme,
                "wss",
                StringComparison.OrdinalIgnoreCase)
            || !string.Equals(
                registryUri.Host,
                "radio-gateway.example",
                StringComparison.OrdinalIgnoreCase)
            || !string.Equals(
                streamBaseUri.Host,
                "radio-gateway.example",
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                "Receiver gateway must use radio-gateway.example HTTPS/WSS.");

        // Both URIs must end in the same credential segment of exactly 43 characters drawn from
        // letters, digits, underscore and hyphen.
        var registryCredential = ExtractCredential(registryUri.AbsolutePath);
        var streamCredential = ExtractCredential(streamBaseUri.AbsolutePath);
        if (!string.Equals(registryCredential, streamCredential, StringComparison.Ordinal)
            || !Regex.IsMatch(registryCredential, "^[A-Za-z0-9_-]{43}$"))
            throw new InvalidDataException("Receiver gateway credentials are invalid.");
        // Station key is 2 to 64 characters of lowercase letters, digits and hyphens, and must not
        // start with a hyphen.
        if (string.IsNullOrWhiteSpace(StationKey)
            || !Regex.IsMatch(StationKey, "^[a-z0-9][a-z0-9-]{1,63}$"))
            throw new InvalidDataException("Receiver station key is invalid.");
        // Zero means unset. Otherwise it must be 88000-108000 in steps of 100, so 101300 passes
        // and 101250 fails.
        if (FrequencyKhz != 0
            && (FrequencyKhz < 88000 || FrequencyKhz > 108000
                                     || FrequencyKhz % 100 != 0))
            throw new InvalidDataException("Receiver station frequency is invalid.");
        // A blank bridge profile, even one set explicitly in the JSON, reverts to the default.
        if (string.IsNullOrWhiteSpace(BridgeProfile))
            BridgeProfile = "CryoRadio";

        RegistryUri = registryUri;
        StreamBaseUri = streamBaseUri;
        // A trailing slash on the base is trimmed, so exactly one slash separates it from the key:
        // base path /a/b/c/ and key alpha give /a/b/c/alpha.
        StreamUri = new Uri(streamBaseUri.AbsoluteUri.TrimEnd('/') + "/" +
                            StationKey);
        // The update manifest is optional; if given, it must be absolute HTTPS on the same host as
        // the gateway.
        if (!string.IsNullOrWhiteSpace(UpdateManifestUriText))
        {
            if (!Uri.TryCreate(UpdateManifestUriText, UriKind.Absolute,
                    out var updateManifestUri)
                || !string.Equals(updateManifestUri.Scheme, Uri.UriSchemeHttps,
                    StringComparison.OrdinalIgnoreCase)
                || !string.Equals(updateManifestUri.Host, "radio-gateway.example",
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "Receiver update manifest URI is invalid.");
            UpdateManifestUri = updateManifestUri;
        }
    }

    /// <summary>
    /// Needs at least three non-empty path segments and returns the last one: /a/b/c gives c, while
    /// /a/c throws.
    /// </summary>
    private static string ExtractCredential(string absolutePath)
    {
        var segments = absolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length < 3)
            throw new InvalidDataException("Receiver gateway credential path is invalid.");
        return segments[^1];
    }
}
