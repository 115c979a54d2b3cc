/*
 * Exercises the Steam launch-option integration against a Steam folder laid out fresh for each
 * test, with the registry's SteamPath and ActiveUser pointing at it. Configure and repair write a
 * LaunchOptions value into the user's localconfig.vdf that starts the receiver before %command%,
 * and they record their change in a per-game state file. Restore reads that state file back.
 * LaunchOptions and WithoutLaunchOptions read the vdf file so tests can check the new value and
 * that no other line changed. The last test calls VdfText directly on text held in memory.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Win32;
using Xunit;

namespace LanmeFen.CryoRadio.Tests;

public sealed class SteamLaunchIntegrationTests
{
    /// <summary>
    /// Repair writes and restore reads these state files, and the constructor deletes them so no
    /// test restores changes made by another.
    /// </summary>
    private static readonly string PzStatePath = Path.Combine(AppPaths.LocalAppRoot, "steam-launch-integration-v1.json");
    private static readonly string DayZStatePath = Path.Combine(AppPaths.LocalAppRoot, "steam-launch-integration-dayz-v1.json");
    private readonly string _steam;
    private readonly string _localConfig;
    private readonly string _original;

    /// <summary>
    /// A Steam folder laid out by the Steam stand-in in a folder of the test's own, with the two
    /// registry values pointing at it.
    /// </summary>
    public SteamLaunchIntegrationTests()
    {
        var home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cryoradio-steam-" + Guid.NewGuid().ToString("N"))).FullName;
        var layout = new ProcessStartInfo("bash", $"\"{GatewayFixture.RepositoryFile("stubs/steam/make-steam.sh")}\"") { UseShellExecute = false };
        // make-steam.sh builds the folder under HOME, so this keeps the layout inside the test's
        // own temp folder. A non-zero exit fails the test before any registry value is set.
        layout.EnvironmentVariables["HOME"] = home;
        using (var process = Process.Start(layout)!)
        {
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }
        _steam = Path.Combine(home, "Steam");
        _localConfig = Path.Combine(_steam, "userdata", "12345678", "config", "localconfig.vdf");
        // The untouched text is kept so later tests can compare against it after a restore.
        _original = File.ReadAllText(_localConfig);
        Registry.SetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", _steam);
        // The account id matches the userdata folder holding the localconfig.vdf read above.
        SetActiveUser(12345678);
        File.Delete(PzStatePath);
        File.Delete(DayZStatePath);
    }

    private static void SetActiveUser(int id) =>
        Registry.SetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam\ActiveProcess", "ActiveUser", id, RegistryValueKind.DWord);

    private string? LaunchOptions(string appId) =>
        VdfText.Find(File.ReadAllText(_localConfig), new[] { "UserLocalConfigStore", "Software", "Valve", "Steam", "apps", appId, "LaunchOptions" });

    /// <summary>
    /// Drops each line holding the LaunchOptions key, so comparing the rest with the original shows
    /// nothing else was edited.
    /// </summary>
    private static string[] WithoutLaunchOptions(string text) =>
        text.Split('\n').Where(line => !line.Contains("\"LaunchOptions\"")).ToArray();

    [Fact]
    public void InstallerRepairActivatesBothGamesAndRestoreUndoesIt()
    {
        // Repair as run by the installer must mark both games active and point both apps at this
        // process's own executable, quoted, followed by %command%.
        Assert.Equal(0, GameIntegrationRepair.RunFromArguments(new[] { "--repair-integrations", "--silent", "--installer" }));

        using (var status = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppPaths.LocalAppRoot, "integration-status-v1.json"))))
        {
            Assert.Equal("active", status.RootElement.GetProperty("projectZomboid").GetProperty("status").GetString());
            Assert.Equal("active", status.RootElement.GetProperty("dayZ").GetProperty("status").GetString());
        }
        var expected = "\"" + Process.GetCurrentProcess().MainModule!.FileName + "\" %command%";
        Assert.Equal(expected, LaunchOptions("108600"));
        Assert.Equal(expected, LaunchOptions("221100"));
        Assert.Equal(WithoutLaunchOptions(_original), WithoutLaunchOptions(File.ReadAllText(_localConfig)));

        // Restoring both games from their state files must give back the original text exactly,
        // not just equal launch options.
        Assert.Equal(0, SteamLaunchIntegration.RestoreFromStateArguments(new[] { "--steam-restore-state", "--steam-state-path", PzStatePath }));
        Assert.Equal(0, SteamDayZLaunchIntegration.RestoreFromStateArguments(new[] { "--steam-restore-dayz-state", "--steam-state-path", DayZStatePath }));
        Assert.Equal(_original, File.ReadAllText(_localConfig));
    }

    [Fact]
    public void RestoreLeavesLaunchOptionsThePlayerChanged()
    {
        Assert.Equal(0, SteamLaunchIntegration.ConfigureActiveAccountFromArguments(new[] { "--steam-configure-active", "--steam-launcher-path", @"C:\CryoRadio\CryoRadioReceiver.exe", "--steam-state-path", PzStatePath }));
        Assert.Equal("\"C:\\CryoRadio\\CryoRadioReceiver.exe\" %command%", LaunchOptions("108600"));
        // Appending -nosound acts as the player's own edit made after configuration.
        var changed = File.ReadAllText(_localConfig).Replace("%command%", "%command% -nosound");
        File.WriteAllText(_localConfig, changed);

        // Restore still returns 0 but keeps a value that no longer matches the one it wrote.
        Assert.Equal(0, SteamLaunchIntegration.RestoreFromStateArguments(new[] { "--steam-restore-state", "--steam-state-path", PzStatePath }));
        Assert.Equal(changed, File.ReadAllText(_localConfig));
    }

    [Fact]
    public void DayZProbeTellsInstalledFromMissingFromNoAccount()
    {
        // Exit code 0 means an active account with the game installed, and removing the app
        // manifest gives 10. ActiveUser 0 means no account, which makes both probe and configure
        // return a non-zero code.
        var probe = new[] { "--steam-probe-dayz-active" };
        Assert.Equal(0, SteamDayZLaunchIntegration.ProbeActiveAccountFromArguments(probe));
        File.Delete(Path.Combine(_steam, "steamapps", "appmanifest_221100.acf"));
        Assert.Equal(10, SteamDayZLaunchIntegration.ProbeActiveAccountFromArguments(probe));
        SetActiveUser(0);
        Assert.NotEqual(0, SteamDayZLaunchIntegration.ProbeActiveAccountFromArguments(probe));
        Assert.NotEqual(0, SteamDayZLaunchIntegration.ConfigureActiveAccountFromArguments(new[] { "--steam-configure-dayz-active", "--steam-launcher-path", "x", "--steam-state-path", DayZStatePath }));
    }

    [Fact]
    public void EditsKeepCommentsEscapesAndOrderAndCreateMissingSections()
    {
        // The sample mixes a leading comment, a trailing comment on Apps, CRLF line ends, keys
        // cased differently from the lookup paths, and a value with escaped quotes and
        // backslashes.
        const string text = "// Steam keeps this file\r\n\"UserLocalConfigStore\"\r\n{\r\n\t\"Software\"\r\n\t{\r\n\t\t\"valve\"\r\n\t\t{\r\n\t\t\t\"Steam\"\r\n\t\t\t{\r\n\t\t\t\t\"Apps\" // written by Steam\r\n\t\t\t\t{\r\n\t\t\t\t\t\"440\"\r\n\t\t\t\t\t{\r\n\t\t\t\t\t\t\"LaunchOptions\"\t\t\"-path \\\"C:\\\\Games\\\\x\\\"\"\r\n\t\t\t\t\t}\r\n\t\t\t\t}\r\n\t\t\t}\r\n\t\t}\r\n\t}\r\n}\r\n";
        var keys = new[] { "UserLocalConfigStore", "Software", "Valve", "Steam", "apps", "221100", "LaunchOptions" };
        // Lookup ignores key case and unescapes the value, turning each escaped quote into a quote
        // and each doubled backslash into one.
        Assert.Equal("-path \"C:\\Games\\x\"", VdfText.Find(text, new[] { "userlocalconfigstore", "software", "valve", "steam", "apps", "440", "launchoptions" }));

        var set = VdfText.Set(text, keys, "\"C:\\R.exe\" %command%");

        // Set adds the missing 221100 section as the last child of Apps, after 440, one tab deeper
        // than Apps. The new value's quotes and backslash are escaped, and the rest of the text is
        // unchanged.
        Assert.Equal(text.Replace("\t\t\t\t\t}\r\n\t\t\t\t}", "\t\t\t\t\t}\r\n\t\t\t\t\t\"221100\"\r\n\t\t\t\t\t{\r\n\t\t\t\t\t\t\"LaunchOptions\"\t\t\"\\\"C:\\\\R.exe\\\" %command%\"\r\n\t\t\t\t\t}\r\n\t\t\t\t}"), set);
        Assert.Equal("\"C:\\R.exe\" %command%", VdfText.Find(set, keys));
        // Remove takes out only the LaunchOptions line, leaving the now empty 440 braces in place.
        Assert.Equal(text.Replace("\t\t\t\t\t\t\"LaunchOptions\"\t\t\"-path \\\"C:\\\\Games\\\\x\\\"\"\r\n", string.Empty), VdfText.Remove(text, new[] { "UserLocalConfigStore", "Software", "Valve", "Steam", "apps", "440", "LaunchOptions" }));
        // An object still open at the end of the input is rejected rather than read as a missing
        // key.
        Assert.Throws<InvalidDataException>(() => VdfText.Find("\"UserLocalConfigStore\" { \"open\"", keys));
    }
}
