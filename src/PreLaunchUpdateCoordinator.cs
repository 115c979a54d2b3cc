/*
 * Blocks the calling thread while the Receiver update service checks for an update, downloads and
 * stages it, and schedules its installer, asking the player through message boxes along the way.
 * It returns true only when the player accepted and both staging and scheduling finished; the
 * caller then skips this launch.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace LanmeFen.CryoRadio;

/// <summary>
/// Runs a fail-open Receiver update check immediately before a game launch.
/// If the player declines, the game still launches normally.
/// </summary>
internal static class PreLaunchUpdateCoordinator
{
    internal static bool ShouldDeferGameLaunchForUpdate(string gameDisplayName)
    {
        try
        {
            // Blocks synchronously on the async check with no cancellation.
            var result = ReceiverUpdateService
                .CheckAsync(false, CancellationToken.None)
                .GetAwaiter()
                .GetResult();

            // Any status other than Available, or a missing manifest, lets the game start.
            if (result.Status != UpdateCheckStatus.Available || result.Manifest == null)
            {
                AppLogger.Info("Pre-launch Receiver update check completed before " + gameDisplayName + "; no update is required.");
                return false;
            }

            var manifest = result.Manifest;
            // Blank release notes are replaced with generic text so the prompt is never empty.
            var releaseNotes = string.IsNullOrWhiteSpace(manifest.ReleaseNotes)
                ? "This update includes Receiver improvements from LanmeFen."
                : manifest.ReleaseNotes.Trim();

            var prompt =
                "CryoRadio Receiver " + manifest.Version + " is available." + Environment.NewLine + Environment.NewLine +
                releaseNotes + Environment.NewLine + Environment.NewLine +
                "Install this Receiver update before starting " + gameDisplayName + "?" + Environment.NewLine + Environment.NewLine +
                "If you choose Yes, " + gameDisplayName + " will not start this time. After the Receiver setup finishes, press Play again.";

            var answer = MessageBox.Show(
                prompt,
                "CryoRadio Receiver Update",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button1);

            // Choosing No, or closing the box, continues the launch.
            if (answer != DialogResult.Yes)
            {
                AppLogger.Info("Player declined the pre-launch Receiver update before " + gameDisplayName + "; game launch will continue.");
                return false;
            }

            // If staging or scheduling throws, the catch below returns false and the game still
            // starts.
            ReceiverUpdateService
                .DownloadAndStageAsync(manifest, CancellationToken.None)
                .GetAwaiter()
                .GetResult();

            ReceiverUpdateService.SchedulePendingInstallerAfterCurrentProcessExits();

            // The confirmation appears only after both staging and scheduling have returned.
            MessageBox.Show(
                "The CryoRadio Receiver update has been downloaded and verified." + Environment.NewLine + Environment.NewLine +
                "Setup will start now." + Environment.NewLine + Environment.NewLine +
                "After setup completes, press Play again to start " + gameDisplayName + ".",
                "CryoRadio Receiver Update Ready",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            AppLogger.Info("Pre-launch Receiver update was downloaded and scheduled before " + gameDisplayName + "; game launch is deferred for this Play attempt.");
            return true;
        }
        catch (Exception ex)
        {
            // A release server outage or local staging error must never keep a
            // player from playing.  Log it and continue with the requested game.
            AppLogger.Warning("Pre-launch Receiver update check failed open before " + gameDisplayName + ": " + ex.Message);
            return false;
        }
    }
}
