/*
 * Runs a Velopack update check and walks the user through it. An automatic check starts shortly
 * after startup; a user-initiated check shows every outcome, while the automatic one stays silent
 * unless there is something to act on. Each run takes the coordinator slot, then checks in order:
 * the update URL, whether the app is installed, an already-downloaded update, and finally the
 * feed. It then asks before downloading, shows a progress dialog, and offers a restart. Exceptions
 * are swallowed, and only user-initiated runs report failure.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Slicinator.Views;
using Velopack;

namespace Slicinator.Services;

internal static class AppUpdateRunner
{
    public static async Task CheckForUpdatesAfterDelayAsync(Window owner)
    {
        // The two-second delay lets the owner window finish showing before any dialog can appear
        // over it.
        await Task.Delay(TimeSpan.FromSeconds(2));
        await CheckForUpdatesAsync(owner, isUserInitiated: false);
    }

    public static async Task CheckForUpdatesAsync(Window owner, bool isUserInitiated)
    {
        // The return sits before the try, so the finally's Leave only runs when this call actually
        // holds the slot.
        if (!await AppUpdateCoordinator.TryEnterAsync())
        {
            if (isUserInitiated)
            {
                SlicinatorDialog.ShowMessage(owner, "Slicinator update", "Another update check is already running.", "OK");
            }

            return;
        }

        try
        {
            var updateUrl = AppUpdateService.GetUpdateUrl();
            if (string.IsNullOrWhiteSpace(updateUrl))
            {
                if (isUserInitiated)
                {
                    SlicinatorDialog.ShowMessage(owner, "Slicinator update", "Updates are not configured for this build.", "OK");
                }

                return;
            }

            var updateManager = new UpdateManager(updateUrl);
            // IsInstalled is false for runs that were not installed through Velopack, such as a
            // development build, so nothing further is attempted.
            if (!updateManager.IsInstalled)
            {
                if (isUserInitiated)
                {
                    SlicinatorDialog.ShowMessage(owner, "Slicinator update", "Updates are available after Slicinator is installed.", "OK");
                }

                return;
            }

            // An update already downloaded in an earlier session skips checking and downloading
            // and goes straight to the restart prompt.
            var readyUpdate = updateManager.UpdatePendingRestart;
            if (readyUpdate is not null)
            {
                PromptToRestartAfterUpdate(owner, updateManager, readyUpdate, "An update is ready. Restart Slicinator to finish updating?", isUserInitiated);
                return;
            }

            var update = await updateManager.CheckForUpdatesAsync();
            if (update is null)
            {
                if (isUserInitiated)
                {
                    SlicinatorDialog.ShowMessage(owner, "Slicinator update", "Slicinator is up to date.", "OK");
                }

                return;
            }

            // The check is awaited, so the window may have closed in the meantime; without this, a
            // dialog would be parented to a hidden window.
            if (!owner.IsVisible)
            {
                return;
            }

            var version = update.TargetFullRelease.Version.ToString();
            // Only the user-initiated message names the version number.
            var updateMessage = isUserInitiated
                ? $"Version {version} is available. Download and restart now?"
                : "A new version of Slicinator is available. Download and restart now?";

            if (!SlicinatorDialog.Show(owner, "Slicinator update", updateMessage, "Download and restart", "Not now"))
            {
                return;
            }

            var downloaded = await DownloadUpdateWithProgressAsync(owner, updateManager, update, version);
            if (!downloaded || !owner.IsVisible)
            {
                return;
            }

            PromptToRestartAfterUpdate(
                owner,
                updateManager,
                update,
                $"Version {version} is ready. Restart Slicinator to finish updating?",
                isUserInitiated);
        }
        catch
        {
            // This catch also covers failures in the dialogs and the restart prompt, not just the
            // network check.
            if (isUserInitiated && owner.IsVisible)
            {
                SlicinatorDialog.ShowMessage(owner, "Slicinator update", "We couldn't check for updates. Check your connection and try again.", "OK");
            }
        }
        finally
        {
            AppUpdateCoordinator.Leave();
        }
    }

    private static async Task<bool> DownloadUpdateWithProgressAsync(Window owner, UpdateManager updateManager, UpdateInfo update, string version)
    {
        var progressDialog = new UpdateProgressDialog($"Downloading version {version}...")
        {
            Owner = owner
        };

        progressDialog.Show();

        try
        {
            // Invoke runs SetProgress on the dialog's own thread, whichever thread reports
            // progress.
            await updateManager.DownloadUpdatesAsync(update, progress =>
            {
                progressDialog.Dispatcher.Invoke(() => progressDialog.SetProgress(progress));
            });

            return true;
        }
        catch
        {
            if (owner.IsVisible)
            {
                SlicinatorDialog.ShowMessage(owner, "Slicinator update", "We couldn't download the update. Check your connection and try again.", "OK");
            }

            return false;
        }
        finally
        {
            // The dialog may already be closed, so it is only closed here if it is still visible.
            if (progressDialog.IsVisible)
            {
                progressDialog.Close();
            }
        }
    }

    /// <summary>
    /// showDeferredMessage receives isUserInitiated, so only user-initiated checks explain what
    /// happens after choosing "Not now".
    /// </summary>
    private static void PromptToRestartAfterUpdate(Window owner, UpdateManager updateManager, VelopackAsset update, string message, bool showDeferredMessage)
    {
        if (!owner.IsVisible)
        {
            return;
        }

        if (SlicinatorDialog.Show(owner, "Slicinator update", message, "Restart now", "Not now"))
        {
            updateManager.ApplyUpdatesAndRestart(update);
            return;
        }

        if (showDeferredMessage)
        {
            SlicinatorDialog.ShowMessage(owner, "Slicinator update", "The update is ready and will be applied after you restart Slicinator.", "OK");
        }
    }
}
