/*
 * Mutable set of public fields describing a receiver's state: connection and audio flags, current
 * stream and track metadata, last packet position and age, buffer depth, and running counters for
 * frames, drops, gaps, underruns and reconnects.
 */
namespace LanmeFen.CryoRadio;

public sealed class ReceiverSnapshot
{
    public bool Connected;
    public bool AudioReady;
    public bool Buffering;
    public string? StreamId;
    public string? StreamStatus;
    public string? TrackId;
    public string? Artist;
    public string? Title;
    public string? LicenceSource;
    public uint LastSequence;
    public long LastTimelineMs;
    public long LastPacketAgeMs;
    public int BufferedFrames;
    public long FramesReceived;
    public long FramesDropped;
    public long SequenceGaps;
    public long Underruns;
    public long Reconnects;
    public string? LastError;
    public string? Transport;
    public int TargetBitrate;
}
