/*
 * Receives a live audio stream over a WebSocket and plays it through CoreAudioPcmOutput. A network
 * thread reads JSON control messages and binary packets, decodes each packet into a 20 ms frame of
 * 16-bit stereo PCM (raw PCM or Opus) and queues it, while an audio thread dequeues frames,
 * applies gain and pan, and writes them to the output, whose blocking writes pace it. Every piece
 * of shared state is guarded by _sync. Start must run first; it starts the audio thread and waits
 * until the output exists before starting the network thread. Callers must keep calling SetOutput,
 * because output falls silent when no control update arrives within 500 ms.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Runtime;
using System.Text;
using System.Text.Json;
using System.Linq;
using System.Threading;

namespace LanmeFen.CryoRadio;

public sealed class LiveAudioReceiver : IDisposable
{
    /// <summary>
    /// 20 ms at 48000 Hz is 960 samples per channel, and 960 times 2 channels times 2 bytes gives
    /// the 3840-byte frame size used throughout.
    /// </summary>
    private const int SampleRate = 48000;
    private const int Channels = 2;
    private const int BitsPerSample = 16;
    private const int FrameMilliseconds = 20;
    private const int FrameBytes = 3840;
    private const int PacketHeaderBytes = 32;
    private const int OpusProtocol = 2;
    private const int SamplesPerFramePerChannel = 960;
    private const int MaximumOpusPayloadBytes = 1275;
    private const int TargetOpusBitrate = 320000;
    /// <summary>
    /// Playback starts after 15 queued frames (300 ms) and resumes after an underrun at 12 (240
    /// ms); when the queue grows past 50 frames it is cut back to 20.
    /// </summary>
    private const int StartBufferFrames = 15;
    private const int ResumeBufferFrames = 12;
    private const int MaxQueueFrames = 50;
    private const int TargetQueueFrames = 20;
    /// <summary>
    /// Audio is treated as stale when no packet has arrived for 1000 ms, and the gain and pan are
    /// ignored when SetOutput has not been called for 500 ms; the 500 ms value also serves as the
    /// first reconnect delay.
    /// </summary>
    private const int NetworkStaleMilliseconds = 1000;
    private const int ControlWatchdogMilliseconds = 500;

    private readonly object _sync = new();
    private readonly Queue<byte[]> _frames = new();
    /// <summary>
    /// All-zero frame returned in place of audio; it is only ever read, because ApplyGainAndPan
    /// writes its result into a separate buffer.
    /// </summary>
    private readonly byte[] _silenceFrame = new byte[FrameBytes];
    private readonly Concentus.IOpusDecoder _opusDecoder =
        Concentus.OpusCodecFactory.CreateDecoder(SampleRate, Channels);
    /// <summary>
    /// Set once the Core Audio output has been created, or when the audio thread fails, so the wait
    /// in Start ends in both cases.
    /// </summary>
    private readonly ManualResetEventSlim _audioInitialised = new(false);

    private Uri _streamUri;
    private Thread _networkThread;
    private Thread _audioThread;
    private ClientWebSocket _currentSocket;
    private volatile bool _stopping;
    private Exception _fatalError;

    private bool _connected;
    private bool _buffering = true;
    private bool _resumingAfterUnderrun;
    private bool _haveSequence;
    private uint _lastSequence;
    private long _lastTimelineMs;
    private long _lastPacketTimestamp;
    private string _streamId;
    private string _streamStatus = "disconnected";
    private string _trackId;
    private string _artist;
    private string _title;
    private string _licenceSource;
    private string _transport = "unknown";
    private long _framesReceived;
    private long _framesDropped;
    private long _sequenceGaps;
    private long _underruns;
    private long _reconnects;
    private string _lastError;
    private int _targetBitrate;
    private double _requestedGain;
    private double _requestedPan;
    private long _lastControlTimestamp;

    /// <summary>
    /// Calling Start again after the threads exist does nothing. The control timestamp is set here
    /// so the watchdog measures its 500 ms from Start until the first SetOutput.
    /// </summary>
    public void Start(string uri)
    {
        if (_networkThread != null || _audioThread != null)
            return;
        _streamUri = new Uri(uri);
        _stopping = false;
        _lastControlTimestamp = Stopwatch.GetTimestamp();
        try { GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency; }
        catch { }
        _audioThread = new Thread(AudioMain)
        {
            IsBackground = true,
            Name = "CryoRadio macOS Core Audio",
            Priority = ThreadPriority.AboveNormal,
        };
        _audioThread.Start();
        // If the audio thread failed, ThrowIfFaulted reports that failure rather than a plain
        // timeout; the network thread starts only once the output exists.
        if (!_audioInitialised.Wait(TimeSpan.FromSeconds(5)))
        {
            ThrowIfFaulted();
            throw new InvalidOperationException(
                "macOS audio engine did not initialise within five seconds.");
        }
        ThrowIfFaulted();
        _networkThread = new Thread(NetworkMain)
        {
            IsBackground = true,
            Name = "CryoRadio macOS Live Network",
            Priority = ThreadPriority.AboveNormal,
        };
        _networkThread.Start();
    }

    /// <summary>
    /// Non-finite values become 0, then gain is limited to 0 to 1 and pan to -1 to 1, for example
    /// gain 1.7 becomes 1.0. Each call also refreshes the watchdog timestamp that keeps output
    /// audible.
    /// </summary>
    public void SetOutput(double gain, double pan)
    {
        if (double.IsNaN(gain) || double.IsInfinity(gain))
            gain = 0;
        if (double.IsNaN(pan) || double.IsInfinity(pan))
            pan = 0;
        lock (_sync)
        {
            _requestedGain = Clamp(gain, 0.0, 1.0);
            _requestedPan = Clamp(pan, -1.0, 1.0);
            _lastControlTimestamp = Stopwatch.GetTimestamp();
        }
        // Rethrows any audio thread failure to the caller, so this regular call also serves as a
        // health check.
        ThrowIfFaulted();
    }

    public ReceiverSnapshot GetSnapshot()
    {
        lock (_sync)
        {
            // With no packet received yet, the age is long.MaxValue, which makes AudioReady false.
            var age = _lastPacketTimestamp == 0
                ? long.MaxValue
                : ElapsedMilliseconds(_lastPacketTimestamp);
            return new ReceiverSnapshot
            {
                Connected = _connected,
                AudioReady = _connected && !_buffering
                    && age <= NetworkStaleMilliseconds,
                Buffering = _buffering,
                StreamId = _streamId,
                StreamStatus = _streamStatus,
                TrackId = _trackId,
                Artist = _artist,
                Title = _title,
                LicenceSource = _licenceSource,
                LastSequence = _lastSequence,
                LastTimelineMs = _lastTimelineMs,
                LastPacketAgeMs = age,
                BufferedFrames = _frames.Count,
                FramesReceived = _framesReceived,
                FramesDropped = _framesDropped,
                SequenceGaps = _sequenceGaps,
                Underruns = _underruns,
                Reconnects = _reconnects,
                LastError = _lastError,
                Transport = _transport,
                TargetBitrate = _targetBitrate,
            };
        }
    }

    public void ThrowIfFaulted()
    {
        if (_fatalError != null)
            throw new InvalidOperationException(
                "Live receiver failed.", _fatalError);
    }

    /// <summary>
    /// Connects, receives until the connection ends or fails, resets all stream state, then waits
    /// and reconnects until stopping. Reconnect delays double from 500 ms to 1000, 2000 and 4000 ms
    /// and then stay at 5000 ms, and a successful connect sets the delay back to 500 ms.
    /// </summary>
    private void NetworkMain()
    {
        var reconnectWait = ControlWatchdogMilliseconds;
        while (!_stopping)
        {
            ClientWebSocket socket = null;
            try
            {
                socket = new ClientWebSocket();
                socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
                socket.Options.SetRequestHeader(
                    "X-CryoRadio-Receiver-Version", "0.5.6-macos-arm64-pz-target-class-r3");
                socket.Options.SetRequestHeader(
                    "X-CryoRadio-Receiver-Mode", "audible-only-v1");
                socket.Options.SetRequestHeader(
                    "X-CryoRadio-Receiver-Platform", "macos-arm64");
                lock (_sync)
                {
                    _currentSocket = socket;
                    _streamStatus = "connecting";
                    _lastError = null;
                }
                // The connect attempt is cancelled after 8 seconds; any failure here or in
                // ReceiveLoop lands in the catch below and leads to a reconnect.
                using (var connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(8)))
                {
                    socket.ConnectAsync(_streamUri, connectCts.Token)
                        .GetAwaiter().GetResult();
                    lock (_sync)
                    {
                        _connected = true;
                        _streamStatus = "connected";
                        // Counted on each successful connect, including the first one.
                        _reconnects++;
                        _lastError = null;
                    }
                    reconnectWait = ControlWatchdogMilliseconds;
                    ReceiveLoop(socket);
                }
            }
            catch (Exception ex)
            {
                if (!_stopping)
                    lock (_sync)
                    {
                        _lastError = ex.Message;
                        _streamStatus = "reconnecting";
                    }
            }
            finally
            {
                // Whatever ended the connection, buffered frames, sequence tracking and decoder
                // state are discarded so nothing is stitched across two connections. A status of
                // "reconnecting" set by the catch is kept; otherwise the status becomes
                // "disconnected".
                lock (_sync)
                {
                    if (ReferenceEquals(_currentSocket, socket))
                        _currentSocket = null;
                    _connected = false;
                    // Never emit a frame reconstructed across a transport
                    // discontinuity.
                    _buffering = true;
                    _haveSequence = false;
                    _frames.Clear();
                    ResetOpusDecoder();
                    if (!_stopping && _streamStatus != "reconnecting")
                        _streamStatus = "disconnected";
                }
                try { if (socket != null) socket.Dispose(); }
                catch { }
            }
            if (!_stopping)
            {
                Thread.Sleep(reconnectWait);
                reconnectWait = Math.Min(reconnectWait * 2, 5000);
            }
        }
    }

    /// <summary>
    /// Joins fragments into whole messages of at most 65536 bytes before dispatching them; a larger
    /// message throws and drops the connection. The receive has no cancellation token, so a blocked
    /// receive ends when Dispose aborts the socket.
    /// </summary>
    private void ReceiveLoop(ClientWebSocket socket)
    {
        var buffer = new byte[8192];
        while (!_stopping && socket.State == WebSocketState.Open)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult receive;
            do
            {
                receive = socket.ReceiveAsync(
                    new ArraySegment<byte>(buffer),
                    CancellationToken.None).GetAwaiter().GetResult();
                // A close frame ends the loop normally, and NetworkMain then resets state and
                // reconnects.
                if (receive.MessageType == WebSocketMessageType.Close)
                    return;
                if (receive.Count > 0)
                    message.Write(buffer, 0, receive.Count);
                if (message.Length > 65536)
                    throw new InvalidDataException(
                        "WebSocket message exceeded 65536 bytes.");
            }
            while (!receive.EndOfMessage);
            var payload = message.ToArray();
            if (receive.MessageType == WebSocketMessageType.Binary)
                HandleBinary(payload);
            else if (receive.MessageType == WebSocketMessageType.Text)
                HandleText(Encoding.UTF8.GetString(payload));
        }
    }

    /// <summary>
    /// Invalid JSON throws and drops the connection; message types other than the four below are
    /// ignored.
    /// </summary>
    private void HandleText(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var type = GetString(root, "type");
        if (string.Equals(type, "hello", StringComparison.Ordinal))
        {
            var streamId = GetString(root, "stream_id");
            var status = GetString(root, "status");
            var transport = GetString(root, "transport");
            var targetBitrate = GetInt(root, "target_bitrate");
            lock (_sync)
            {
                // A hello for the same stream id keeps the buffered audio, while a different id,
                // including the first one received, flushes the queue and decoder.
                if (!string.Equals(_streamId, streamId, StringComparison.Ordinal))
                {
                    _streamId = streamId;
                    _frames.Clear();
                    _buffering = true;
                    _haveSequence = false;
                    ResetOpusDecoder();
                }
                _transport = string.IsNullOrWhiteSpace(transport)
                    ? "unknown" : transport;
                _targetBitrate = targetBitrate;
                _streamStatus = string.IsNullOrWhiteSpace(status)
                    ? "connected" : status;
            }
        }
        else if (string.Equals(type, "stream_start", StringComparison.Ordinal))
        {
            lock (_sync)
            {
                _streamId = GetString(root, "stream_id");
                _streamStatus = "streaming";
                _frames.Clear();
                _buffering = true;
                _haveSequence = false;
                ResetOpusDecoder();
            }
        }
        else if (string.Equals(type, "stream_reset", StringComparison.Ordinal))
        {
            lock (_sync)
            {
                _streamStatus = "reset";
                _frames.Clear();
                _buffering = true;
                _haveSequence = false;
                ResetOpusDecoder();
            }
        }
        else if (string.Equals(type, "now_playing", StringComparison.Ordinal))
        {
            lock (_sync)
            {
                _trackId = GetString(root, "track_id");
                _artist = GetString(root, "artist");
                _title = GetString(root, "title");
                _licenceSource = GetString(root, "licence_source");
                _streamStatus = "streaming";
            }
        }
    }

    /// <summary>
    /// Validates the 32-byte little-endian header (magic at 0, protocol at 4, header length at 6,
    /// sequence at 8, timeline at 12, sample rate at 20, channels at 24, bits at 26, payload length
    /// at 28), decodes one 20 ms frame and queues it. Any malformed packet throws, which drops the
    /// connection.
    /// </summary>
    private void HandleBinary(byte[] packet)
    {
        if (packet == null || packet.Length < PacketHeaderBytes)
            throw new InvalidDataException(
                "Audio packet is shorter than the CryoRadio header.");
        var span = packet.AsSpan();
        var isPcm = span[..4].SequenceEqual("CRP1"u8);
        var isOpus = span[..4].SequenceEqual("CRP2"u8);
        if (!isPcm && !isOpus)
            throw new InvalidDataException("Invalid packet magic.");
        var protocol = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(4, 2));
        var headerBytes = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(6, 2));
        var sequence = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(8, 4));
        var timelineMs = BinaryPrimitives.ReadInt64LittleEndian(span.Slice(12, 8));
        var sampleRate = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(20, 4));
        var channels = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(24, 2));
        var bits = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(26, 2));
        var payloadBytes = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(28, 4));
        // The packet must be exactly the header plus the declared payload; for example a 3840-byte
        // PCM payload needs a 3872-byte packet.
        if (headerBytes != PacketHeaderBytes || sampleRate != SampleRate
            || channels != Channels
            || payloadBytes > int.MaxValue
            || packet.Length != (int)(PacketHeaderBytes + payloadBytes))
            throw new InvalidDataException(
                "Unexpected CryoRadio audio packet format.");

        var gap = false;
        lock (_sync)
        {
            // Only a packet after a known sequence can be a gap; any sequence other than the last
            // one plus 1 flushes the queue and restarts buffering, and the Opus decoder is then
            // reset outside the lock.
            if (_haveSequence)
            {
                var expected = _lastSequence + 1;
                if (sequence != expected)
                {
                    _sequenceGaps++;
                    _frames.Clear();
                    _buffering = true;
                    gap = true;
                }
            }
        }
        if (gap && isOpus)
            ResetOpusDecoder();

        byte[] decodedFrame;
        if (isPcm)
        {
            // PCM packets must carry exactly one frame; 1536000 is 48000 samples times 2 channels
            // times 16 bits per second.
            if (protocol != 1 || bits != BitsPerSample || payloadBytes != FrameBytes)
                throw new InvalidDataException("Unexpected PCM packet format.");
            decodedFrame = span.Slice(PacketHeaderBytes, FrameBytes).ToArray();
            lock (_sync)
            {
                _transport = "pcm_s16le";
                _targetBitrate = 1536000;
            }
        }
        else
        {
            // For Opus the bits header field must equal the frame duration of 20, and the payload
            // must be 1 to 1275 bytes.
            if (protocol != OpusProtocol || bits != FrameMilliseconds
                || payloadBytes == 0
                || payloadBytes > MaximumOpusPayloadBytes)
                throw new InvalidDataException("Unexpected Opus packet format.");
            var payload = span.Slice(
                PacketHeaderBytes, (int)payloadBytes);
            var pcm = new short[SamplesPerFramePerChannel * Channels];
            var decodedFrames = _opusDecoder.Decode(
                payload, pcm, SamplesPerFramePerChannel, false);
            // Each packet must decode to exactly 960 samples per channel, so every queued frame is
            // the same 3840 bytes as a PCM frame.
            if (decodedFrames != SamplesPerFramePerChannel)
                throw new InvalidDataException(
                    "Unexpected Opus decoded frame length: " + decodedFrames + ".");
            decodedFrame = new byte[FrameBytes];
            // The 1920 decoded shorts are copied as bytes in the process's native byte order.
            Buffer.BlockCopy(pcm, 0, decodedFrame, 0, FrameBytes);
            lock (_sync)
            {
                _transport = "opus";
                // A bitrate announced by hello is kept, and the Opus default is used only when
                // none was given.
                if (_targetBitrate <= 0)
                    _targetBitrate = TargetOpusBitrate;
            }
        }

        lock (_sync)
        {
            _haveSequence = true;
            _lastSequence = sequence;
            _lastTimelineMs = timelineMs;
            _lastPacketTimestamp = Stopwatch.GetTimestamp();
            _framesReceived++;
            _frames.Enqueue(decodedFrame);
            // When a 51st frame is queued, the 31 oldest are dropped to leave 20, which cuts the
            // delay to 400 ms instead of letting it grow.
            if (_frames.Count > MaxQueueFrames)
            {
                while (_frames.Count > TargetQueueFrames)
                {
                    _frames.Dequeue();
                    _framesDropped++;
                }
            }
            if (_buffering && _frames.Count >= StartBufferFrames)
                _buffering = false;
        }
    }

    /// <summary>
    /// Creates the output on this thread, signals Start, then plays one frame per loop; the
    /// blocking WriteFrame keeps the loop at playback speed. Any exception ends playback, is stored
    /// for ThrowIfFaulted and also sets the event so Start does not wait the full five seconds.
    /// </summary>
    private void AudioMain()
    {
        try
        {
            using var output = new CoreAudioPcmOutput(SampleRate, Channels);
            _audioInitialised.Set();
            var framePcm = new byte[FrameBytes];
            while (!_stopping)
            {
                var frame = GetNextFrame();
                double gain;
                double pan;
                long controlTimestamp;
                lock (_sync)
                {
                    gain = _requestedGain;
                    pan = _requestedPan;
                    controlTimestamp = _lastControlTimestamp;
                }
                // Without a SetOutput call in the last 500 ms, the frame is written at zero gain,
                // which produces silence.
                if (ElapsedMilliseconds(controlTimestamp) > ControlWatchdogMilliseconds)
                {
                    gain = 0;
                    pan = 0;
                }
                ApplyGainAndPan(frame, framePcm, gain, pan);
                output.WriteFrame(framePcm, SamplesPerFramePerChannel, Channels);
            }
        }
        catch (Exception ex)
        {
            _fatalError = ex;
            _audioInitialised.Set();
        }
    }

    /// <summary>
    /// Decides, under the lock, between silence and the next queued frame. A dropped or stale
    /// connection clears the queue; while buffering, silence continues until 15 frames are queued,
    /// or 12 after an underrun; an empty queue outside buffering counts as an underrun and starts
    /// buffering again.
    /// </summary>
    private byte[] GetNextFrame()
    {
        lock (_sync)
        {
            var age = _lastPacketTimestamp == 0
                ? long.MaxValue
                : ElapsedMilliseconds(_lastPacketTimestamp);
            if (!_connected || age > NetworkStaleMilliseconds)
            {
                _frames.Clear();
                _buffering = true;
                _resumingAfterUnderrun = false;
                return _silenceFrame;
            }
            // Resuming after an underrun needs only 12 frames, while first playback needs 15.
            if (_buffering)
            {
                if (_frames.Count >= (_resumingAfterUnderrun ? ResumeBufferFrames : StartBufferFrames))
                    _buffering = _resumingAfterUnderrun = false;
                else
                    return _silenceFrame;
            }
            if (_frames.Count == 0)
            {
                _underruns++;
                _buffering = true;
                _resumingAfterUnderrun = true;
                return _silenceFrame;
            }
            return _frames.Dequeue();
        }
    }

    /// <summary>
    /// Writes into a separate output so the shared silence frame and queued frames are never
    /// changed. A negative pan scales the right channel and a positive pan scales the left, for
    /// example gain 0.8 and pan -0.5 give left 0.8 and right 0.4. Products are rounded to even and
    /// clamped to the 16-bit range, so 1001 times 0.5 becomes 500.
    /// </summary>
    private static void ApplyGainAndPan(
        byte[] input, byte[] output, double gain, double pan)
    {
        // Near-zero gain skips the loop and writes a frame of zeros.
        if (gain <= 0.000001)
        {
            Array.Clear(output, 0, output.Length);
            return;
        }
        var left = gain;
        var right = gain;
        if (pan < 0)
            right *= 1 + pan;
        else if (pan > 0)
            left *= 1 - pan;
        for (var index = 0; index < FrameBytes; index += 4)
        {
            var inputLeft = BinaryPrimitives.ReadInt16LittleEndian(
                input.AsSpan(index, 2));
            var inputRight = BinaryPrimitives.ReadInt16LittleEndian(
                input.AsSpan(index + 2, 2));
            var l = (short)Math.Clamp(
                (int)Math.Round(inputLeft * left), short.MinValue, short.MaxValue);
            var r = (short)Math.Clamp(
                (int)Math.Round(inputRight * right), short.MinValue, short.MaxValue);
            BinaryPrimitives.WriteInt16LittleEndian(
                output.AsSpan(index, 2), l);
            BinaryPrimitives.WriteInt16LittleEndian(
                output.AsSpan(index + 2, 2), r);
        }
    }

    /// <summary>
    /// A reset failure is recorded as the last error instead of thrown, so the callers that reset
    /// inside the lock still finish clearing their state.
    /// </summary>
    private void ResetOpusDecoder()
    {
        try { _opusDecoder.ResetState(); }
        catch (Exception ex) { _lastError = "Opus decoder reset failed: " + ex.Message; }
    }

    private static string GetString(JsonElement root, string name)
    {
        return root.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;
    }

    /// <summary>
    /// Returns 0 when the property is missing or is not a whole number that fits in an int.
    /// </summary>
    private static int GetInt(JsonElement root, string name)
    {
        return root.TryGetProperty(name, out var value)
            && value.TryGetInt32(out var number) ? number : 0;
    }

    private static double Clamp(double value, double minimum, double maximum)
    {
        return Math.Max(minimum, Math.Min(maximum, value));
    }

    /// <summary>
    /// Converts the Stopwatch tick difference to milliseconds and rounds; with a frequency of
    /// 1000000, 2500 ticks give 3 ms because 2.5 rounds to even.
    /// </summary>
    private static long ElapsedMilliseconds(long timestamp)
    {
        return (long)Math.Round(
            (Stopwatch.GetTimestamp() - timestamp) * 1000.0
            / Stopwatch.Frequency);
    }

    /// <summary>
    /// Sets the stop flag and aborts the current socket to unblock the network thread, then waits
    /// up to 3 seconds for each thread before releasing the decoder and event. Any stored audio
    /// failure is rethrown at the end.
    /// </summary>
    public void Dispose()
    {
        _stopping = true;
        ClientWebSocket socket;
        lock (_sync)
            socket = _currentSocket;
        try { if (socket != null) socket.Abort(); }
        catch { }
        if (_networkThread?.IsAlive == true)
            _networkThread.Join(3000);
        if (_audioThread?.IsAlive == true)
            _audioThread.Join(3000);
        _networkThread = null;
        _audioThread = null;
        try { _opusDecoder.Dispose(); }
        catch { }
        _audioInitialised.Dispose();
        ThrowIfFaulted();
    }
}
