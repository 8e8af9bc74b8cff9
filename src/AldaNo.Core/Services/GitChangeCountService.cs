using AldaNo.Core.Helpers;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

/// <summary>
/// The number of git-changed files in the active model's repo, as one shared source of truth. It is
/// refreshed on ``IGitService.RepositoryChanged``, on session and project changes, and after a successful
/// Save.
///
/// The count is the ``Count()`` of ``IGitService.GetStatus``. Refreshes run on a thread-pool task with a
/// short trailing debounce to coalesce event bursts; listeners subscribe to <see cref="CountChanged"/>.
/// ``Dispose`` releases the event subscriptions so a discarded host doesn't keep it alive.
/// </summary>
public sealed class GitChangeCountService : IDisposable
{
    private static readonly TimeSpan DefaultDebounce = TimeSpan.FromMilliseconds(300);

    private readonly IGitService _git;
    private readonly Func<string?> _resolveRepoPath;
    private readonly DebugLogService _log;
    private readonly TimeSpan _debounce;
    private readonly object _gate = new();
    private Action? _unsubscribe;
    private bool _running;
    private bool _queued;
    /// The last repo we failed to read, so a repeatedly failing repo logs once instead of flooding.
    private string? _erroredRepoPath;

    public GitChangeCountService(
        IGitService git,
        ModelSessionService session,
        ProjectService projects,
        UIStateService uiState,
        IModelService models,
        DebugLogService log)
        : this(git,
            () => GitRepoPathResolver.Resolve(
                session.ActiveModel?.FilePath,
                projects.ActiveProject?.FolderPath,
                uiState.ManualGitRepoPath,
                git.FindRepoRoot),
            log,
            DefaultDebounce)
    {
        // The handlers are held in locals so the same delegate instances can be removed in
        // Dispose.
        Action? onChange = RequestRefresh;
        Action<Models.OpenModelState> onSaved = _ => RequestRefresh();
        git.RepositoryChanged += onChange;
        session.SessionChanged += onChange;
        projects.ProjectsChanged += onChange;
        // Save advances HEAD, which usually changes the list.
        models.ModelSaved += onSaved;
        // Unsubscribe captures the exact sources, so Dispose works without keeping the services in
        // fields.
        _unsubscribe = () =>
        {
            git.RepositoryChanged -= onChange;
            session.SessionChanged -= onChange;
            projects.ProjectsChanged -= onChange;
            models.ModelSaved -= onSaved;
        };
        // Initial refresh so Count is set without waiting for the first event.
        RequestRefresh();
    }

    /// Test seam: an explicit resolver and debounce, no event wiring (feed refreshes via RefreshNow).
    internal GitChangeCountService(IGitService git, Func<string?> resolveRepoPath, DebugLogService log, TimeSpan debounce)
    {
        _git = git;
        _resolveRepoPath = resolveRepoPath;
        _log = log;
        _debounce = debounce;
    }

    /// The current change count; 0 when the active model has no resolvable repo.
    public int Count { get; private set; }

    public event Action? CountChanged;

    /// Badge text for a change count: no badge at 0, capped display at 99+.
    public static string? FormatBadge(int count) => count switch
    {
        <= 0 => null,
        > 99 => "99+",
        _ => count.ToString()
    };

    /// Schedules a refresh. Bursts coalesce: a request while one is queued or running marks it dirty and the
    /// worker does at most one more pass at the end, after the debounce delay.
    public void RequestRefresh()
    {
        lock (_gate)
        {
            // A worker is already active, so only flag that another pass is needed instead of
            // starting a second task.
            if (_running)
            {
                _queued = true;
                return;
            }
            _running = true;
        }
        // Fire-and-forget; RunAsync catches its own exceptions, so the discarded task never faults
        // unobserved.
        _ = Task.Run(RunAsync);
    }

    private async Task RunAsync()
    {
        try
        {
            while (true)
            {
                // The flag is cleared before the delay, so requests arriving during the delay or
                // the refresh trigger exactly one more pass.
                lock (_gate) _queued = false;
                if (_debounce > TimeSpan.Zero)
                    await Task.Delay(_debounce);
                RefreshNow();
                lock (_gate)
                {
                    // Checked under the same lock that RequestRefresh uses, so a request cannot
                    // slip between this check and clearing _running.
                    if (!_queued)
                    {
                        _running = false;
                        return;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // An exception here (e.g. a throwing subscriber) is logged and the worker stops.
            _log.LogError("GitChangeCount", $"Change-count refresh failed: {ex.Message}", ex.ToString());
            // Clearing _running lets the next RequestRefresh start a new worker after a failure.
            lock (_gate) _running = false;
        }
    }

    /// One synchronous refresh pass (the worker's unit; also callable directly by tests).
    internal void RefreshNow()
    {
        // The repo is resolved on every pass so a change of active model or project is picked up.
        var repo = _resolveRepoPath();
        if (repo == null)
        {
            SetCount(0);
            return;
        }
        try
        {
            SetCount(_git.GetStatus(repo).Count());
            // Success resets the marker, so a later failure in the same repo is logged again.
            _erroredRepoPath = null;
        }
        catch (Exception ex)
        {
            // A failing repo never crashes; it is logged once per repo.
            if (repo != _erroredRepoPath)
                _log.LogError("GitChangeCount", $"Couldn't read git status for '{repo}': {ex.Message}", ex.ToString());
            // The count is left as it was on failure rather than reset to 0.
            _erroredRepoPath = repo;
        }
    }

    private void SetCount(int count)
    {
        // Listeners fire only on an actual change; repeated refreshes with the same count are
        // silent.
        if (count == Count) return;
        Count = count;
        // Raised on the worker thread, so subscribers that touch UI must marshal themselves.
        CountChanged?.Invoke();
    }

    public void Dispose()
    {
        // Safe to call twice; the test-seam constructor never sets _unsubscribe, so Dispose does
        // nothing there.
        _unsubscribe?.Invoke();
        _unsubscribe = null;
    }
}
