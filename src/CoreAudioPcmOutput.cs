/*
 * Plays interleaved 16-bit signed stereo PCM through a macOS Core Audio output queue that owns a
 * fixed pool of five native buffers. The constructor creates the queue and allocates every buffer
 * into a concurrent pool, and a semaphore counts how many of those buffers are free. WriteFrame
 * takes a free buffer, copies one frame of samples into it and hands it to the queue, which is
 * started on the first successful write. When Core Audio finishes playing a buffer it calls
 * BufferCompleted, which returns the buffer to the pool and releases the semaphore. A caller that
 * writes faster than playback therefore blocks in WriteFrame, and this blocking is what paces the
 * writer.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;

namespace LanmeFen.CryoRadio;

internal sealed class CoreAudioPcmOutput : IDisposable
{
    private const string AudioToolbox =
        "/System/Library/Frameworks/AudioToolbox.framework/AudioToolbox";
    private const uint LinearPcmFormat = 0x6C70636D; // 'lpcm'
    private const uint FormatFlagSignedInteger = 1u << 2;
    private const uint FormatFlagPacked = 1u << 3;
    /// <summary>
    /// Five buffers of 3840 bytes each, and 3840 bytes holds 960 frames of 16-bit stereo, so at
    /// most five such frames are queued for playback at once.
    /// </summary>
    private const int BufferCount = 5;
    private const uint BufferBytes = 3840;

    /// <summary>
    /// Holding the delegate in a field keeps it from being garbage collected while the native queue
    /// can still call it through the function pointer made from it.
    /// </summary>
    private readonly AudioQueueOutputCallback _callback;
    /// <summary>
    /// Pool of free native buffer pointers; the semaphore below starts at the same count of five
    /// and is meant to match the number of pointers in this pool.
    /// </summary>
    private readonly ConcurrentQueue<IntPtr> _availableBuffers = new();
    private readonly SemaphoreSlim _available = new(BufferCount, BufferCount);
    private IntPtr _queue;
    private bool _started;
    private bool _disposed;

    internal CoreAudioPcmOutput(uint sampleRate, uint channels)
    {
        // Only stereo is accepted, so the format below always has 4 bytes per frame (2 channels
        // times 2 bytes).
        if (channels != 2)
            throw new ArgumentOutOfRangeException(nameof(channels),
                "CryoRadio macOS output requires stereo audio.");

        var format = new AudioStreamBasicDescription
        {
            SampleRate = sampleRate,
            FormatId = LinearPcmFormat,
            FormatFlags = FormatFlagSignedInteger | FormatFlagPacked,
            BytesPerPacket = channels * 2,
            FramesPerPacket = 1,
            BytesPerFrame = channels * 2,
            ChannelsPerFrame = channels,
            BitsPerChannel = 16,
        };

        _callback = BufferCompleted;
        // Passing zero for the run loop and mode means the queue does not deliver callbacks on the
        // caller's run loop, so BufferCompleted can run on a thread other than the writer's.
        Check(AudioQueueNewOutput(
                ref format,
                _callback,
                IntPtr.Zero,
                IntPtr.Zero,
                IntPtr.Zero,
                0,
                out _queue),
            "AudioQueueNewOutput");

        try
        {
            for (var index = 0; index < BufferCount; index++)
            {
                Check(AudioQueueAllocateBuffer(
                        _queue, BufferBytes, out var buffer),
                    "AudioQueueAllocateBuffer");
                _availableBuffers.Enqueue(buffer);
            }
        }
        catch
        {
            // If any allocation fails, the half-built queue is disposed and the handle is zeroed
            // before rethrowing, since a failed constructor leaves no object whose Dispose could
            // free it.
            try { AudioQueueDispose(_queue, true); }
            catch { }
            _queue = IntPtr.Zero;
            throw;
        }
    }

    /// <summary>
    /// Precondition: pcm holds exactly framesPerChannel times channels times 2 bytes, for example
    /// 960 times 2 times 2 equals 3840, which must also fit the 3840-byte capacity of a native
    /// buffer.
    /// </summary>
    internal void WriteFrame(byte[] pcm, int framesPerChannel, int channels)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(CoreAudioPcmOutput));
        if (pcm == null || pcm.Length != framesPerChannel * channels * 2)
            throw new ArgumentException("PCM frame length is invalid.", nameof(pcm));
        // Waiting up to two seconds on the semaphore blocks the caller while all five buffers are
        // queued; a wait that long is treated as a stalled device.
        if (!_available.Wait(TimeSpan.FromSeconds(2)))
            throw new TimeoutException(
                "Core Audio did not return an output buffer within two seconds.");
        // A semaphore slot without a pooled buffer means the two counts have diverged, so the slot
        // is given back before failing.
        if (!_availableBuffers.TryDequeue(out var buffer))
        {
            _available.Release();
            throw new InvalidOperationException(
                "Core Audio buffer accounting became inconsistent.");
        }
        var enqueued = false;
        try
        {
            // The native buffer header is copied into a managed struct, its byte size is set, and
            // the struct is written back, because Core Audio reads how much audio to play from the
            // header's byte-size field.
            var native = Marshal.PtrToStructure<AudioQueueBuffer>(buffer);
            if (native.AudioData == IntPtr.Zero
                || native.AudioDataBytesCapacity < pcm.Length)
                throw new InvalidOperationException(
                    "Core Audio supplied an invalid output buffer.");
            Marshal.Copy(pcm, 0, native.AudioData, pcm.Length);
            native.AudioDataByteSize = checked((uint)pcm.Length);
            Marshal.StructureToPtr(native, buffer, false);
            Check(AudioQueueEnqueueBuffer(_queue, buffer, 0, IntPtr.Zero),
                "AudioQueueEnqueueBuffer");
            enqueued = true;
            // The queue is started only after the first buffer is enqueued, so playback begins
            // with data already queued.
            if (!_started)
            {
                Check(AudioQueueStart(_queue, IntPtr.Zero), "AudioQueueStart");
                _started = true;
            }
        }
        finally
        {
            if (!enqueued)
            {
                // Keep the queue's total and available buffer counts balanced
                // if validation or Core Audio rejects the package.
                _availableBuffers.Enqueue(buffer);
                _available.Release();
            }
        }
    }

    /// <summary>
    /// Core Audio calls this when a buffer has finished playing; it returns the buffer to the pool
    /// and frees one semaphore slot so a blocked WriteFrame can continue.
    /// </summary>
    private void BufferCompleted(IntPtr userData, IntPtr queue, IntPtr buffer)
    {
        // After Dispose has begun, completed buffers are not returned, since the queue and its
        // buffers are being torn down.
        if (_disposed || buffer == IntPtr.Zero)
            return;
        _availableBuffers.Enqueue(buffer);
        // Release can fail if the semaphore was already disposed or is already full at five;
        // either failure is swallowed because an exception cannot be allowed to escape into the
        // native callback.
        try { _available.Release(); }
        catch (ObjectDisposedException) { }
        catch (SemaphoreFullException) { }
    }

    /// <summary>
    /// Turns a non-zero Core Audio status into an exception; the status is read as four bytes, most
    /// significant first, and shown as four characters when every byte is printable, otherwise as
    /// the signed decimal number.
    /// </summary>
    private static void Check(int status, string operation)
    {
        if (status == 0)
            return;
        var code = unchecked((uint)status);
        var b0 = (char)((code >> 24) & 0xFF);
        var b1 = (char)((code >> 16) & 0xFF);
        var b2 = (char)((code >> 8) & 0xFF);
        var b3 = (char)(code & 0xFF);
        var text = char.IsControl(b0) || char.IsControl(b1) || char.IsControl(b2)
            || char.IsControl(b3)
            ? status.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : new string([b0, b1, b2, b3]);
        throw new InvalidOperationException(operation + " failed with Core Audio status "
            + text + ".");
    }

    /// <summary>
    /// Marks the object disposed before stopping the queue so callbacks that arrive during the stop
    /// are ignored; stopping immediately and then disposing the queue releases its buffers, and
    /// native errors during teardown are swallowed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        if (_queue != IntPtr.Zero)
        {
            try { AudioQueueStop(_queue, true); }
            catch { }
            try { AudioQueueDispose(_queue, true); }
            catch { }
            _queue = IntPtr.Zero;
        }
        _available.Dispose();
    }

    /// <summary>
    /// Managed mirror of the native queue-buffer header; field order and sequential layout must
    /// match the native struct, because Marshal reads and writes it directly at the buffer pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AudioQueueBuffer
    {
        internal uint AudioDataBytesCapacity;
        internal IntPtr AudioData;
        internal uint AudioDataByteSize;
        internal IntPtr UserData;
        internal uint PacketDescriptionCapacity;
        internal IntPtr PacketDescriptions;
        internal uint PacketDescriptionCount;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void AudioQueueOutputCallback(
        IntPtr userData,
        IntPtr queue,
        IntPtr buffer);

    /// <summary>
    /// Mirror of the native stream format description; the trailing Reserved field keeps the struct
    /// the same size as the native one and stays zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AudioStreamBasicDescription
    {
        internal double SampleRate;
        internal uint FormatId;
        internal uint FormatFlags;
        internal uint BytesPerPacket;
        internal uint FramesPerPacket;
        internal uint BytesPerFrame;
        internal uint ChannelsPerFrame;
        internal uint BitsPerChannel;
        internal uint Reserved;
    }

    [DllImport(AudioToolbox, CallingConvention = CallingConvention.Cdecl)]
    private static extern int AudioQueueNewOutput(
        ref AudioStreamBasicDescription format,
        AudioQueueOutputCallback callback,
        IntPtr userData,
        IntPtr callbackRunLoop,
        IntPtr callbackRunLoopMode,
        uint flags,
        out IntPtr queue);

    [DllImport(AudioToolbox, CallingConvention = CallingConvention.Cdecl)]
    private static extern int AudioQueueAllocateBuffer(
        IntPtr queue,
        uint bufferByteSize,
        out IntPtr buffer);

    [DllImport(AudioToolbox, CallingConvention = CallingConvention.Cdecl)]
    private static extern int AudioQueueEnqueueBuffer(
        IntPtr queue,
        IntPtr buffer,
        uint packetDescriptionCount,
        IntPtr packetDescriptions);

    [DllImport(AudioToolbox, CallingConvention = CallingConvention.Cdecl)]
    private static extern int AudioQueueStart(IntPtr queue, IntPtr startTime);

    [DllImport(AudioToolbox, CallingConvention = CallingConvention.Cdecl)]
    private static extern int AudioQueueStop(
        IntPtr queue,
        [MarshalAs(UnmanagedType.I1)] bool immediate);

    [DllImport(AudioToolbox, CallingConvention = CallingConvention.Cdecl)]
    private static extern int AudioQueueDispose(
        IntPtr queue,
        [MarshalAs(UnmanagedType.I1)] bool immediate);
}
