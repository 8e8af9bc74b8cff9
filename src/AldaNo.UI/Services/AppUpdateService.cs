using MudBlazor;
using System.Runtime.InteropServices;
using AldaNo.Core.Helpers;
using AldaNo.Core.Services;
using Velopack;
using Velopack.Sources;

namespace AldaNo.UI.Services;

/// <summary>
/// In-app updater: check → download with progress → prompt → stop native services → apply and restart. Checks
/// the Velopack feed of the channel the running version belongs to; when there is no update, or this install
/// can't update itself, it opens the downloads page instead. "In-place" means a Velopack install on Windows or
/// Linux that can update itself.
/// </summary>
public sealed class AppUpdateService
{
    private readonly DebugLogService _log;
    private readonly NotificationService _notifications;
    private readonly IDialogService _dialogs;
    private readonly INativeAppService _nativeApp;
    private readonly ProjectService _projects;
    private readonly IServiceProvider _services;

    private UpdateManager? _manager;
    private UpdateInfo? _ready;
    private bool? _canUpdateInPlace;

    public AppUpdateService(DebugLogService log, NotificationService notifications, IDialogService dialogs,
        INativeAppService nativeApp, ProjectService projects, IServiceProvider services)
    {
        _log = log;
        _notifications = notifications;
        _dialogs = dialogs;
        _nativeApp = nativeApp;
        _projects = projects;
        _services = services;
    }

    public AppUpdateState State { get; private set; }
    public int Progress { get; private set; }

    /// <summary>Raised on every state change so open services and panels can re-render.</summary>
    public event Action? Changed;

    /// <summary>True when this install can update itself through Velopack. Otherwise the Update command opens
    /// the downloads page.</summary>
    public bool CanUpdateInPlace
    {
        // Detected once and cached; detection also keeps the update manager, so every later
        // UpdateAsync relies on the first read of this property having run.
        get => _canUpdateInPlace ??= DetectCanUpdateInPlace();
    }

    /// <summary>
    /// Derived from the running version's suffix, so the feed checked always matches the channel
    /// this build came from.
    /// </summary>
    private ReleaseChannel Channel => ReleaseChannels.FromVersion(AppVersion.GetWithSuffix());

    /// <summary>Check, download, prompt, and restart. The panel's status footer drives the progress UI from
    /// <c>Progress</c> and <c>State</c>.</summary>
    public async Task UpdateAsync()
    {
        if (!CanUpdateInPlace)
        {
            // This install can't update itself, so send the user to the downloads page rather than claim an
            // update we can't do in place.
            await OpenDownloadsAsync();
            return;
        }

        try
        {
            // A second call during a download returns at once; a call while ReadyToRestart skips
            // the check and goes straight to the prompt.
            if (State == AppUpdateState.Downloading) return; // Ignore re-entrance while a download is in flight.

            if (State == AppUpdateState.Idle)
            {
                // Safe to dereference: CanUpdateInPlace returned true above, and that only happens
                // after _manager is set.
                var info = await _manager!.CheckForUpdatesAsync();
                // Null means the feed has nothing newer, and the downloads page opens in place of
                // a silent no-op.
                if (info is null)
                {
                    _log.LogInfo("Update", $"No update in the {ReleaseChannels.FeedSegment(Channel)} feed; opening the downloads page");
                    await OpenDownloadsAsync();
                    return;
                }

                SetState(AppUpdateState.Downloading, 0);
                // Velopack reports progress as a percentage, so Progress stays within 0 to 100
                // while State stays Downloading.
                await _manager.DownloadUpdatesAsync(info, p => SetState(AppUpdateState.Downloading, p));
                // Kept so a later call after "Later" can reopen the prompt without downloading
                // again.
                _ready = info;
                SetState(AppUpdateState.ReadyToRestart, 100);
                _log.LogInfo("Update", $"Downloaded {info.TargetFullRelease.Version}");
            }

            await ConfirmAndRestartAsync();
        }
        catch (Exception ex)
        {
            // A broken signature, a corrupted manifest, an update host hiccup — never brick the app over it.
            // Hand the user to the downloads page and reset to a clean Check for Updates state.
            _log.LogError("Update", $"In-app update failed: {ex.Message}", ex.ToString());
            _notifications.Add($"Couldn't install the update: {ex.Message}. Opening the downloads page instead.", Severity.Error);
            // Only a failed download is reset; a ReadyToRestart state survives a failure in the
            // prompt, so the next call prompts again.
            if (State == AppUpdateState.Downloading) SetState(AppUpdateState.Idle, 0);
            await OpenDownloadsAsync();
        }
    }

    /// <summary>Confirm with the user, flush unsaved changes, stop native services, then hand off to the updater.</summary>
    private async Task ConfirmAndRestartAsync()
    {
        var version = _ready!.TargetFullRelease.Version.ToString();
        var restart = await _dialogs.ShowMessageBoxAsync(
            "Update Ready",
            $"Version {version} is ready. Restart AldaNo now to install it?",
            yesText: "Restart Now", cancelText: "Later");
        // Null (dialog dismissed) and false both mean "Later"; the download stays ready.
        if (restart != true) return;

        if (_projects.HasDirtyModels())
        {
            var decision = await _dialogs.ShowMessageBoxAsync(
                "Unsaved Changes",
                "Save all changes before restarting? Discarded changes are lost.",
                yesText: "Save All", noText: "Discard", cancelText: "Cancel");
            // Cancel aborts the restart; "Discard" (false) goes on without saving.
            if (decision == null) return;
            if (decision == true) await _projects.SaveAllDirtyModelsAsync();
        }

        // Best-effort session snapshot (like an orderly quit); a slow flush must not block the restart.
        try { await AppShutdown.SaveSessionStateAsync(_services).WaitAsync(TimeSpan.FromSeconds(5)); }
        catch (Exception ex) { _log.LogError("Update", $"Saving the session before the update restart failed: {ex.Message}", ex.ToString()); }

        _log.LogInfo("Update", $"Restarting to install {version}");
        // Native services are released before the updater takes over the process, which
        // ApplyUpdatesAndRestart exits.
        AppShutdown.Release(_services);
        _manager!.ApplyUpdatesAndRestart(_ready.TargetFullRelease);
    }

    /// <summary>Mac installs never update in place. Elsewhere the install kind decides; a non-null manager is
    /// this install's only "yes".</summary>
    private bool DetectCanUpdateInPlace()
    {
        try
        {
            // Checked before building a manager, so Mac builds never touch the Velopack feed.
            if (OperatingSystem.IsMacCatalyst() || OperatingSystem.IsMacOS()) return false;

            var feed = InPlaceUpdate.FeedUrl(Channel);
            var manager = new UpdateManager(new SimpleWebSource(feed));
            var kind = InPlaceUpdate.Classify(isWindows: OperatingSystem.IsWindows(), isLinux: OperatingSystem.IsLinux(),
                isMacCatalyst: false, velopackInstalled: manager.IsInstalled,
                appImagePath: Environment.GetEnvironmentVariable("APPIMAGE"));
            _log.LogInfo("Update", $"Install kind: {kind}; channel feed: {feed}");
            // The manager is kept only for the in-place kinds; for every other kind _manager stays
            // null.
            if (!InPlaceUpdate.CanUpdateInPlace(kind)) return false;

            _manager = manager;
            return true;
        }
        catch (Exception ex)
        {
            // A non-Velopack build can throw while it is being inspected. Treat it as non-in-place so "Check for
            // Updates" stays on the safe downloads-page path.
            _log.LogError("Update", $"Couldn't check whether this install can update itself: {ex.Message}", ex.ToString());
            return false;
        }
    }

    private async Task OpenDownloadsAsync()
    {
        try { await _nativeApp.OpenUrlAsync("https://www.product-site.example/downloads"); }
        catch (Exception ex) { _log.LogError("Update", $"Couldn't open the downloads page: {ex.Message}", ex.ToString()); }
    }

    /// <summary>
    /// Every state change goes through here so Changed fires once per change, including each
    /// progress tick.
    /// </summary>
    private void SetState(AppUpdateState state, int progress)
    {
        State = state;
        Progress = progress;
        Changed?.Invoke();
    }
}
