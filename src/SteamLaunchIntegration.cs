using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace LanmeFen.CryoRadio;

/// <summary>
/// Makes Steam start the receiver around a game: the active account's launch options for the game
/// become "&lt;launcher&gt;" %command%. A state file records what was there before, so that restore
/// can put it back.
/// </summary>
internal static class SteamLaunchIntegration
{
    private const int ProjectZomboidAppId = 108600;

    internal static int ConfigureActiveAccountFromArguments(string[] args) => Configure(args, ProjectZomboidAppId);

    internal static int RestoreFromStateArguments(string[] args) => Restore(args);

    /// <summary>
    /// The state file is written before localconfig.vdf, so a failure between the two can always
    /// be rolled back.
    /// </summary>
    internal static int Configure(string[] args, int appId)
    {
        try
        {
            var launcher = RequiredArgument(args, "--steam-launcher-path");
            var statePath = RequiredArgument(args, "--steam-state-path");
            var accountId = ActiveAccountId();
            var localConfigPath = Path.Combine(SteamFolder(), "userdata", accountId, "config", "localconfig.vdf");
            var text = File.ReadAllText(localConfigPath, Encoding.UTF8);
            var keys = LaunchOptionsKeys(appId);
            var previous = VdfText.Find(text, keys);
            var value = "\"" + launcher + "\" %command%";
            AtomicJsonFile.Write(statePath, new SteamLaunchState
            {
                schema = 1,
                app_id = appId,
                account_id = accountId,
                localconfig_path = localConfigPath,
                launch_options_existed = previous is not null,
                previous_launch_options = previous,
                launch_options = value
            });
            AtomicJsonFile.WriteRaw(localConfigPath, VdfText.Set(text, keys, value));
            AppLogger.Info($"Steam launch options for app {appId} now start the receiver.");
            return 0;
        }
        catch (Exception error)
        {
            AppLogger.Warning($"Steam launch integration for app {appId} failed: {error.Message}");
            return 1;
        }
    }

    /// <summary>
    /// Launch options that the player changed since configure are left as they are.
    /// </summary>
    internal static int Restore(string[] args)
    {
        try
        {
            var statePath = RequiredArgument(args, "--steam-state-path");
            var state = JsonSerializer.Deserialize<SteamLaunchState>(File.ReadAllText(statePath, Encoding.UTF8));
            if (state is null || state.schema != 1 || state.localconfig_path is null || state.launch_options is null)
                throw new InvalidDataException("Steam launch integration state is invalid.");
            var text = File.ReadAllText(state.localconfig_path, Encoding.UTF8);
            var keys = LaunchOptionsKeys(state.app_id);
            if (!string.Equals(VdfText.Find(text, keys), state.launch_options, StringComparison.Ordinal))
            {
                AppLogger.Info($"Steam launch options for app {state.app_id} were changed by the player and are left as they are.");
                return 0;
            }
            AtomicJsonFile.WriteRaw(
                state.localconfig_path,
                state.launch_options_existed
                    ? VdfText.Set(text, keys, state.previous_launch_options ?? string.Empty)
                    : VdfText.Remove(text, keys));
            AppLogger.Info($"Steam launch options for app {state.app_id} were restored.");
            return 0;
        }
        catch (Exception error)
        {
            AppLogger.Warning("Steam launch integration restore failed: " + error.Message);
            return 1;
        }
    }

    internal static string SteamFolder()
    {
        using var steam = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
        var path = steam?.GetValue("SteamPath") as string;
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            throw new DirectoryNotFoundException("Steam is not installed for this user.");
        return path!;
    }

    /// <summary>
    /// Steam keeps the signed-in account's id in ActiveUser; 0 or no value means nobody is signed in.
    /// </summary>
    internal static string ActiveAccountId()
    {
        using var active = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam\ActiveProcess");
        var id = active?.GetValue("ActiveUser") is int value ? unchecked((uint)value) : 0u;
        if (id == 0)
            throw new InvalidOperationException("No Steam account is signed in.");
        return id.ToString(CultureInfo.InvariantCulture);
    }

    private static string[] LaunchOptionsKeys(int appId) =>
        new[] { "UserLocalConfigStore", "Software", "Valve", "Steam", "apps", appId.ToString(CultureInfo.InvariantCulture), "LaunchOptions" };

    private static string RequiredArgument(string[] args, string name)
    {
        var index = Array.FindIndex(args, arg => string.Equals(arg, name, StringComparison.OrdinalIgnoreCase));
        if (index < 0 || index + 1 >= args.Length || string.IsNullOrWhiteSpace(args[index + 1]))
            throw new ArgumentException("Missing " + name + ".");
        return args[index + 1];
    }

    private sealed class SteamLaunchState
    {
        public int schema { get; set; }
        public int app_id { get; set; }
        public string? account_id { get; set; }
        public string? localconfig_path { get; set; }
        public bool launch_options_existed { get; set; }
        public string? previous_launch_options { get; set; }
        public string? launch_options { get; set; }
    }
}

/// <summary>
/// DayZ's integration is the same as Project Zomboid's with DayZ's app id, plus a probe of whether
/// the game is installed.
/// </summary>
internal static class SteamDayZLaunchIntegration
{
    private const int DayZAppId = 221100;

    /// <summary>
    /// 0 when DayZ's app manifest is in one of Steam's libraries, 10 when it is not, 1 when there is
    /// no Steam folder or no signed-in account.
    /// </summary>
    internal static int ProbeActiveAccountFromArguments(string[] args)
    {
        try
        {
            SteamLaunchIntegration.SteamFolder();
            SteamLaunchIntegration.ActiveAccountId();
            return DeviceDataGetterProvisioning.DiscoverSteamLibraryRoots()
                .Any(library => File.Exists(Path.Combine(library, "steamapps", $"appmanifest_{DayZAppId}.acf")))
                ? 0
                : 10;
        }
        catch (Exception error)
        {
            AppLogger.Warning("DayZ installation probe failed: " + error.Message);
            return 1;
        }
    }

    internal static int ConfigureActiveAccountFromArguments(string[] args) => SteamLaunchIntegration.Configure(args, DayZAppId);

    internal static int RestoreFromStateArguments(string[] args) => SteamLaunchIntegration.Restore(args);
}
