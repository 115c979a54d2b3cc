/*
 * Drives ReceiverUpdateService against the shared gateway fixture, whose release folder each test
 * fills through Release with a stub installer and a release.json manifest. A check reads that
 * manifest and compares it with the running receiver. DownloadAndStageAsync copies the installer
 * into the update folder and records it in the pending-update file only when it matches the
 * manifest. Update state and the pending update are files under AppPaths that every test shares.
 * The uninstall test works instead through the registry's uninstall entry and
 * RunPendingActionsAfterGameExit.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Text.Json;
using Xunit;

namespace LanmeFen.CryoRadio.Tests;

[Collection("gateway")]
public sealed class ReceiverUpdateServiceTests
{
    private readonly GatewayFixture _gateway;

    public ReceiverUpdateServiceTests(GatewayFixture gateway)
    {
        _gateway = gateway;
        // Clearing both files means no test inherits a last-check time or a staged installer from
        // another, so the first automatic check in a test runs rather than being skipped.
        File.Delete(AppPaths.UpdateStatePath);
        File.Delete(AppPaths.PendingUpdatePath);
    }

    /// <summary>
    /// Overwrites the single release the gateway serves, carrying version and build_revision as
    /// separate fields. It returns the served installer's path so a test can alter the file after
    /// the manifest has been read.
    /// </summary>
    private string Release(string version, int buildRevision)
    {
        var installer = Path.Combine(_gateway.ReleaseFolder, "CryoRadioReceiverSetup.exe");
        File.Copy(GatewayFixture.RepositoryFile("stubs/setup/bin/Release/net48/CryoRadioSetup.exe"), installer, overwrite: true);
        File.WriteAllText(Path.Combine(_gateway.ReleaseFolder, "release.json"),
            JsonSerializer.Serialize(new { version, build_revision = buildRevision, installer = "CryoRadioReceiverSetup.exe", release_notes = "Notes for " + version }));
        return installer;
    }

    [Fact]
    public async Task ManualCheckOffersANewerReleaseAndStagesOnlyAVerifiedDownload()
    {
        var installer = Release("0.5.16", 1);

        var result = await ReceiverUpdateService.CheckAsync(true);
        Assert.Equal(UpdateCheckStatus.Available, result.Status);
        Assert.Equal(new Version(0, 5, 16), result.Manifest!.Version);
        Assert.Equal("Notes for 0.5.16", result.Manifest.ReleaseNotes);

        await ReceiverUpdateService.DownloadAndStageAsync(result.Manifest);
        using (var pending = JsonDocument.Parse(File.ReadAllText(AppPaths.PendingUpdatePath)))
        {
            // The staged copy must equal the served bytes and carry the manifest's hash. Deleting
            // it lets the later directory check see only what the failed downloads leave behind.
            var staged = pending.RootElement.GetProperty("installer_path").GetString()!;
            Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(staged));
            Assert.Equal(result.Manifest.InstallerSha256, pending.RootElement.GetProperty("installer_sha256").GetString());
            File.Delete(staged);
        }
        File.Delete(AppPaths.PendingUpdatePath);

        // The manifest still describes the original file: a changed byte, then a longer file.
        var bytes = File.ReadAllBytes(installer);
        // Flipping one middle byte keeps the length the same, so only the hash comparison can
        // reject this download.
        bytes[bytes.Length / 2] ^= 0xff;
        File.WriteAllBytes(installer, bytes);
        await Assert.ThrowsAsync<InvalidDataException>(() => ReceiverUpdateService.DownloadAndStageAsync(result.Manifest));
        // One appended byte changes the length, and the expected message mentions bytes.
        File.WriteAllBytes(installer, bytes.Concat(new byte[] { 0 }).ToArray());
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => ReceiverUpdateService.DownloadAndStageAsync(result.Manifest));
        Assert.Contains("bytes", error.Message);
        // Neither rejected download may leave a pending record or an installer file, and the
        // pattern also catches names with a suffix after .exe.
        Assert.False(File.Exists(AppPaths.PendingUpdatePath));
        Assert.Empty(Directory.GetFiles(AppPaths.UpdateDirectory, "*.exe*"));
    }

    [Fact]
    public async Task AnUninstallRequestStartsTheRegisteredUninstallerOnceAfterTheGame()
    {
        // The uninstaller is a shell script that appends its arguments to started.txt, so each
        // launch adds one line.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cryoradio uninstall " + Guid.NewGuid().ToString("N"))).FullName;
        var uninstaller = Path.Combine(folder, "Uninstall.sh");
        var started = Path.Combine(folder, "started.txt");
        File.WriteAllText(uninstaller, $"#!/bin/sh\necho \"$*\" >> '{started}'\n");
        Process.Start("chmod", $"+x \"{uninstaller}\"")!.WaitForExit();
        const string key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CryoRadioReceiver_is1";
        using (var entry = Registry.CurrentUser.CreateSubKey(key))
        {
            entry.SetValue("DisplayName", "CryoRadio Receiver");
            entry.SetValue("UninstallString", $"\"{uninstaller}\" /SILENT");
        }

        ReceiverUpdateService.RequestUninstallAfterGameExit();
        // One request followed by two runs must produce exactly one started.txt line with /SILENT
        // alone, so the first run consumes the request.
        ReceiverUpdateService.RunPendingActionsAfterGameExit();
        ReceiverUpdateService.RunPendingActionsAfterGameExit();
        await ReceiverControllerTests.WaitFor(() => File.Exists(started));
        // The extra second leaves time for a repeated launch to append its line before the file is
        // read.
        await Task.Delay(1000);
        Assert.Equal(new[] { "/SILENT" }, File.ReadAllLines(started));

        // Once the registry entry is gone, a fresh request fails when it runs instead of being
        // dropped silently.
        Registry.CurrentUser.DeleteSubKeyTree(key);
        ReceiverUpdateService.RequestUninstallAfterGameExit();
        var error = Assert.Throws<InvalidOperationException>(ReceiverUpdateService.RunPendingActionsAfterGameExit);
        Assert.Contains("not registered", error.Message);
    }

    [Fact]
    public async Task OnlyAnAutomaticCheckInsideTheWindowIsSkipped()
    {
        Release("0.5.16", 1);
        // The first automatic check runs and the second falls inside the window. The manual check
        // after them ignores the window.
        Assert.Equal(UpdateCheckStatus.Available, (await ReceiverUpdateService.CheckAsync(false)).Status);
        Assert.Equal(UpdateCheckStatus.Skipped, (await ReceiverUpdateService.CheckAsync(false, CancellationToken.None)).Status);
        Assert.Equal(UpdateCheckStatus.Available, (await ReceiverUpdateService.CheckAsync(true)).Status);
    }

    /// <summary>
    /// These cases pin the running receiver at 0.5.15 revision 22. The same pair is up to date,
    /// revision 23 is newer, and 0.4.99 stays older even at revision 99. The up-to-date message
    /// names 0.5.15.
    /// </summary>
    [Theory]
    [InlineData("0.5.15", 22, false)]
    [InlineData("0.5.15", 23, true)]
    [InlineData("0.4.99", 99, false)]
    public async Task ComparesVersionThenBuildRevision(string version, int buildRevision, bool available)
    {
        Release(version, buildRevision);
        var result = await ReceiverUpdateService.CheckAsync(true);
        Assert.Equal(available ? UpdateCheckStatus.Available : UpdateCheckStatus.UpToDate, result.Status);
        if (!available)
            Assert.Contains("0.5.15", result.Message);
    }

    [Fact]
    public async Task AnInvalidManifestIsAnError()
    {
        // A version that does not parse turns the check into an Error result with no manifest,
        // rather than an exception.
        Release("not-a-version", 1);
        var result = await ReceiverUpdateService.CheckAsync(true);
        Assert.Equal(UpdateCheckStatus.Error, result.Status);
        Assert.Contains("version is invalid", result.Message);
        Assert.Null(result.Manifest);
    }
}
