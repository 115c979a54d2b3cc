/*
 * Plays a live stereo audio stream received over a WebSocket through the Windows waveOut API.
 * NetworkMain connects, reconnects with backoff and feeds each message to HandleText or
 * HandleBinary. HandleBinary turns each packet into one 3840-byte PCM frame, from raw PCM or
 * decoded Opus, and queues it. AudioMain keeps three native buffers cycling: each time the device
 * finishes one, QueueAudioBuffer takes the next frame (or silence) from GetNextFrame, applies the
 * gain and pan last set through SetOutput, and writes it back. Everything the two threads and
 * outside callers share sits behind `sync`, and Start must open the device before the network
 * thread begins.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Concentus;
using System.Text.Json;

namespace LanmeFen.CryoRadio;

public sealed class LivePcmReceiver : IDisposable
{
    private const int WaveMapper = -1;
    private const uint CallbackNull = 0;
    private const uint WaveHeaderDone = 0x00000001;

    private const int SampleRate = 48000;
    private const int Channels = 2;
    private const int BitsPerSample = 16;
    private const int FrameMilliseconds = 20;
    /// <summary>
    /// 3840 = 48000 samples/s × 0.020 s × 2 channels × 2 bytes. Queued frames, the silence frame
    /// and every native buffer all have this size.
    /// </summary>
    private const int FrameBytes = 3840;

    private const int PacketHeaderBytes = 32;
    private const int OpusProtocol = 2;
    /// <summary>
    /// 48000 × 0.020 s = 960 samples per channel in each 20 ms frame. The Opus decoder must return
    /// exactly this many.
    /// </summary>
    private const int SamplesPerFramePerChannel = 960;
    /// <summary>
    /// HandleBinary accepts Opus payloads from 1 to 1275 bytes.
    /// </summary>
    private const int MaximumOpusPayloadBytes = 1275;
    /// <summary>
    /// Reported bitrate for Opus when no hello message supplied a positive one.
    /// </summary>
    private const int TargetOpusBitrate = 320000;

    /// <summary>
    /// Three 20 ms buffers keep about 60 ms of audio queued in the device at any time.
    /// </summary>
    private const int BufferCount = 3;
    /// <summary>
    /// Frames needed before playback starts: 15 frames is 300 ms, and 12 frames after an underrun
    /// is 240 ms. Once the queue passes 50 frames (1 s), it is cut back to 20 frames (400 ms).
    /// </summary>
    private const int StartBufferFrames = 15;
    private const int ResumeBufferFrames = 12;
    private const int MaxQueueFrames = 50;
    private const int TargetQueueFrames = 20;
    /// <summary>
    /// If no packet arrives within 1000 ms, the stream counts as stale. GetNextFrame then plays
    /// silence and buffering starts again.
    /// </summary>
    private const int NetworkStaleMilliseconds = 1000;
    /// <summary>
    /// SetOutput must be called within this window or output is muted. The same value is the first
    /// reconnect delay.
    /// </summary>
    private const int ControlWatchdogMilliseconds = 500;

    /// <summary>
    /// Guards the frame queue, the stream status fields, the counters and the requested gain and
    /// pan. The network thread, the audio thread and callers of the public methods all use it.
    /// </summary>
    private readonly object sync = new();
    private readonly Queue<byte[]> frames = new();
    private readonly List<NativeBuffer> buffers = new();
    /// <summary>
    /// All zeros and shared by reference. This is safe to reuse because ApplyGainAndPan only writes
    /// into each buffer's Output, never into its input frame.
    /// </summary>
    private readonly byte[] silenceFrame = new byte[FrameBytes];
    /// <summary>
    /// Opus keeps state from one packet to the next, so the decoder is reset whenever the stream,
    /// the connection or the sequence breaks. Decoding and resets happen only on the network
    /// thread.
    /// </summary>
    private readonly IOpusDecoder opusDecoder = OpusCodecFactory.CreateDecoder(SampleRate, Channels);
    private Uri streamUri;
    private Thread networkThread;
    private Thread audioThread;
    private ClientWebSocket currentSocket;
    /// <summary>
    /// Read by both worker loops. Set only by Dispose or cleared by Start.
    /// </summary>
    private volatile bool stopping;
    /// <summary>
    /// Only AudioMain sets this. Start, SetOutput and Dispose surface it through ThrowIfFaulted.
    /// </summary>
    private Exception fatalError;

    /// <summary>
    /// Becomes non-zero when waveOutOpen succeeds. Start polls it to know the device is ready.
    /// </summary>
    private nint waveHandle = nint.Zero;
    private bool connected;
    /// <summary>
    /// Starts true so playback waits for the first full buffer.
    /// </summary>
    private bool buffering = true;
    /// <summary>
    /// Chooses the 12-frame resume threshold instead of the 15-frame start threshold.
    /// </summary>
    private bool resumingAfterUnderrun;
    private bool haveSequence;
    private uint lastSequence;
    private long lastTimelineMs;
    private long lastPacketTimestamp;
    private string streamId;
    private string streamStatus = "disconnected";
    private string trackId;
    private string artist;
    private string title;
    private string licenceSource;
    private string transport = "unknown";
    private long framesReceived;
    private long framesDropped;
    private long sequenceGaps;
    private long underruns;
    private long reconnects;
    private string lastError;
    private int targetBitrate;
    private double requestedGain;
    private double requestedPan;
    /// <summary>
    /// Refreshed by SetOutput. QueueAudioBuffer compares it against ControlWatchdogMilliseconds.
    /// </summary>
    private long lastControlTimestamp;

    /// <summary>
    /// Passed by reference to waveOutOpen. The field order follows the Windows WAVEFORMATEX
    /// structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WaveFormatEx
    {
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        public ushort cbSize;
    }

    /// <summary>
    /// Follows the Windows WAVEHDR layout. It lives in unmanaged memory because winmm keeps using
    /// the header pointer until playback finishes, and reads its dwFlags back to check for the done
    /// bit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WaveHeader
    {
        public nint lpData;
        public uint dwBufferLength;
        public uint dwBytesRecorded;
        public nint dwUser;
        public uint dwFlags;
        public uint dwLoops;
        public nint lpNext;
        public nint reserved;
    }

    /// <summary>
    /// One playback slot. Data and Header are unmanaged blocks that winmm reads. Output is the
    /// managed scratch area for the gain-adjusted frame. Prepared records whether the header must
    /// be unprepared before it is reused or freed.
    /// </summary>
    private sealed class NativeBuffer
    {
        public nint Data;
        public nint Header;
        public int ByteLength;
        public byte[] Output;
        public bool Prepared;
    }

    /// <summary>
    /// Each winmm call below returns 0 on success. CheckMm turns any other result into an
    /// exception.
    /// </summary>
    [DllImport("winmm.dll", SetLastError = true)]
    private static extern int waveOutOpen(
        out nint waveOut,
        int deviceId,
        ref WaveFormatEx format,
        nint callback,
        nint instance,
        uint flags);

    [DllImport("winmm.dll", SetLastError = true)]
    private static extern int waveOutPrepareHeader(
        nint waveOut,
        nint header,
        uint headerSize);

    [DllImport("winmm.dll", SetLastError = true)]
    private static extern int waveOutUnprepareHeader(
        nint waveOut,
        nint header,
        uint headerSize);

    [DllImport("winmm.dll", SetLastError = true)]
    private static extern int waveOutWrite(
        nint waveOut,
        nint header,
        uint headerSize);

    [DllImport("winmm.dll", SetLastError = true)]
    private static extern int waveOutReset(nint waveOut);

    [DllImport("winmm.dll", SetLastError = true)]
    private static extern int waveOutClose(nint waveOut);

    public void Start(string uri)
    {
        // A second call is ignored while the threads exist. Dispose is the only place that clears
        // them.
        if (networkThread != null || audioThread != null)
        {
            return;
        }

        streamUri = new Uri(uri);
        stopping = false;

        // The player's LanmeFen process can carry a large managed heap by
        // the time Play is pressed. Keep the receiver's more timing-critical
        // GC work responsive during native game startup.
        try
        {
            // Failure to switch the GC mode is ignored, and the receiver runs without it.
            System.Runtime.GCSettings.LatencyMode =
                System.Runtime.GCLatencyMode.SustainedLowLatency;
        }
        catch
        {
        }

        // Starting the watchdog clock here gives the caller 500 ms to send its first SetOutput.
        // Gain stays 0 until then either way.
        lastControlTimestamp = Stopwatch.GetTimestamp();

        // The audio thread starts first so the device is open before any network data arrives.
        audioThread = new Thread(AudioMain)
        {
            IsBackground = true,
            Name = "CryoRadio Live PCM Audio",
            Priority = ThreadPriority.Highest
        };
        audioThread.Start();

        const int waveReadyTimeoutMilliseconds = 5000;
        // Polls every 10 ms for up to 5000 ms. It stops early once the handle is set or AudioMain
        // has recorded a fault.
        for (
            var waited = 0;
            waveHandle == nint.Zero &&
            fatalError == null &&
            waited < waveReadyTimeoutMilliseconds;
            waited += 10)
        {
            Thread.Sleep(10);
        }

        // A waveOutOpen failure is rethrown here before the timeout message is considered.
        ThrowIfFaulted();
        if (waveHandle == nint.Zero)
        {
            throw new InvalidOperationException(
                "Audio engine did not initialise within five seconds.");
        }

        networkThread = new Thread(NetworkMain)
        {
            IsBackground = true,
            Name = "CryoRadio Live PCM Network",
            Priority = ThreadPriority.AboveNormal
        };
        networkThread.Start();
    }

    public void SetOutput(double gain, double pan)
    {
        // NaN or infinite input falls back to 0, which means silence for gain and centre for pan.
        if (double.IsNaN(gain) || double.IsInfinity(gain))
        {
            gain = 0;
        }
        if (double.IsNaN(pan) || double.IsInfinity(pan))
        {
            pan = 0;
        }

        gain = Clamp(gain, 0, 1);
        pan = Clamp(pan, -1, 1);
        // Each call also refreshes the watchdog, so the caller must keep calling at least every
        // 500 ms to stay audible.
        lock (sync)
        {
            requestedGain = gain;
            requestedPan = pan;
            lastControlTimestamp = Stopwatch.GetTimestamp();
        }
        // Passes an audio-thread failure back to the controlling loop.
        ThrowIfFaulted();
    }

    public ReceiverSnapshot GetSnapshot()
    {
        lock (sync)
        {
            // With no packet yet the age is long.MaxValue, so the snapshot reports not audible.
            var packetAge = lastPacketTimestamp == 0
                ? long.MaxValue
                : ElapsedMilliseconds(lastPacketTimestamp);
            // AudioReady needs three things at once: a connection, buffering finished, and a
            // packet within the last 1000 ms.
            var transportAudible = packetAge <= NetworkStaleMilliseconds;
            return new ReceiverSnapshot
            {
                Connected = connected,
                AudioReady = connected && !buffering && transportAudible,
                Buffering = buffering,
                StreamId = streamId,
                StreamStatus = streamStatus,
                TrackId = trackId,
                Artist = artist,
                Title = title,
                LicenceSource = licenceSource,
                LastSequence = lastSequence,
                LastTimelineMs = lastTimelineMs,
                LastPacketAgeMs = packetAge,
                BufferedFrames = frames.Count,
                FramesReceived = framesReceived,
                FramesDropped = framesDropped,
                SequenceGaps = sequenceGaps,
                Underruns = underruns,
                Reconnects = reconnects,
                LastError = lastError,
                Transport = transport,
                TargetBitrate = targetBitrate
            };
        }
    }

    public void ThrowIfFaulted()
    {
        if (fatalError != null)
        {
            throw new InvalidOperationException("Live receiver failed.", fatalError);
        }
    }

    private static double Clamp(double value, double minimum, double maximum)
    {
        if (value < minimum)
        {
            return minimum;
        }

        if (value > maximum)
        {
            return maximum;
        }

        return value;
    }

    /// <summary>
    /// Converts a Stopwatch tick difference to rounded milliseconds. For example, 5,000,000 ticks
    /// at a frequency of 10,000,000 gives 500.
    /// </summary>
    private static long ElapsedMilliseconds(long timestamp)
    {
        return (long)Math.Round(
            (Stopwatch.GetTimestamp() - timestamp) * 1000.0 /
            Stopwatch.Frequency);
    }

    /// <summary>
    /// Inside AudioMain the exception thrown here ends up in fatalError.
    /// </summary>
    private static void CheckMm(int result, string operation)
    {
        if (result != 0)
        {
            throw new InvalidOperationException(
                operation + " failed with winmm result " + result + ".");
        }
    }

    /// <summary>
    /// Runs until Dispose sets stopping, with one connection per pass. Any exception, including a
    /// bad packet from the handlers, ends the current connection and leads to a reconnect.
    /// </summary>
    private void NetworkMain()
    {
        // The delay after each lost connection doubles up to a cap: 500, 1000, 2000, 4000, then
        // 5000 ms. It returns to 500 ms after every successful connect.
        var backoff = ControlWatchdogMilliseconds;

        while (!stopping)
        {
            ClientWebSocket socket = null;
            try
            {
                socket = new ClientWebSocket();
                socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
                socket.Options.SetRequestHeader("X-CryoRadio-Receiver-Version", "0.5.15-unified-pz-dayz-r22-signed-game-compatibility");
                socket.Options.SetRequestHeader("X-CryoRadio-Receiver-Mode", "audible-only-v1");
                socket.Options.SetRequestHeader("X-CryoRadio-Receiver-Platform", "windows-x64");
                // Publishing the socket lets Dispose abort it and unblock a pending receive.
                lock (sync)
                {
                    currentSocket = socket;
                    streamStatus = "connecting";
                    lastError = null;
                }

                // The connect attempt is cancelled after 8 seconds, and that counts as a failed
                // attempt.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8)))
                {
                    socket.ConnectAsync(streamUri, cts.Token).GetAwaiter().GetResult();
                }

                lock (sync)
                {
                    connected = true;
                    streamStatus = "connected";
                    // Counts every successful connect, including the first one.
                    reconnects++;
                    lastError = null;
                }

                backoff = ControlWatchdogMilliseconds;
                ReceiveLoop(socket);
            }
            catch (Exception ex)
            {
                // Errors caused by Dispose aborting the socket are not recorded.
                if (!stopping)
                {
                    lock (sync)
                    {
                        lastError = ex.Message;
                        streamStatus = "reconnecting";
                    }
                }
            }
            finally
            {
                // Clears all per-connection playback state. GetNextFrame plays silence meanwhile,
                // the next connection buffers from scratch, and the Opus state does not carry over
                // to a new stream.
                lock (sync)
                {
                    if (currentSocket == socket)
                    {
                        currentSocket = null;
                    }
                    connected = false;
                    buffering = true;
                    haveSequence = false;
                    frames.Clear();
                    ResetOpusDecoder();
                    // Keeps the "reconnecting" status set by the catch block. A clean close shows
                    // "disconnected" instead.
                    if (!stopping && streamStatus != "reconnecting")
                    {
                        streamStatus = "disconnected";
                    }
                }
                if (socket != null)
                {
                    try { socket.Dispose(); } catch { }
                }
            }

            // The backoff sleep also follows a clean close from the server.
            if (!stopping)
            {
                Thread.Sleep(backoff);
                backoff = Math.Min(backoff * 2, 5000);
            }
        }
    }


    /// <summary>
    /// Reassembles fragmented messages from 8192-byte reads. The loop returns on a Close frame. The
    /// size check runs after each write, so messages up to 65536 bytes pass and anything larger
    /// throws and drops the connection.
    /// </summary>
    private void ReceiveLoop(ClientWebSocket socket)
    {
        var chunk = new byte[8192];

        // The receive has no cancellation token. Dispose unblocks it by aborting the socket.
        while (!stopping && socket.State == WebSocketState.Open)
        {
            using var ms = new MemoryStream();
            WebSocketReceiveResult result;

            do
            {
                result = socket.ReceiveAsync(
                    new ArraySegment<byte>(chunk),
                    CancellationToken.None).GetAwaiter().GetResult();

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return;
                }

                if (result.Count > 0)
                {
                    ms.Write(chunk, 0, result.Count);
                }

                if (ms.Length > 65536)
                {
                    throw new InvalidDataException("WebSocket message exceeded 65536 bytes.");
                }
            }
            while (!result.EndOfMessage);

            var message = ms.ToArray();
            if (result.MessageType == WebSocketMessageType.Binary)
            {
                HandleBinary(message);
            }
            else if (result.MessageType == WebSocketMessageType.Text)
            {
                HandleText(Encoding.UTF8.GetString(message));
            }
        }
    }

    /// <summary>
    /// Handles JSON control messages, chosen by their "type" field. Unknown types are ignored.
    /// Malformed JSON throws, which drops the connection.
    /// </summary>
    private void HandleText(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var type = GetString(root, "type");

        if (string.Equals(type, "hello", StringComparison.Ordinal))
        {
            var incomingStreamId = GetString(root, "stream_id");
            var status = GetString(root, "status");
            var incomingTransport = GetString(root, "transport");
            var incomingBitrate = GetInt(root, "target_bitrate");
            lock (sync)
            {
                // A hello with the same stream id keeps the queue. A different id empties it and
                // restarts buffering.
                if (!string.Equals(streamId, incomingStreamId, StringComparison.Ordinal))
                {
                    streamId = incomingStreamId;
                    frames.Clear();
                    buffering = true;
                    haveSequence = false;
                    ResetOpusDecoder();
                }

                // A missing transport becomes "unknown" and a missing status becomes "connected".
                // A missing target_bitrate becomes 0.
                transport = string.IsNullOrWhiteSpace(incomingTransport)
                    ? "unknown"
                    : incomingTransport;
                targetBitrate = incomingBitrate;
                streamStatus = string.IsNullOrWhiteSpace(status)
                    ? "connected"
                    : status;
            }
            return;
        }

        if (string.Equals(type, "stream_start", StringComparison.Ordinal))
        {
            lock (sync)
            {
                // Unlike hello, stream_start always resets the queue, even when the stream id is
                // unchanged.
                streamId = GetString(root, "stream_id");
                streamStatus = "streaming";
                frames.Clear();
                buffering = true;
                haveSequence = false;
                ResetOpusDecoder();
            }
            return;
        }

        if (string.Equals(type, "stream_reset", StringComparison.Ordinal))
        {
            lock (sync)
            {
                // Keeps the current stream id and only restarts playback state.
                streamStatus = "reset";
                frames.Clear();
                buffering = true;
                haveSequence = false;
                ResetOpusDecoder();
            }
            return;
        }

        if (string.Equals(type, "now_playing", StringComparison.Ordinal))
        {
            lock (sync)
            {
                // Replaces all four fields. Any field that is missing becomes null.
                trackId = GetString(root, "track_id");
                artist = GetString(root, "artist");
                title = GetString(root, "title");
                licenceSource = GetString(root, "licence_source");
                streamStatus = "streaming";
            }
        }
    }

    /// <summary>
    /// The header is 32 little-endian bytes. Bytes 0–3 hold the magic, 4–5 the protocol, 6–7 the
    /// header length, 8–11 the sequence, 12–19 the timeline in ms, 20–23 the sample rate, 24–25 the
    /// channel count, 26–27 a per-format field and 28–31 the payload length.
    /// </summary>
    private void HandleBinary(byte[] packet)
    {
        if (packet == null || packet.Length < PacketHeaderBytes)
        {
            throw new InvalidDataException("Audio packet is shorter than the CryoRadio header.");
        }

        var span = packet.AsSpan();
        var pcmMagic = span[..4].SequenceEqual("CRP1"u8);
        var opusMagic = span[..4].SequenceEqual("CRP2"u8);
        if (!pcmMagic && !opusMagic)
        {
            throw new InvalidDataException("Invalid packet magic.");
        }

        var protocol =
            BinaryPrimitives.ReadUInt16LittleEndian(span[4..6]);
        var headerLength =
            BinaryPrimitives.ReadUInt16LittleEndian(span[6..8]);
        var sequence =
            BinaryPrimitives.ReadUInt32LittleEndian(span[8..12]);
        var timelineMs =
            BinaryPrimitives.ReadInt64LittleEndian(span[12..20]);
        var sampleRate =
            BinaryPrimitives.ReadUInt32LittleEndian(span[20..24]);
        var channels =
            BinaryPrimitives.ReadUInt16LittleEndian(span[24..26]);
        // This field means bits per sample for PCM packets and frame length in ms for Opus
        // packets.
        var bytesPerSample =
            BinaryPrimitives.ReadUInt16LittleEndian(span[26..28]);
        var payloadBytes =
            BinaryPrimitives.ReadUInt32LittleEndian(span[28..32]);

        // The total length must match exactly. For example, a PCM packet must be 32 + 3840 = 3872
        // bytes. The int-plus-uint sum is computed as long, so a large payload length cannot wrap
        // here.
        if (headerLength != PacketHeaderBytes ||
            sampleRate != SampleRate ||
            channels != Channels ||
            payloadBytes > int.MaxValue ||
            packet.Length != PacketHeaderBytes + payloadBytes)
        {
            throw new InvalidDataException("Unexpected CryoRadio audio packet format.");
        }

        var gapReset = false;
        lock (sync)
        {
            // Any sequence other than the previous one plus 1, including a repeat, counts as a
            // gap. The queue empties and buffering restarts, but this packet is still kept as the
            // first frame of the new buffer. The first packet after a reset skips the check.
            if (haveSequence)
            {
                var expected = lastSequence + 1;
                if (sequence != expected)
                {
                    sequenceGaps++;
                    frames.Clear();
                    buffering = true;
                    gapReset = true;
                }
            }
        }

        // Opus carries prediction state between packets.  If the network
        // skipped a packet, the next packet cannot be decoded by continuing
        // the previous state.  Dropping the WebSocket stream is already a
        // reconnect boundary, so rebuild the decoder and require the normal
        // ready buffer before unmuting.
        if (gapReset && opusMagic)
        {
            ResetOpusDecoder();
        }

        byte[] pcmFrame;
        if (pcmMagic)
        {
            // PCM needs protocol 1, 16 bits per sample and exactly one 3840-byte frame.
            if (protocol != 1 || bytesPerSample != BitsPerSample || payloadBytes != FrameBytes)
            {
                throw new InvalidDataException("Unexpected PCM packet format.");
            }
            pcmFrame = packet.AsSpan(PacketHeaderBytes, FrameBytes).ToArray();
            lock (sync)
            {
                transport = "pcm_s16le";
                // 48000 × 2 × 16 = 1,536,000 bits per second.
                targetBitrate = SampleRate * Channels * BitsPerSample;
            }
        }
        else
        {
            if (protocol != OpusProtocol ||
                bytesPerSample != FrameMilliseconds ||
                payloadBytes < 1 ||
                payloadBytes > MaximumOpusPayloadBytes)
            {
                throw new InvalidDataException("Unexpected Opus packet format.");
            }

            var payload = span.Slice(PacketHeaderBytes, checked((int)payloadBytes));
            // Interleaved output buffer: 960 samples × 2 channels = 1920 shorts.
            var pcm = new short[SamplesPerFramePerChannel * Channels];
            var decodedSamples =
                opusDecoder.Decode(payload, pcm.AsSpan(), SamplesPerFramePerChannel, false);
            if (decodedSamples != SamplesPerFramePerChannel)
            {
                throw new InvalidDataException(
                    "Unexpected Opus decoded frame length: " + decodedSamples + ".");
            }

            pcmFrame = new byte[FrameBytes];
            // Copies the shorts' in-memory bytes. On a little-endian machine this gives the s16le
            // layout that ApplyGainAndPan reads.
            Buffer.BlockCopy(pcm, 0, pcmFrame, 0, FrameBytes);
            lock (sync)
            {
                transport = "opus";
                // A positive bitrate from hello is kept. PCM packets, by contrast, overwrite the
                // bitrate on every packet.
                if (targetBitrate <= 0)
                {
                    targetBitrate = TargetOpusBitrate;
                }
            }
        }
        lock (sync)
        {
            haveSequence = true;
            lastSequence = sequence;
            lastTimelineMs = timelineMs;
            lastPacketTimestamp = Stopwatch.GetTimestamp();
            framesReceived++;
            frames.Enqueue(pcmFrame);

            // The oldest frames are dropped first. For example, 51 queued frames lose 31, leaving
            // 20.
            if (frames.Count > MaxQueueFrames)
            {
                // Keep a short live tail while respecting fresh-frame semantics.
                while (frames.Count > TargetQueueFrames)
                {
                    frames.Dequeue();
                    framesDropped++;
                }
            }

            // GetNextFrame also ends buffering, at 12 frames (240 ms) after an underrun. This check
            // ends it from the network side at 15 (300 ms).
            if (buffering && frames.Count >= StartBufferFrames)
            {
                buffering = false;
            }
        }
    }


    /// <summary>
    /// A failed reset is recorded in lastError instead of thrown, so the stream reset around it
    /// still completes.
    /// </summary>
    private void ResetOpusDecoder()
    {
        try
        {
            opusDecoder.ResetState();
        }
        catch (Exception ex)
        {
            lastError = "Opus decoder reset failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Returns null when the property is missing or is not a JSON string.
    /// </summary>
    private static string GetString(JsonElement root, string name)
    {
        return root.TryGetProperty(name, out var value) &&
               value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// Returns 0 when the property is missing or TryGetInt32 rejects its value.
    /// </summary>
    private static int GetInt(JsonElement root, string name)
    {
        return root.TryGetProperty(name, out var value) &&
               value.TryGetInt32(out var parsed)
            ? parsed
            : 0;
    }

    /// <summary>
    /// Opens the default output device with no callback, so finished buffers are found by polling
    /// the done flag in each header. The device pulls frames at its own rate: each returned buffer
    /// triggers exactly one GetNextFrame. Any exception is stored for ThrowIfFaulted, and the
    /// device is always cleaned up.
    /// </summary>
    private void AudioMain()
    {
        try
        {
            var format = new WaveFormatEx
            {
                wFormatTag = 1,
                nChannels = Channels,
                nSamplesPerSec = SampleRate,
                wBitsPerSample = BitsPerSample,
                nBlockAlign = Channels * (BitsPerSample / 8),
                cbSize = 0
            };
            // Block align is 2 × 2 = 4 bytes, so the average rate is 48000 × 4 = 192000 bytes per
            // second.
            format.nAvgBytesPerSec = format.nSamplesPerSec * format.nBlockAlign;

            CheckMm(waveOutOpen(out waveHandle, WaveMapper, ref format, nint.Zero, nint.Zero, CallbackNull), "waveOutOpen");

            // Primes all three buffers, so playback starts at once, with silence while buffering.
            for (var i = 0; i < BufferCount; i++)
            {
                var buffer = new NativeBuffer
                {
                    ByteLength = FrameBytes,
                    Output = new byte[FrameBytes],
                    Data = Marshal.AllocHGlobal(FrameBytes),
                    Header = Marshal.AllocHGlobal(Marshal.SizeOf<WaveHeader>())
                };
                buffers.Add(buffer);
                QueueAudioBuffer(buffer);
            }

            while (!stopping)
            {
                var anyReturned = false;
                foreach (var buffer in buffers)
                {
                    // Reads the header back from unmanaged memory because winmm sets the done bit
                    // there.
                    var header = Marshal.PtrToStructure<WaveHeader>(buffer.Header);
                    if ((header.dwFlags & WaveHeaderDone) != 0)
                    {
                        // A header must be unprepared before it can be rewritten and prepared
                        // again.
                        if (buffer.Prepared)
                        {
                            CheckMm(waveOutUnprepareHeader(waveHandle, buffer.Header, (uint)Marshal.SizeOf<WaveHeader>()), "waveOutUnprepareHeader");
                            buffer.Prepared = false;
                        }
                        QueueAudioBuffer(buffer);
                        anyReturned = true;
                    }
                }

                if (!anyReturned)
                {
                    Thread.Sleep(1);
                }
            }
        }
        catch (Exception ex)
        {
            fatalError = ex;
        }
        finally
        {
            CleanupAudio();
        }
    }

    /// <summary>
    /// Fills one buffer and hands it to the device. Order matters here: the new header has dwFlags
    /// 0, which clears the done bit until winmm plays it again.
    /// </summary>
    private void QueueAudioBuffer(NativeBuffer buffer)
    {
        var frame = GetNextFrame();
        double gain;
        double pan;
        long controlTimestamp;

        lock (sync)
        {
            gain = requestedGain;
            pan = requestedPan;
            controlTimestamp = lastControlTimestamp;
        }

        // Receiver controls are written regularly.  If that manager loop
        // stalls, the receiver must fail safe instead of looping a stale
        // track at the last requested gain forever.
        if (ElapsedMilliseconds(controlTimestamp) > ControlWatchdogMilliseconds)
        {
            gain = 0;
            pan = 0;
        }

        ApplyGainAndPan(frame, buffer.Output, gain, pan);
        Marshal.Copy(buffer.Output, 0, buffer.Data, buffer.Output.Length);

        var header = new WaveHeader
        {
            lpData = buffer.Data,
            dwBufferLength = (uint)buffer.Output.Length,
            dwBytesRecorded = 0,
            dwUser = nint.Zero,
            dwFlags = 0,
            dwLoops = 0,
            lpNext = nint.Zero,
            reserved = nint.Zero
        };
        Marshal.StructureToPtr(header, buffer.Header, false);

        CheckMm(waveOutPrepareHeader(waveHandle, buffer.Header, (uint)Marshal.SizeOf<WaveHeader>()), "waveOutPrepareHeader");
        // Marked before waveOutWrite, so CleanupAudio still unprepares the header if the write
        // fails.
        buffer.Prepared = true;
        CheckMm(waveOutWrite(waveHandle, buffer.Header, (uint)Marshal.SizeOf<WaveHeader>()), "waveOutWrite");
    }

    /// <summary>
    /// Decides what plays next, in this order. A disconnected or stale stream clears the queue and
    /// plays silence. While buffering, silence plays until the threshold is reached. An empty queue
    /// counts as an underrun. Otherwise the oldest frame plays. For example, after an underrun,
    /// silence continues until 12 frames (240 ms) are queued, unless HandleBinary ends buffering
    /// first.
    /// </summary>
    private byte[] GetNextFrame()
    {
        lock (sync)
        {
            var packetAge = lastPacketTimestamp == 0
                ? long.MaxValue
                : ElapsedMilliseconds(lastPacketTimestamp);
            if (!connected || packetAge > NetworkStaleMilliseconds)
            {
                frames.Clear();
                buffering = true;
                resumingAfterUnderrun = false;
                return silenceFrame;
            }

            if (buffering)
            {
                if (frames.Count >= (resumingAfterUnderrun ? ResumeBufferFrames : StartBufferFrames))
                {
                    buffering = false;
                    resumingAfterUnderrun = false;
                }
                else
                {
                    return silenceFrame;
                }
            }

            if (frames.Count == 0)
            {
                underruns++;
                buffering = true;
                resumingAfterUnderrun = true;
                return silenceFrame;
            }

            return frames.Dequeue();
        }
    }

    /// <summary>
    /// Input and output must each hold at least 3840 bytes. Gain at or below 0.000001 writes pure
    /// silence.
    /// </summary>
    private static void ApplyGainAndPan(byte[] input, byte[] output, double gain, double pan)
    {
        if (gain <= 0.000001)
        {
            Array.Clear(output, 0, output.Length);
            return;
        }

        // Linear pan that only reduces the far side. With gain 0.8 and pan 0.25, left is 0.8 ×
        // 0.75 = 0.6 and right stays 0.8. A left sample of 1000 then becomes 600.
        var left = gain;
        var right = gain;
        if (pan < 0)
        {
            right *= 1.0 + pan;
        }
        else if (pan > 0)
        {
            left *= 1.0 - pan;
        }

        for (var i = 0; i < FrameBytes; i += 4)
        {
            var inputLeft = (short)(input[i] | (input[i + 1] << 8));
            var inputRight = (short)(input[i + 2] | (input[i + 3] << 8));
            // Math.Round uses its default to-even rounding at .5. The clamp keeps each result
            // within the 16-bit range.
            var outputLeft = (int)Math.Round(inputLeft * left);
            var outputRight = (int)Math.Round(inputRight * right);

            outputLeft = Math.Max(short.MinValue, Math.Min(short.MaxValue, outputLeft));
            outputRight = Math.Max(short.MinValue, Math.Min(short.MaxValue, outputRight));

            var convertedLeft = unchecked((ushort)(short)outputLeft);
            var convertedRight = unchecked((ushort)(short)outputRight);
            output[i] = (byte)(convertedLeft & 0xff);
            output[i + 1] = (byte)((convertedLeft >> 8) & 0xff);
            output[i + 2] = (byte)(convertedRight & 0xff);
            output[i + 3] = (byte)((convertedRight >> 8) & 0xff);
        }
    }

    /// <summary>
    /// Runs on the audio thread when it exits. waveOutReset returns every buffer first, so
    /// unprepare can succeed. Return codes are ignored here so every block still gets freed and the
    /// device closed.
    /// </summary>
    private void CleanupAudio()
    {
        if (waveHandle != nint.Zero)
        {
            waveOutReset(waveHandle);
        }

        foreach (var buffer in buffers)
        {
            if (waveHandle != nint.Zero && buffer.Prepared)
            {
                waveOutUnprepareHeader(waveHandle, buffer.Header, (uint)Marshal.SizeOf<WaveHeader>());
                buffer.Prepared = false;
            }

            if (buffer.Header != nint.Zero)
            {
                Marshal.FreeHGlobal(buffer.Header);
                buffer.Header = nint.Zero;
            }

            if (buffer.Data != nint.Zero)
            {
                Marshal.FreeHGlobal(buffer.Data);
                buffer.Data = nint.Zero;
            }
        }

        buffers.Clear();

        if (waveHandle != nint.Zero)
        {
            waveOutClose(waveHandle);
            waveHandle = nint.Zero;
        }
    }

    /// <summary>
    /// Stops both threads and waits up to 3 seconds for each. Aborting the socket unblocks a
    /// pending receive. An audio fault is rethrown only after the threads have stopped and the
    /// decoder is disposed.
    /// </summary>
    public void Dispose()
    {
        stopping = true;
        ClientWebSocket socket = null;
        lock (sync)
        {
            socket = currentSocket;
        }

        if (socket != null)
        {
            try { socket.Abort(); } catch { }
        }

        if (networkThread != null && networkThread.IsAlive)
        {
            networkThread.Join(3000);
        }

        if (audioThread != null && audioThread.IsAlive)
        {
            audioThread.Join(3000);
        }

        networkThread = null;
        audioThread = null;

        try { opusDecoder.Dispose(); } catch { }
        ThrowIfFaulted();
    }
}
