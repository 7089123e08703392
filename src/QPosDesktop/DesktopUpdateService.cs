/*
 * Checks a Velopack update feed and downloads a newer release so it is applied on the next
 * restart. Each step is reported through the supplied log callback. Nothing happens when no feed
 * URL is set, when the app was not installed by Velopack, or when a downloaded update is already
 * waiting for a restart. Cancellation ends the method silently. Any other exception is logged and
 * not rethrown, so callers never see failures.
 */
using Velopack;
using Velopack.Sources;

namespace QPosDesktop;

public sealed class DesktopUpdateService
{
    private readonly DesktopSettings _settings;
    private readonly Action<string> _log;

    public DesktopUpdateService(DesktopSettings settings, Action<string> log)
    {
        _settings = settings;
        _log = log;
    }

    public async Task CheckAndPrepareUpdateAsync(CancellationToken cancellationToken = default)
    {
        if (!_settings.HasUpdateFeedUrl())
            return;

        try
        {
            // The feed URL is trimmed, while HasUpdateFeedUrl only checked that it isn't blank.
            var updateManager = new UpdateManager(_settings.UpdateFeedUrl.Trim());
            if (!updateManager.IsInstalled)
            {
                _log("Update check skipped because the app is not Velopack-installed.");
                return;
            }

            var pending = updateManager.UpdatePendingRestart;
            if (pending != null)
            {
                _log($"Update already downloaded and will be applied on next restart: {pending.Version}.");
                return;
            }

            // The cancellation token is passed only to the download below, not to this check.
            var update = await updateManager.CheckForUpdatesAsync();
            if (update is null)
            {
                _log("No desktop update available.");
                return;
            }

            _log($"Desktop update available: {update.TargetFullRelease.Version}. Downloading.");
            var lastProgress = -1;
            await updateManager.DownloadUpdatesAsync(update, progress =>
            {
                // lastProgress starts at -1, so the first line appears at 24%. Each later line
                // needs 25 more points, and 100 is always logged, for example 30, 55, 80, 100.
                if (progress == 100 || progress - lastProgress >= 25)
                {
                    lastProgress = progress;
                    _log($"Desktop update download progress: {progress}%.");
                }
            }, cancellationToken);
            _log("Desktop update downloaded. It will be applied on the next app restart.");
        }
        catch (OperationCanceledException)
        {
            // The app is closing or settings changed the update feed.
        }
        catch (Exception ex)
        {
            _log($"Desktop update check failed: {ex.Message}");
        }
    }
}
