// Stand-in for the CryoRadio radio gateway and its download host, for runs and tests on this
// machine. It serves HTTPS and WSS on 127.0.0.1 for the names radio-gateway.example and
// downloads.example (mapped here through /etc/hosts):
//   wss  radio-gateway.example/cryoradio/stream/{credential}/{stationKey}  hello, now_playing and
//        20 ms audio packets (CRP2 Opus from a generated tone, or CRP1 PCM with --pcm), in real time
//   https radio-gateway.example/cryoradio/receiver/update-manifest-v1.json  from --release DIR
//   https downloads.example/releases/{file}  the installer named in DIR/release.json
// Usage: dotnet CryoRadioGateway.dll --port N --pfx FILE --credential C [--tracks "A|T;A|T"]
//        [--track-seconds N] [--pcm] [--release DIR]
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Concentus;
using Concentus.Enums;

var options = ParseOptions(args);
var port = int.Parse(options["--port"]);
var credential = options["--credential"];
var pcm = options.ContainsKey("--pcm");
var trackSeconds = options.TryGetValue("--track-seconds", out var seconds) ? int.Parse(seconds) : 30;
var tracks = (options.TryGetValue("--tracks", out var list) ? list : "CryoRadio Test Signal|Tone One;CryoRadio Test Signal|Tone Two")
    .Split(';', StringSplitOptions.RemoveEmptyEntries)
    .Select(track => track.Split('|', 2))
    .ToArray();
options.TryGetValue("--release", out var releaseFolder);

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var certificate = X509CertificateLoader.LoadPkcs12FromFile(options["--pfx"], options.GetValueOrDefault("--pfx-password", ""));
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
var app = builder.Build();
app.UseWebSockets();

app.Map("/cryoradio/stream/{givenCredential}/{stationKey}", async (HttpContext context, string givenCredential, string stationKey) =>
{
    if (context.Request.Host.Host != "radio-gateway.example" || !context.WebSockets.IsWebSocketRequest)
        return Results.BadRequest();
    if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(givenCredential), Encoding.UTF8.GetBytes(credential)))
        return Results.StatusCode(403);
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    await StreamAsync(socket, stationKey, context.RequestAborted);
    return Results.Empty;
});

app.MapGet("/cryoradio/receiver/update-manifest-v1.json", (HttpContext context) =>
{
    if (context.Request.Host.Host != "radio-gateway.example" || releaseFolder is null || !File.Exists(Path.Combine(releaseFolder, "release.json")))
        return Results.NotFound();
    var release = JsonNode.Parse(File.ReadAllText(Path.Combine(releaseFolder, "release.json")))!;
    var installer = Path.GetFileName((string)release["installer"]!);
    var bytes = File.ReadAllBytes(Path.Combine(releaseFolder, installer));
    return Results.Json(new Dictionary<string, object?>
    {
        ["schema"] = 1,
        ["product"] = "CryoRadio Receiver",
        ["platform"] = "windows-x64",
        ["version"] = (string?)release["version"],
        ["build_revision"] = (int?)release["build_revision"] ?? 0,
        ["installer_uri"] = $"https://downloads.example:{port}/releases/{Uri.EscapeDataString(installer)}",
        ["installer_sha256"] = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
        ["installer_bytes"] = bytes.LongLength,
        ["release_notes"] = (string?)release["release_notes"]
    });
});

app.MapGet("/releases/{file}", (HttpContext context, string file) =>
{
    var path = releaseFolder is null ? null : Path.Combine(releaseFolder, Path.GetFileName(file));
    if (context.Request.Host.Host != "downloads.example" || path is null || !File.Exists(path))
        return Results.NotFound();
    return Results.Bytes(File.ReadAllBytes(path), "application/octet-stream");
});

Console.WriteLine($"CryoRadio gateway stand-in on https://radio-gateway.example:{port}");
app.Run();

async Task StreamAsync(WebSocket socket, string stationKey, CancellationToken cancellation)
{
    var streamId = stationKey + "-" + Guid.NewGuid().ToString("N")[..8];
    await SendJsonAsync(socket, new { type = "hello", stream_id = streamId, status = "streaming", transport = pcm ? "pcm_s16le" : "opus", target_bitrate = pcm ? 1_536_000 : 128_000 }, cancellation);
    using var encoder = OpusCodecFactory.CreateEncoder(48000, 2, OpusApplication.OPUS_APPLICATION_AUDIO);
    encoder.Bitrate = 128_000;
    var samples = new short[960 * 2];
    var encoded = new byte[1275];
    var phase = 0.0;
    var currentTrack = -1;
    var clock = Stopwatch.StartNew();
    for (uint sequence = 0; socket.State == WebSocketState.Open && !cancellation.IsCancellationRequested; sequence++)
    {
        var track = (int)(clock.Elapsed.TotalSeconds / trackSeconds) % tracks.Length;
        if (track != currentTrack)
        {
            currentTrack = track;
            await SendJsonAsync(socket, new { type = "now_playing", track_id = $"track-{track + 1}", artist = tracks[track][0], title = tracks[track].ElementAtOrDefault(1), licence_source = "stand-in-generated" }, cancellation);
        }

        // A 440 Hz tone at half of full scale, the same in both channels.
        for (var i = 0; i < 960; i++)
        {
            samples[2 * i] = samples[2 * i + 1] = (short)(Math.Sin(phase) * 16384);
            phase += 2 * Math.PI * 440 / 48000;
        }
        byte[] payload;
        if (pcm)
        {
            payload = new byte[3840];
            for (var i = 0; i < samples.Length; i++)
                BinaryPrimitives.WriteInt16LittleEndian(payload.AsSpan(2 * i), samples[i]);
        }
        else
        {
            var length = encoder.Encode(samples, 960, encoded, encoded.Length);
            payload = encoded[..length];
        }

        var packet = new byte[32 + payload.Length];
        Encoding.ASCII.GetBytes(pcm ? "CRP1" : "CRP2").CopyTo(packet, 0);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(4), (ushort)(pcm ? 1 : 2));
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(6), 32);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(8), sequence);
        BinaryPrimitives.WriteInt64LittleEndian(packet.AsSpan(12), sequence * 20L);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(20), 48000);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(24), 2);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(26), (ushort)(pcm ? 16 : 20));
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(28), (uint)payload.Length);
        payload.CopyTo(packet, 32);
        await socket.SendAsync(packet, WebSocketMessageType.Binary, true, cancellation);

        // Paced in real time: packet n leaves 20 n ms after the stream began.
        var wait = (sequence + 1) * 20L - clock.ElapsedMilliseconds;
        if (wait > 0)
            await Task.Delay((int)wait, cancellation);
    }
}

static Task SendJsonAsync(WebSocket socket, object message, CancellationToken cancellation) =>
    socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, cancellation);

static Dictionary<string, string> ParseOptions(string[] args)
{
    var options = new Dictionary<string, string>();
    for (var i = 0; i < args.Length; i++)
        options[args[i]] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "";
    return options;
}
