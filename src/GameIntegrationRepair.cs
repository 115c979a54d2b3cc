/*
 * Checks and, where possible, sets up the Steam launch integration for Project Zomboid and DayZ,
 * then records the outcome. RunFromArguments looks for running Steam and game processes once and
 * passes those flags to one repair routine per game. It then writes both results to a JSON status
 * file and optionally shows a dialog. Each routine returns an IntegrationResult whose Status
 * string drives the installer exit code and the dialog text. State files under the local app root
 * mark a game as integrated. When configuration fails, the routines try to undo partial changes
 * through the restore and remove entry points before reporting.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace LanmeFen.CryoRadio;

internal static class GameIntegrationRepair
{
    /// <summary>
    /// Presence of this file counts as the Project Zomboid Steam integration being in place. It is
    /// also passed as the state path to the configure and restore calls.
    /// </summary>
    private static readonly string PzSteamStatePath = Path.Combine(
        AppPaths.LocalAppRoot,
        "steam-launch-integration-v1.json");

    /// <summary>
    /// Same role as the Project Zomboid state file but for DayZ; its existence alone makes DayZ
    /// count as active.
    /// </summary>
    private static readonly string DayZSteamStatePath = Path.Combine(
        AppPaths.LocalAppRoot,
        "steam-launch-integration-dayz-v1.json");

    /// <summary>
    /// Checked before installing the device data getter, so that a rollback removes the getter only
    /// when this run created its state.
    /// </summary>
    private static readonly string GetterStatePath = Path.Combine(
        AppPaths.LocalAppRoot,
        "device-data-getter-install-v1.json");

    /// <summary>
    /// Read for the failure text after a getter install fails, and deleted when it only reports
    /// that Project Zomboid is absent.
    /// </summary>
    private static readonly string GetterErrorPath = Path.Combine(
        AppPaths.LocalAppRoot,
        "device-data-getter-error.txt");

    /// <summary>
    /// Status JSON rewritten on every run, including the exception path.
    /// </summary>
    private static readonly string StatusPath = Path.Combine(
        AppPaths.LocalAppRoot,
        "integration-status-v1.json");

    /// <summary>
    /// Outside installer mode this returns 0 whatever the outcome. With --installer, statuses are
    /// ranked across both games: any pending-steam-close gives 20, else any pending-game-close
    /// gives 21, else any needs-attention gives 22. Example: Project Zomboid pending-game-close
    /// with DayZ pending-steam-close yields 20, because the Steam check comes first.
    /// </summary>
    internal static int RunFromArguments(string[] args)
    {
        // Flags match case-insensitively at any position in args.
        var silent = HasArgument(args, "--silent");
        var installer = HasArgument(args, "--installer");
        try
        {
            AppPaths.EnsureBaseDirectories();
            var executable = Environment.ProcessPath
                             ?? throw new InvalidOperationException(
                                 "Receiver executable path is unavailable.");

            // Processes are checked once, before either repair, so both games are judged on the
            // same snapshot.
            var steamRunning = AnyProcess("steam", "steamwebhelper");
            var pzRunning = AnyProcess(
                "ProjectZomboid64",
                "ProjectZomboid");
            var dayZRunning = AnyProcess(
                "DayZ_x64",
                "DayZLauncher",
                "DayZ");

            // Project Zomboid runs first, and DayZ is attempted whatever its result, so one game
            // failing does not stop the other.
            var pz = RepairProjectZomboid(executable, steamRunning, pzRunning);
            var dayZ = RepairDayZ(executable, steamRunning, dayZRunning);
            // Status is written before the dialog, so the file is current even while the dialog
            // waits.
            WriteStatus(pz, dayZ);
            if (!silent)
                ShowResult(pz, dayZ);

            if (!installer)
                return 0;
            if (string.Equals(pz.Status, "pending-steam-close", StringComparison.Ordinal)
                || string.Equals(dayZ.Status, "pending-steam-close", StringComparison.Ordinal))
                return 20;
            if (string.Equals(pz.Status, "pending-game-close", StringComparison.Ordinal)
                || string.Equals(dayZ.Status, "pending-game-close", StringComparison.Ordinal))
                return 21;
            if (string.Equals(pz.Status, "needs-attention", StringComparison.Ordinal)
                || string.Equals(dayZ.Status, "needs-attention", StringComparison.Ordinal))
                return 22;
            return 0;
        }
        catch (Exception error)
        {
            // Any exception is recorded for both games as needs-attention with code 99 and the
            // exception message.
            var failure = new IntegrationResult(
                "needs-attention",
                99,
                error.Message);
            // Writing status can itself fail here; that failure is swallowed so the message and
            // exit code below still happen.
            try
            {
                WriteStatus(failure, failure);
            }
            catch { }

            if (!silent)
                MessageBox.Show(
                    "CryoRadio Receiver is installed, but game integration "
                    + "could not be checked safely." + Environment.NewLine
                    + Environment.NewLine
                    + "Close Steam and all supported games, then run "
                    + "\"Enable or Repair Game Integrations\" again.",
                    "CryoRadio game integrations",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            // Installer mode maps the exception to 22, the same code used for needs-attention.
            return installer
                ? 22
                : 0;
        }
    }

    /// <summary>
    /// Order of checks: if the state file exists and the getter is ready, return at once. A running
    /// Steam defers only when no state file exists, and a running game always defers. An existing
    /// state file leads to a getter reinstall only. Otherwise the getter is installed and Steam
    /// configured, with rollback if configuration fails.
    /// </summary>
    private static IntegrationResult RepairProjectZomboid(
        string executable,
        bool steamRunning,
        bool pzRunning)
    {
        var activeState = File.Exists(PzSteamStatePath);
        var getterState = File.Exists(GetterStatePath);
        if (activeState && DeviceDataGetterProvisioning.IsGameIntegrationReady())
            return new IntegrationResult(
                "active",
                0,
                "Project Zomboid integration is already active.");

        // With a state file present but the getter not ready, a running Steam does not stop the
        // reinstall path below.
        if (steamRunning && !activeState)
            return new IntegrationResult(
                "pending-steam-close",
                0,
                "Steam is running; Project Zomboid integration was deferred.");
        if (pzRunning)
            return new IntegrationResult(
                "pending-game-close",
                0,
                "Project Zomboid is running; integration was deferred.");

        // State file exists but getter is not ready: only the getter is reinstalled, and a nonzero
        // exit code from it becomes the result code.
        if (activeState)
        {
            var repair = DeviceDataGetterProvisioning.InstallFromArguments(
                Array.Empty<string>());
            return repair == 0
                ? new IntegrationResult(
                    "active",
                    0,
                    "Project Zomboid integration was repaired.")
                : new IntegrationResult(
                    "needs-attention",
                    repair,
                    ReadDiagnostic(GetterErrorPath));
        }

        // True when the getter state file was absent before this install.
        var createdGetterState = !getterState;
        var install = DeviceDataGetterProvisioning.InstallFromArguments(
            Array.Empty<string>());
        if (install != 0)
        {
            var diagnostic = ReadDiagnostic(GetterErrorPath);
            // A missing game is recognised by a fixed message in the diagnostic and reported as
            // not-installed rather than as a failure. The error file is removed so that message
            // does not remain.
            if (IsProjectZomboidNotInstalled(diagnostic))
            {
                DeleteBestEffort(GetterErrorPath);
                return new IntegrationResult(
                    "not-installed",
                    install,
                    "Project Zomboid is not installed.");
            }
            return new IntegrationResult(
                "needs-attention",
                install,
                diagnostic);
        }

        // True only when no getter state existed beforehand and one exists now, so rollback
        // removes only what this run added.
        var transactionCreatedGetterState = createdGetterState
                                             && File.Exists(GetterStatePath);
        var configure = SteamLaunchIntegration.ConfigureActiveAccountFromArguments(new[]
        {
            "--steam-configure-active",
            "--steam-launcher-path",
            executable,
            "--steam-state-path",
            PzSteamStatePath
        });
        // Success needs both a zero exit code and the state file on disk.
        if (configure == 0 && File.Exists(PzSteamStatePath))
            return new IntegrationResult(
                "active",
                0,
                "Project Zomboid integration was activated.");

        // Rollback restores the Steam state first, then removes the getter only if this run
        // created it. If any step fails, the detail switches to the support message; the code
        // stays the configure exit code either way.
        var steamRolledBack = RollBackPzSteamState();
        var getterRolledBack = true;
        if (transactionCreatedGetterState)
        {
            getterRolledBack = DeviceDataGetterProvisioning.RemoveFromArguments(
                Array.Empty<string>()) == 0;
        }
        var fullyRolledBack = steamRolledBack && getterRolledBack;
        return new IntegrationResult(
            "needs-attention",
            configure,
            fullyRolledBack
                ? "Project Zomboid integration could not be activated; partial changes were rolled back."
                : "Project Zomboid integration failed and requires support before retrying.");
    }

    /// <summary>
    /// Unlike Project Zomboid, a DayZ state file alone means active, and a running Steam always
    /// defers. A probe runs before configuring, so a missing game is reported before any
    /// configuration is attempted.
    /// </summary>
    private static IntegrationResult RepairDayZ(
        string executable,
        bool steamRunning,
        bool dayZRunning)
    {
        var activeState = File.Exists(DayZSteamStatePath);
        if (activeState)
            return new IntegrationResult(
                "active",
                0,
                "DayZ integration is already active.");

        if (steamRunning)
            return new IntegrationResult(
                "pending-steam-close",
                0,
                "Steam is running; DayZ integration was deferred.");
        if (dayZRunning)
            return new IntegrationResult(
                "pending-game-close",
                0,
                "DayZ is running; integration was deferred.");

        var probe = SteamDayZLaunchIntegration.ProbeActiveAccountFromArguments(new[]
        {
            "--steam-probe-dayz-active"
        });
        // Probe exit code 10 is treated as not installed; any other nonzero code stops before
        // configuration.
        if (probe == 10)
            return new IntegrationResult(
                "not-installed",
                probe,
                "DayZ is not installed for the selected Steam account.");
        if (probe != 0)
            return new IntegrationResult(
                "needs-attention",
                probe,
                "DayZ installation could not be identified safely.");

        var configure = SteamDayZLaunchIntegration.ConfigureActiveAccountFromArguments(new[]
        {
            "--steam-configure-dayz-active",
            "--steam-launcher-path",
            executable,
            "--steam-state-path",
            DayZSteamStatePath
        });
        if (configure == 0 && File.Exists(DayZSteamStatePath))
            return new IntegrationResult(
                "active",
                0,
                "DayZ integration was activated.");

        // Only the Steam state is rolled back; DayZ has no getter step.
        var rolledBack = RollBackDayZSteamState();
        return new IntegrationResult(
            "needs-attention",
            configure,
            rolledBack
                ? "DayZ integration could not be activated; partial changes were rolled back."
                : "DayZ integration failed and requires support before retrying.");
    }

    /// <summary>
    /// Returns true when there is nothing to undo or the restore succeeded. The state file is
    /// deleted only after a successful restore, so after a failed restore it stays in place and the
    /// next run still treats the integration as present.
    /// </summary>
    private static bool RollBackPzSteamState()
    {
        if (!File.Exists(PzSteamStatePath))
            return true;
        if (SteamLaunchIntegration.RestoreFromStateArguments(new[]
            {
                "--steam-restore-state",
                "--steam-state-path",
                PzSteamStatePath
            }) != 0)
            return false;
        DeleteBestEffort(PzSteamStatePath);
        return true;
    }

    /// <summary>
    /// Same contract as the Project Zomboid rollback, using the DayZ restore entry point.
    /// </summary>
    private static bool RollBackDayZSteamState()
    {
        if (!File.Exists(DayZSteamStatePath))
            return true;
        if (SteamDayZLaunchIntegration.RestoreFromStateArguments(new[]
            {
                "--steam-restore-dayz-state",
                "--steam-state-path",
                DayZSteamStatePath
            }) != 0)
            return false;
        DeleteBestEffort(DayZSteamStatePath);
        return true;
    }

    /// <summary>
    /// Case-insensitive substring match, so surrounding text in the diagnostic does not matter;
    /// blank input gives false.
    /// </summary>
    private static bool IsProjectZomboidNotInstalled(string diagnostic)
    {
        return !string.IsNullOrWhiteSpace(diagnostic)
               && diagnostic.IndexOf(
                       "No Project Zomboid installation was found in discovered Steam libraries.",
                       StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Never returns null or blank: a missing, empty or unreadable file gives fixed placeholder
    /// text, so the result Detail always has content.
    /// </summary>
    private static string ReadDiagnostic(string path)
    {
        try
        {
            if (!File.Exists(path))
                return "No diagnostic was written.";
            var text = File.ReadAllText(path, Encoding.UTF8).Trim();
            return string.IsNullOrWhiteSpace(text)
                ? "No diagnostic was written."
                : text;
        }
        catch
        {
            return "Diagnostic could not be read.";
        }
    }

    /// <summary>
    /// Errors are swallowed, and File.Delete also does nothing when the file is absent.
    /// </summary>
    private static void DeleteBestEffort(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch { }
    }

    /// <summary>
    /// Checks names in order and stops at the first one with a running process. Every Process
    /// object returned is disposed before moving on. Names carry no .exe extension, as
    /// GetProcessesByName expects.
    /// </summary>
    private static bool AnyProcess(params string[] names)
    {
        foreach (var name in names)
        {
            var processes = Process.GetProcessesByName(name);
            var found = processes.Length > 0;
            foreach (var process in processes)
                process.Dispose();
            if (found)
                return true;
        }
        return false;
    }

    private static bool HasArgument(
        IEnumerable<string> args,
        string expected)
    {
        return args.Any(value => string.Equals(
            value,
            expected,
            StringComparison.OrdinalIgnoreCase));
    }

    private static void WriteStatus(
        IntegrationResult pz,
        IntegrationResult dayZ)
    {
        // The anonymous object fixes the JSON shape: schema, a state label, update time in Unix
        // milliseconds, then status, code and detail for each game.
        var status = new
        {
            schema = 1,
            state = "0.5.15-unified-pz-dayz-r22-signed-game-compatibility",
            updated_unix_ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            projectZomboid = new
            {
                status = pz.Status,
                code = pz.Code,
                detail = pz.Detail
            },
            dayZ = new
            {
                status = dayZ.Status,
                code = dayZ.Code,
                detail = dayZ.Detail
            }
        };
        Directory.CreateDirectory(Path.GetDirectoryName(StatusPath)
                                  ?? throw new InvalidOperationException(
                                      "Integration status path has no parent directory."));
        // Written to a sibling temporary file and then moved over the target with overwrite, so
        // the status file is replaced in one step rather than written in place.
        var temporary = StatusPath + ".tmp";
        var json = JsonSerializer.Serialize(status, new JsonSerializerOptions
        {
            WriteIndented = true
        });
        // UTF-8 without a byte-order mark, with a trailing newline.
        File.WriteAllText(temporary, json + Environment.NewLine, new UTF8Encoding(false));
        File.Move(temporary, StatusPath, true);
    }

    /// <summary>
    /// Pending takes precedence over needs-attention for the advice text, but the warning icon
    /// depends on needs-attention alone. Example: one game pending and the other needing attention
    /// gives the close-Steam advice with a warning icon.
    /// </summary>
    private static void ShowResult(IntegrationResult pz, IntegrationResult dayZ)
    {
        var message = "Project Zomboid: " + FriendlyStatus(pz.Status)
                      + Environment.NewLine + "DayZ: "
                      + FriendlyStatus(dayZ.Status);
        var pending = pz.Status.StartsWith("pending-", StringComparison.Ordinal)
                      || dayZ.Status.StartsWith("pending-", StringComparison.Ordinal);
        var attention = string.Equals(pz.Status, "needs-attention", StringComparison.Ordinal)
                        || string.Equals(dayZ.Status, "needs-attention", StringComparison.Ordinal);
        if (pending)
            message += Environment.NewLine + Environment.NewLine
                       + "Close Steam and both games, then run "
                       + "\"Enable or Repair Game Integrations\" again.";
        else if (attention)
            message += Environment.NewLine + Environment.NewLine
                       + "One integration needs attention. The Receiver core "
                       + "and any working game integration were preserved.";
        else
            message += Environment.NewLine + Environment.NewLine
                       + "No Receiver reinstall is required if one supported "
                       + "game is absent.";
        MessageBox.Show(
            message,
            "CryoRadio game integrations",
            MessageBoxButtons.OK,
            attention ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }

    /// <summary>
    /// Unknown status strings are shown unchanged.
    /// </summary>
    private static string FriendlyStatus(string status)
    {
        return status switch
        {
            "active" => "Active",
            "not-installed" => "Not installed",
            "pending-steam-close" => "Pending - close Steam",
            "pending-game-close" => "Pending - close game",
            "needs-attention" => "Needs attention",
            _ => status
        };
    }

    /// <summary>
    /// Immutable result of one game's repair. Code is 0 for success or deferral; otherwise it is
    /// the exit code of the deciding step, or 99 after an exception.
    /// </summary>
    private sealed class IntegrationResult
    {
        internal IntegrationResult(string status, int code, string detail)
        {
            Status = status;
            Code = code;
            Detail = detail;
        }

        internal string Status { get; }
        internal int Code { get; }
        internal string Detail { get; }
    }
}
