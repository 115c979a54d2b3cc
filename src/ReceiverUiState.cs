/*
 * Immutable snapshot of the receiver's displayed state, plus a fixed initial value.
 */
namespace LanmeFen.CryoRadio;

internal sealed record ReceiverUiState(
    string Status,
    string? NowPlaying,
    string? Error,
    bool Audible,
    bool Connected)
{
    /// <summary>
    /// Nothing playing, silent and disconnected until updated.
    /// </summary>
    internal static ReceiverUiState Starting { get; } = new(
        Status: "Starting",
        NowPlaying: null,
        Error: null,
        Audible: false,
        Connected: false);
}
