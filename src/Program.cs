/*
 * Dispatches the receiver executable by its first argument: named switches run one-shot Steam,
 * repair or update tasks and return their exit code, no argument runs the tray alone, and anything
 * else is taken as a game that Steam launched. RunReceiver owns the tray and a watcher thread that
 * ends the tray when the game exits or another receiver signals the shared stop-all event. Pending
 * update or uninstall actions run only after both the tray and the game are done.
 */
using System.Diagnostics;

namespace LanmeFen.CryoRadio;

internal static class Program
{
    /// <summary>
    /// Shared by every receiver process: Exit in one tray stops the others.
    /// </summary>
    private const string StopAllEventName = "LanmeFen.CryoRadio.Receiver.StopAll";

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            AppLogger.Initialise("receiver.log");
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // An empty argument list gives null; any unrecognised first argument, such as a game
            // executable path, falls to the default branch.
            switch (args.FirstOrDefault()?.ToLowerInvariant())
            {
                case "--repair-integrations":
                    return GameIntegrationRepair.RunFromArguments(args);
                case "--steam-configure-active":
                    return SteamLaunchIntegration.ConfigureActiveAccountFromArguments(args);
                case "--steam-restore-state":
                    return SteamLaunchIntegration.RestoreFromStateArguments(args);
                case "--steam-probe-dayz-active":
                    return SteamDayZLaunchIntegration.ProbeActiveAccountFromArguments(args);
                case "--steam-configure-dayz-active":
                    return SteamDayZLaunchIntegration.ConfigureActiveAccountFromArguments(args);
                case "--steam-restore-dayz-state":
                    return SteamDayZLaunchIntegration.RestoreFromStateArguments(args);
                case "--run-pending-update":
                    return ReceiverUpdateService.RunPendingUpdateFromArguments(args);
                case null:
                    RunReceiver(null);
                    return 0;
                default:
                    return RunAroundGame(args);
            }
        }
        catch (Exception error)
        {
            // An exception from any mode ends here, so the process returns exit code 1 after
            // logging it.
            AppLogger.Fatal("CryoRadio Receiver failed.", error);
            return 1;
        }
    }

    /// <summary>
    /// Steam's launch options are "&lt;receiver&gt;" %command%, so args[0] is the game's executable
    /// and the rest are its arguments.
    /// </summary>
    private static int RunAroundGame(string[] args)
    {
        ReceiverGameContext.Initialise(args[0]);
        // When the coordinator asks to defer, the receiver returns 0 and starts neither the game
        // nor the tray.
        if (PreLaunchUpdateCoordinator.ShouldDeferGameLaunchForUpdate(ReceiverGameContext.DisplayName))
            return 0;

        var gameFolder = Path.GetDirectoryName(Path.GetFullPath(args[0])) ?? string.Empty;
        if (ReceiverGameContext.DisplayName == "Project Zomboid")
        {
            try
            {
                var backup = DeviceDataGetterProvisioning.PrepareForGameLaunch(gameFolder);
                if (backup is not null)
                    AppLogger.Info("Loose DeviceData getter moved aside for a signed game build: " + backup);
            }
            catch (Exception error)
            {
                AppLogger.Warning("Game launch preparation failed; the game starts anyway: " + error.Message);
            }
        }

        // ProcessStartInfo takes a single command line, so the game's arguments are joined again,
        // each quoted as needed, and the game folder becomes the working directory.
        using var game = Process.Start(new ProcessStartInfo(args[0], string.Join(" ", args.Skip(1).Select(QuoteArgument)))
        {
            UseShellExecute = false,
            WorkingDirectory = gameFolder
        }) ?? throw new InvalidOperationException("The game did not start: " + args[0]);
        AppLogger.Info("Started " + ReceiverGameContext.DisplayName + " (process " + game.Id + ").");
        RunReceiver(game);
        // RunReceiver can return before the game ends, as on Exit or stop-all, so this wait keeps
        // the pending actions below from running while the game is still open.
        game.WaitForExit();
        AppLogger.Info(ReceiverGameContext.DisplayName + " closed.");
        ReceiverUpdateService.RunPendingActionsAfterGameExit();
        return 0;
    }

    /// <summary>
    /// Runs the tray until Exit, stop-all from another receiver or the end of the launched game.
    /// </summary>
    private static void RunReceiver(Process? game)
    {
        using var shutdown = new EventWaitHandle(false, EventResetMode.ManualReset);
        using var stopAll = new EventWaitHandle(false, EventResetMode.ManualReset, StopAllEventName);
        var gameExited = new ManualResetEvent(false);
        // A named manual-reset event stays signalled while any process holds it open, so a
        // stop-all set earlier would end this tray at once; it is cleared first.
        stopAll.Reset();
        if (game is not null)
        {
            game.EnableRaisingEvents = true;
            game.Exited += delegate { gameExited.Set(); };
            // A game that ended before the handler was attached still sets the event, and setting
            // it twice is harmless.
            if (game.HasExited)
                gameExited.Set();
        }

        var watcher = new Thread(() =>
        {
            WaitHandle.WaitAny(new WaitHandle[] { stopAll, gameExited });
            shutdown.Set();
        })
        {
            IsBackground = true,
            Name = "CryoRadio shutdown watcher"
        };
        watcher.Start();
        Application.Run(new ReceiverApplicationContext(shutdown, stopAll));
        // Wakes the watcher when the tray ended on its own, so Join can return.
        gameExited.Set();
        watcher.Join();
        // With a game, RunAroundGame runs these after the game exits instead.
        if (game is null)
            ReceiverUpdateService.RunPendingActionsAfterGameExit();
    }

    /// <summary>
    /// An argument with no space, tab or quote passes unchanged; any other is wrapped in quotes
    /// with inner quotes escaped, and an empty one becomes "" so it still counts. Example: a"b
    /// becomes "a\"b".
    /// </summary>
    private static string QuoteArgument(string argument) =>
        argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '"' }) < 0
            ? argument
            : "\"" + argument.Replace("\"", "\\\"") + "\"";
}
