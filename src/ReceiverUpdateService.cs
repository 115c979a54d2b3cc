/*
 * Keeps the receiver up to date through files in the update folder. CheckAsync fetches the
 * gateway's manifest, with automatic checks throttled to one per ten minutes through the update
 * state file, and compares version and build revision with the running build.
 * DownloadAndStageAsync saves a verified installer and records it as pending. After the game
 * exits, RunPendingActionsAfterGameExit either starts the registered uninstaller or launches a
 * helper copy of this executable with --run-pending-update and the current process id. That helper
 * waits for the process to end, checks the installer's hash again, deletes the record and starts
 * setup.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace LanmeFen.CryoRadio;

/// <summary>
/// Checks the gateway's update manifest, downloads and verifies a newer installer into the update
/// folder, and runs it, or the uninstaller the player asked for, once the game has closed.
/// </summary>
internal static class ReceiverUpdateService
{
    /// <summary>
    /// Together with RunningBuildRevision, the build that manifests are compared against.
    /// </summary>
    private static readonly Version RunningVersion = new(0, 5, 15);
    private const int RunningBuildRevision = 22;
    /// <summary>
    /// 10 * 60 * 1000 = 600000 ms, ten minutes.
    /// </summary>
    private const long AutomaticCheckIntervalMs = 10 * 60 * 1000;
    /// <summary>
    /// One client shared by all requests, each limited to 60 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// The file's presence is the request; its contents are not read.
    /// </summary>
    private static string UninstallRequestPath => Path.Combine(AppPaths.UpdateDirectory, "uninstall-request-v1.json");

    /// <summary>
    /// Never throws: every failure is an Error result with a readable message.
    /// </summary>
    internal static async Task<UpdateCheckResult> CheckAsync(bool manual, CancellationToken cancellationToken = default)
    {
        try
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // A manual check ignores the throttle. Example: an automatic check 9 minutes after the
            // last gives 540000 < 600000 and returns Skipped without a request.
            if (!manual && File.Exists(AppPaths.UpdateStatePath)
                && JsonSerializer.Deserialize<UpdateState>(File.ReadAllText(AppPaths.UpdateStatePath)) is { } last
                && now - last.checked_at_ms < AutomaticCheckIntervalMs)
                return new UpdateCheckResult(UpdateCheckStatus.Skipped, null, "The Receiver was checked for updates less than ten minutes ago.");

            var manifestUri = GatewayConfiguration.Load().EffectiveUpdateManifestUri;
            using var response = await Http.GetAsync(manifestUri, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"The update server answered {(int)response.StatusCode} {response.ReasonPhrase}.");
            var manifest = JsonSerializer.Deserialize<ReceiverUpdateManifest>(await response.Content.ReadAsStringAsync().ConfigureAwait(false))
                           ?? throw new InvalidDataException("The update manifest is empty.");
            manifest.Validate();
            // The check time is recorded only after the manifest validates, so a failed check does
            // not start the ten-minute window.
            AtomicJsonFile.Write(AppPaths.UpdateStatePath, new UpdateState
            {
                checked_at_ms = now,
                version = manifest.VersionText,
                build_revision = manifest.BuildRevision
            });

            var order = manifest.Version!.CompareTo(RunningVersion);
            // Version decides first and build revision only on an equal version: 0.5.15 build 23
            // is Available, while 0.5.14 of any build is UpToDate.
            if (order > 0 || (order == 0 && manifest.BuildRevision > RunningBuildRevision))
                return new UpdateCheckResult(UpdateCheckStatus.Available, manifest, "CryoRadio Receiver " + manifest.Version + " is available.");
            return new UpdateCheckResult(UpdateCheckStatus.UpToDate, null, $"CryoRadio Receiver {RunningVersion} (build {RunningBuildRevision}) is up to date.");
        }
        catch (Exception error)
        {
            AppLogger.Warning("Receiver update check failed: " + error.Message);
            return new UpdateCheckResult(UpdateCheckStatus.Error, null, "The Receiver update check failed." + Environment.NewLine + Environment.NewLine + error.Message);
        }
    }

    /// <summary>
    /// The installer is downloaded under a temporary name and gets its final name only once its size
    /// and SHA-256 match the manifest; a rejected download leaves neither the file nor the record.
    /// </summary>
    internal static async Task DownloadAndStageAsync(ReceiverUpdateManifest manifest, CancellationToken cancellationToken = default)
    {
        AppPaths.EnsureBaseDirectories();
        // The final name carries version and revision; the download goes to a .download file
        // beside it.
        var installerPath = Path.Combine(AppPaths.UpdateDirectory, $"CryoRadioReceiverSetup-{manifest.Version}-r{manifest.BuildRevision}.exe");
        var temporaryPath = installerPath + ".download";
        try
        {
            // ResponseHeadersRead streams the body to disk instead of buffering it in memory.
            using (var response = await Http.GetAsync(manifest.InstallerUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"The update download answered {(int)response.StatusCode} {response.ReasonPhrase}.");
                using var output = File.Create(temporaryPath);
                await response.Content.CopyToAsync(output).ConfigureAwait(false);
            }
            var length = new FileInfo(temporaryPath).Length;
            // An InstallerBytes of 0 skips the size check, but the SHA-256 is always compared.
            if (manifest.InstallerBytes != 0 && length != manifest.InstallerBytes)
                throw new InvalidDataException($"The downloaded update has {length} bytes; the manifest says {manifest.InstallerBytes}.");
            if (!string.Equals(Sha256Of(temporaryPath), manifest.InstallerSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The downloaded update does not match its SHA-256.");
            // Overwrite replaces a file staged earlier for the same version and revision.
            File.Move(temporaryPath, installerPath, overwrite: true);
            // The record is written only after the move, so it always names a file that passed
            // both checks.
            AtomicJsonFile.Write(AppPaths.PendingUpdatePath, new PendingUpdate
            {
                schema = 1,
                version = manifest.VersionText,
                build_revision = manifest.BuildRevision,
                installer_path = installerPath,
                installer_sha256 = manifest.InstallerSha256,
                installer_bytes = length
            });
            AppLogger.Info("Receiver update " + manifest.Version + " was downloaded and verified.");
        }
        finally
        {
            // After a successful move the temporary file no longer exists, and File.Delete does
            // nothing for a missing file; on failure the exception still reaches the caller.
            File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// Starts a second receiver process that waits for this one to exit and then runs the staged
    /// installer (--run-pending-update).
    /// </summary>
    internal static void SchedulePendingInstallerAfterCurrentProcessExits()
    {
        // Verifying first means an invalid record or a changed installer throws before any helper
        // starts.
        ReadVerifiedPendingUpdate();
        using var current = Process.GetCurrentProcess();
        // The helper gets this process's id as its second argument, which
        // RunPendingUpdateFromArguments waits on.
        using var helper = Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--run-pending-update " + current.Id.ToString(CultureInfo.InvariantCulture))
        {
            UseShellExecute = false
        });
        AppLogger.Info("Receiver update will install after this process exits.");
    }

    internal static int RunPendingUpdateFromArguments(string[] args)
    {
        // NumberStyles.None accepts digits only; with no valid id the helper does not wait.
        if (args.Length > 1 && int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out var processId))
        {
            try
            {
                // GetProcessById throws ArgumentException when no process has that id.
                using var waited = Process.GetProcessById(processId);
                // Polled, because Mono's WaitForExit returns at once for a process it did not start.
                while (!waited.HasExited)
                    Thread.Sleep(250);
            }
            catch (ArgumentException)
            {
                // The process has already exited.
            }
        }
        // Verified again after the wait, since the file could have changed while staged.
        var pending = ReadVerifiedPendingUpdate();
        // The record is deleted before setup starts, so one record starts the installer at most
        // once.
        File.Delete(AppPaths.PendingUpdatePath);
        Start(pending.installer_path!, string.Empty);
        AppLogger.Info("Receiver update " + pending.version + " setup started.");
        return 0;
    }

    /// <summary>
    /// Throws when the request cannot be recorded, so the tray keeps the receiver running.
    /// </summary>
    internal static void RequestUninstallAfterGameExit()
    {
        // Only the schema and the request time are stored.
        AtomicJsonFile.Write(UninstallRequestPath, new
        {
            schema = 1,
            requested_at_ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });
    }

    /// <summary>
    /// An uninstall request comes before a staged update.
    /// </summary>
    internal static void RunPendingActionsAfterGameExit()
    {
        // An uninstall request is acted on and returns, leaving any staged update unscheduled.
        if (File.Exists(UninstallRequestPath))
        {
            // The request is removed before the lookup, so it is gone even when the next line
            // throws.
            File.Delete(UninstallRequestPath);
            var command = FindUninstallCommand() ?? throw new InvalidOperationException("The CryoRadio Receiver uninstaller is not registered.");
            // UninstallString is a command line: a quoted program path may be followed by arguments.
            var quoted = command.StartsWith("\"", StringComparison.Ordinal) ? command.IndexOf('"', 1) : -1;
            if (quoted > 0)
                Start(command.Substring(1, quoted - 1), command.Substring(quoted + 1).Trim());
            else
                Start(command, string.Empty);
            AppLogger.Info("Receiver uninstaller started.");
            return;
        }
        if (File.Exists(AppPaths.PendingUpdatePath))
            SchedulePendingInstallerAfterCurrentProcessExits();
    }

    private static string? FindUninstallCommand()
    {
        // The per-user hive is searched before the machine hive, and the first entry whose
        // DisplayName matches exactly and case-sensitively wins.
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            using var uninstall = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
            foreach (var name in uninstall?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                using var entry = uninstall!.OpenSubKey(name);
                if (entry?.GetValue("DisplayName") as string == "CryoRadio Receiver" && entry.GetValue("UninstallString") is string command && !string.IsNullOrWhiteSpace(command))
                    return command.Trim();
            }
        }
        return null;
    }

    private static PendingUpdate ReadVerifiedPendingUpdate()
    {
        // A missing record file throws from ReadAllText, so callers fail when no update is staged.
        var pending = JsonSerializer.Deserialize<PendingUpdate>(File.ReadAllText(AppPaths.PendingUpdatePath));
        if (pending is null || pending.schema != 1 || string.IsNullOrWhiteSpace(pending.installer_path))
            throw new InvalidDataException("The staged Receiver update record is invalid.");
        // The file at the recorded path is hashed again, so a file changed since staging is
        // rejected.
        if (!string.Equals(Sha256Of(pending.installer_path!), pending.installer_sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The staged Receiver update no longer matches its SHA-256.");
        return pending;
    }

    private static void Start(string program, string arguments)
    {
        // Started through the shell; disposing only releases the process handle and does not wait
        // for it.
        using var started = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = true });
    }

    private static string Sha256Of(string path)
    {
        using var stream = File.OpenRead(path);
        // Lower-case hex; the comparisons with manifest and record values ignore case anyway.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Property names match the JSON keys as stored.
    /// </summary>
    private sealed class UpdateState
    {
        public long checked_at_ms { get; set; }
        public string? version { get; set; }
        public int build_revision { get; set; }
    }

    private sealed class PendingUpdate
    {
        public int schema { get; set; }
        public string? version { get; set; }
        public int build_revision { get; set; }
        public string? installer_path { get; set; }
        public string? installer_sha256 { get; set; }
        public long installer_bytes { get; set; }
    }
}
