using System.Threading;
using System.Threading.Tasks;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

/// <summary>
/// Periodically runs <c>git fetch</c> in the background so the remote-branch list stays
/// fresh for the Switch Branch dialog. Refreshes the resolved repo's remote refs without
/// touching the working tree, HEAD, or any local branch, so it is safe to run at any time.
/// Driven by the git-auto-fetch setting and a configurable interval; skips the Git
/// activity (where a full Refresh already runs) and toggles off when the setting is off.
/// </summary>
public class GitAutoFetchService : IDisposable
{
    private readonly ISettingsService _settings;
    private readonly IGitService _git;
    private readonly ModelSessionService _session;
    private readonly ProjectService _projects;
    private readonly UIStateService _uiState;
    private readonly GitCredentialsResolver _credentials;
    private readonly DebugLogService _debugLog;

    /// <summary>
    /// Null exactly when no loop is running. Start and Stop use it as the running flag.
    /// </summary>
    private CancellationTokenSource? _cts;

    public GitAutoFetchService(
        ISettingsService settings,
        IGitService git,
        ModelSessionService session,
        ProjectService projects,
        UIStateService uiState,
        GitCredentialsResolver credentials,
        DebugLogService debugLog)
    {
        _settings = settings;
        _git = git;
        _session = session;
        _projects = projects;
        _uiState = uiState;
        _credentials = credentials;
        _debugLog = debugLog;
    }

    /// <summary>
    /// Starts the background loop. Idempotent. The loop itself re-reads settings each
    /// tick, so enabling/disabling the setting takes effect without a restart.
    /// </summary>
    public void Start()
    {
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        // The task is discarded. TickAsync catches every failure of a pass, so a failed fetch does
        // not end the loop.
        _ = RunLoopAsync(_cts.Token);
    }

    /// <summary>Stops the background loop. Safe to call when not running; leaves it restartable.</summary>
    public void Stop()
    {
        var cts = _cts;
        // Cleared before cancelling, so a later Start builds a fresh source instead of returning
        // early. The old loop exits on its own cancelled token.
        _cts = null;
        if (cts == null) return;
        try
        {
            cts.Cancel();
            cts.Dispose();
        }
        catch (Exception ex)
        {
            _debugLog.LogWarning("GitAutoFetch", $"Error stopping the auto-fetch loop: {ex.Message}");
        }
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The wait comes before the first pass, so nothing is fetched until one full
                // interval after Start. The interval is re-read on every wait, so a changed
                // setting applies from the next wait. A setting of 0 or -5 waits 1 minute.
                await Task.Delay(
                    TimeSpan.FromMinutes(ClampIntervalMinutes(_settings.Settings.GitFetchIntervalMinutes)),
                    ct);
            }
            catch (OperationCanceledException)
            {
                // Typical shutdown path — exit quietly.
                break;
            }

            await TickAsync(ct);
        }
    }

    /// <summary>
    /// One background-fetch pass. Extracted from the loop so the gating and
    /// credential-wiring logic is testable in isolation.
    /// </summary>
    internal async Task TickAsync(CancellationToken ct)
    {
        try
        {
            var repoPath = ResolveRepoPath();
            // Past this check repoPath is non-empty, which the null-forgiving uses below rely on.
            if (!ShouldFetch(_settings.Settings.GitAutoFetch, _uiState.ActiveActivity, repoPath)) return;

            // Only the "origin" remote is fetched. A repo without one is skipped quietly.
            var remoteUrl = _git.GetRemoteUrl(repoPath!, "origin");
            if (string.IsNullOrEmpty(remoteUrl)) return;

            // With no active project, only the host slot is consulted.
            var credentials = _credentials.Resolve(remoteUrl, _projects.ActiveProject?.Id);
            await _git.FetchAsync(repoPath!, credentials, ct);
            _debugLog.Log("GitAutoFetch", $"Background fetch completed for {repoPath}", level: LogLevel.Debug);
        }
        catch (OperationCanceledException)
        {
            // Loop was stopped mid-fetch; swallow silently.
        }
        catch (Exception ex)
        {
            // Fetch failures (offline, expired PAT, no remote) are expected on a
            // periodic cadence — keep the log quiet with a Debug-level entry.
            _debugLog.Log("GitAutoFetch", $"Background fetch failed: {ex.Message}", level: LogLevel.Debug);
        }
    }

    /// <summary>
    /// The background fetch only runs outside the Git activity (where a full Refresh
    /// already revalidates with local summaries) and only against a real repo.
    /// Internal for test access, separate from <see cref="TickAsync"/> which is the
    /// orchestration entry point.
    /// </summary>
    internal static bool ShouldFetch(bool enabled, ActivityType activeActivity, string? repoPath)
        => enabled
           && activeActivity != ActivityType.Git
           && !string.IsNullOrEmpty(repoPath);

    /// <summary>Clamps a configured minute value so the loop never spins (min 1) even for a 0/negative setting.</summary>
    internal static int ClampIntervalMinutes(int minutes) => Math.Max(1, minutes);

    private string? ResolveRepoPath()
    {
        return GitRepoPathResolver.Resolve(
            _session.ActiveModel?.FilePath,
            _projects.ActiveProject?.FolderPath,
            _uiState.ManualGitRepoPath,
            _git.FindRepoRoot);
    }

    public void Dispose()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }
}
