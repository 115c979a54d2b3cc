/*
 * Runs the built receiver under mono as a separate process, with HOME set to a fresh temporary
 * folder, and checks its exit code and the files it leaves behind. Those are the status written by
 * the installer's repair switch and the arguments a wrapped game receives. The last theory calls
 * ReceiverGameContext in this process instead.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace LanmeFen.CryoRadio.Tests;

public sealed class ProgramTests
{
    [Fact]
    public void RepairIntegrationsSwitchReturnsTheRepairCodeAndWritesItsStatus()
    {
        // A new, empty HOME holds no Steam data, which gives the not-installed and needs-attention
        // results below; the status file lies under HOME/.local/share.
        var home = NewFolder("cryoradio-home-");
        using var receiver = RunReceiver(home, "--repair-integrations --silent --installer");

        // Without Steam, Project Zomboid is not installed and DayZ cannot be identified: attention
        // is needed, which the installer hears as 22.
        Assert.Equal(22, receiver.ExitCode);
        using var status = JsonDocument.Parse(File.ReadAllText(Path.Combine(home, ".local", "share", "LanmeFen", "CryoRadio", "integration-status-v1.json")));
        Assert.Equal("not-installed", status.RootElement.GetProperty("projectZomboid").GetProperty("status").GetString());
        Assert.Equal("needs-attention", status.RootElement.GetProperty("dayZ").GetProperty("status").GetString());
    }

    [Fact]
    public void AsALaunchWrapperStartsTheGameWithSteamsArgumentsInItsFolderAndEndsWithIt()
    {
        // The space at the end of the prefix puts a space in the game's folder path, so the
        // wrapper has to keep that path whole.
        var gameFolder = NewFolder("cryoradio-game ");
        var game = Path.Combine(gameFolder, "Game.sh");
        // The script prints its working folder and then each argument on its own line, so
        // arguments.txt shows where it ran and how its arguments were split.
        File.WriteAllText(game, "#!/bin/sh\nprintf '%s\\n' \"$PWD\" \"$@\" > \"$PWD/arguments.txt\"\n");
        Process.Start("chmod", $"+x \"{game}\"")!.WaitForExit();

        using var receiver = RunReceiver(NewFolder("cryoradio-home-"), $"\"{game}\" -nosteam \"-user two words\"");

        Assert.Equal(0, receiver.ExitCode);
        Assert.Equal(new[] { gameFolder, "-nosteam", "-user two words" }, File.ReadAllLines(Path.Combine(gameFolder, "arguments.txt")));
    }

    /// <summary>
    /// The cases mix backslash and slash paths and a bare file name with an upper-case .EXE; an
    /// unknown executable leaves IsKnown false and both names set to "the game".
    /// </summary>
    [Theory]
    [InlineData(@"C:\Steam\steamapps\common\ProjectZomboid\ProjectZomboid64.exe", "Project Zomboid")]
    [InlineData("/games/ProjectZomboid/ProjectZomboid", "Project Zomboid")]
    [InlineData(@"D:\SteamLibrary\steamapps\common\DayZ\DayZ_x64.exe", "DayZ")]
    [InlineData(@"DayZLauncher.EXE", "DayZ")]
    [InlineData(@"C:\Games\Other\Game.exe", null)]
    public void TheGameIsKnownByItsExecutableName(string executable, string? name)
    {
        ReceiverGameContext.Initialise(executable);
        Assert.Equal(name is not null, ReceiverGameContext.IsKnown);
        Assert.Equal(name ?? "the game", ReceiverGameContext.DisplayName);
        Assert.Equal(name ?? "the game", ReceiverGameContext.CloseName);
    }

    private static string NewFolder(string prefix) =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N"))).FullName;

    private static Process RunReceiver(string home, string arguments)
    {
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "CryoRadioReceiver.exe")}\" {arguments}") { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = home;
        var receiver = Process.Start(start)!;
        // Fails the test if the receiver has not exited within 60 s; ExitCode can be read only
        // after it has.
        Assert.True(receiver.WaitForExit(60_000));
        return receiver;
    }
}
