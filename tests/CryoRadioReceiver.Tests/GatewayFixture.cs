using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanmeFen.CryoRadio.Tests;

/// <summary>
/// Runs the gateway stand-in (built by stubs/prepare.sh) on a free port, with a release folder the
/// tests fill, and installs a receiver configuration that points at it.
/// </summary>
public sealed class GatewayFixture : IDisposable
{
    internal const string Credential = "Abcdefghijklmnopqrstuvwxyz0123456789_-ABCDE";
    private readonly Process _gateway;

    public GatewayFixture()
    {
        ReleaseFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cryoradio-release-" + Guid.NewGuid().ToString("N"))).FullName;
        // Binding port 0 makes the operating system pick a free port; the listener is stopped so
        // that the gateway can bind that number itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _gateway = Process.Start(new ProcessStartInfo("dotnet",
            $"\"{RepositoryFile("stubs/gateway/bin/Release/net10.0/CryoRadioGateway.dll")}\" --port {Port} --pfx /usr/local/share/cryoradio-stand-in/server.pfx --credential {Credential} --release \"{ReleaseFolder}\" --tracks \"Test Artist|Test Title\"")
        {
            UseShellExecute = false
        })!;
        // Tries a TCP connection every 200 ms until one succeeds; from attempt 100 on the filter
        // no longer matches, so after about 20 s of waiting the SocketException leaves the
        // constructor.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", Port);
                break;
            }
            catch (SocketException) when (attempt < 100)
            {
                Thread.Sleep(200);
            }
        }

        var port = Port;
        Directory.CreateDirectory(AppPaths.LocalAppRoot);
        // In this $$ raw string single braces are JSON text and only double braces are holes;
        // 107400 and cryoradio-public are the values that ReceiverControllerTests checks against.
        File.WriteAllText(AppPaths.PrimaryConfigPath, $$"""
            {"schema":1,"profile":"cryoradio-public-gateway-r1","registry_uri":"https://radio-gateway.example:{{port}}/cryoradio/registry/{{Credential}}","stream_base_uri":"wss://radio-gateway.example:{{port}}/cryoradio/stream/{{Credential}}","station_key":"cryoradio-public","frequency_khz":107400,"update_manifest_uri":"https://radio-gateway.example:{{port}}/cryoradio/receiver/update-manifest-v1.json"}
            """);
    }

    internal int Port { get; }
    internal string ReleaseFolder { get; }

    /// <summary>
    /// Climbs from the test output folder to the first ancestor that holds a stubs folder; if there
    /// is none, folder becomes null at the root and the next loop test throws
    /// NullReferenceException.
    /// </summary>
    internal static string RepositoryFile(string relativePath)
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(folder.FullName, "stubs")))
            folder = folder.Parent!;
        return Path.Combine(folder.FullName, relativePath);
    }

    public void Dispose()
    {
        _gateway.Kill();
        _gateway.Dispose();
    }
}

/// <summary>
/// Test classes marked [Collection("gateway")] share one GatewayFixture, created before their first
/// test and disposed after their last.
/// </summary>
[CollectionDefinition("gateway")]
public sealed class GatewayCollection : ICollectionFixture<GatewayFixture>
{
}
