/*
 * Describes the outcome of an update check and the JSON update manifest it may carry.
 * System.Text.Json fills the manifest through its snake_case property names. Validate must then
 * succeed before Version or InstallerUri are read, because only a successful Validate sets them,
 * and it also rewrites InstallerSha256 into lowercase.
 */
using System.IO;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace LanmeFen.CryoRadio;

internal enum UpdateCheckStatus
{
    UpToDate,
    Available,
    Skipped,
    Error
}

internal sealed record UpdateCheckResult(
    UpdateCheckStatus Status,
    ReceiverUpdateManifest? Manifest,
    string Message);

internal sealed class ReceiverUpdateManifest
{
    [JsonPropertyName("schema")]
    public int Schema { get; set; }

    [JsonPropertyName("product")]
    public string? Product { get; set; }

    [JsonPropertyName("platform")]
    public string? Platform { get; set; }

    [JsonPropertyName("version")]
    public string? VersionText { get; set; }

    [JsonPropertyName("build_label")]
    public string? BuildLabel { get; set; }

    [JsonPropertyName("build_revision")]
    public int BuildRevision { get; set; }

    [JsonPropertyName("installer_uri")]
    public string? InstallerUriText { get; set; }

    [JsonPropertyName("installer_sha256")]
    public string? InstallerSha256 { get; set; }

    [JsonPropertyName("installer_bytes")]
    public long InstallerBytes { get; set; }

    [JsonPropertyName("release_notes")]
    public string? ReleaseNotes { get; set; }

    [JsonIgnore]
    public Version? Version { get; private set; }

    [JsonIgnore]
    public Uri? InstallerUri { get; private set; }

    /// <summary>
    /// Throws InvalidDataException at the first failed check; derived properties are assigned only
    /// at the end, so a failing call leaves them unset.
    /// </summary>
    internal void Validate()
    {
        if (Schema != 1 ||
            !string.Equals(Product, "CryoRadio Receiver", StringComparison.Ordinal) ||
            !string.Equals(Platform, "windows-x64", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Unsupported Receiver update manifest.");
        }

        // Version.TryParse needs at least major.minor: "1.4" or "1.4.2" pass, "1" fails.
        if (!System.Version.TryParse(VersionText, out var version) || version.Major < 0 || version.Minor < 0)
            throw new InvalidDataException("Update manifest version is invalid.");

        if (BuildRevision < 0)
            throw new InvalidDataException("Update manifest build revision is invalid.");

        // Only absolute https links to the single fixed host pass; the host comparison ignores
        // case.
        if (!Uri.TryCreate(InstallerUriText, UriKind.Absolute, out var installerUri) ||
            !string.Equals(installerUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(installerUri.Host, "downloads.example", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Update installer URI is invalid.");
        }

        // Normalizes before matching, so " AB12…" becomes "ab12…"; the pattern then needs exactly
        // 64 hex digits.
        InstallerSha256 = InstallerSha256?.Trim().ToLowerInvariant();
        if (!Regex.IsMatch(InstallerSha256 ?? string.Empty, "^[a-f0-9]{64}$"))
            throw new InvalidDataException("Update installer SHA-256 is invalid.");

        // The upper bound is 250 × 1024 × 1024 bytes (250 MiB); zero is allowed.
        if (InstallerBytes < 0 || InstallerBytes > 262_144_000)
            throw new InvalidDataException("Update installer size is invalid.");

        // Length counts UTF-16 code units; null or empty notes pass.
        if (!string.IsNullOrEmpty(ReleaseNotes) && ReleaseNotes.Length > 4000)
            throw new InvalidDataException("Update release notes are too long.");

        Version = version;
        InstallerUri = installerUri;
    }
}
