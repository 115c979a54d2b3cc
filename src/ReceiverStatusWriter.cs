namespace LanmeFen.CryoRadio;

/// <summary>
/// Writes the receiver's status for the game mods. Only the display form of the stream address is
/// written, never the credential or the real stream URI.
/// </summary>
internal static class ReceiverStatusWriter
{
    private const string ReceiverVersion = "0.5.15-unified-pz-dayz-r22-signed-game-compatibility";

    internal static void Write(BridgePaths paths, GatewayConfiguration configuration, ReceiverSnapshot? snapshot, bool audible, bool radioActive, bool stateValid, string reason, long sequence, double gain, double pan, string? error, string status)
    {
        // Null members are left out, so the snapshot's values appear only when a snapshot is given.
        AtomicJsonFile.Write(paths.StatusPath, new
        {
            schema = 1,
            receiver_version = ReceiverVersion,
            updated_at_ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            status,
            audible,
            radio_active = radioActive,
            state_valid = stateValid,
            reason,
            sequence,
            gain,
            pan,
            error,
            station_key = configuration.StationKey,
            frequency_khz = configuration.FrequencyKhz,
            stream = configuration.StreamDisplayUri,
            connected = snapshot?.Connected,
            audio_ready = snapshot?.AudioReady,
            buffering = snapshot?.Buffering,
            stream_status = snapshot?.StreamStatus,
            artist = snapshot?.Artist,
            title = snapshot?.Title,
            licence_source = snapshot?.LicenceSource,
            transport = snapshot?.Transport,
            last_error = snapshot?.LastError
        });
    }
}
