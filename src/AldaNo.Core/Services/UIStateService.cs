using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

/// <summary>
/// The shell's shared UI state: the active activity, the explorer view, the pane toggles and the
/// paths the explorer and Git views work from. Every change raises <see cref="StateChanged"/>. The
/// activity, the explorer view and the two side panes are kept in <see cref="AppSettings"/>, so they
/// come back on the next start; the sidebar and the paths live for the session only (the project
/// remembers its paths).
/// </summary>
public class UIStateService
{
    private readonly ISettingsService _settings;
    private readonly IGitService _git;
    private readonly ModelSessionService _session;

    private ActivityType _activeActivity;
    private bool _sidebarVisible = true;
    private string? _solutionPath;
    private string? _manualGitRepoPath;
    private DiffViewState? _openDiff;

    public UIStateService(ISettingsService settings, IGitService git, ModelSessionService session)
    {
        _settings = settings;
        _git = git;
        _session = session;
    }

    /// <summary>Raised after any state change; handlers may run on any thread.</summary>
    public event Action? StateChanged;

    public ActivityType ActiveActivity
    {
        get => _activeActivity;
        set
        {
            if (_activeActivity == value) return;
            _activeActivity = value;
            _settings.Settings.LastActivity = value;
            _settings.QueueSave();
            StateChanged?.Invoke();
        }
    }

    public bool SidebarVisible
    {
        get => _sidebarVisible;
        set { _sidebarVisible = value; StateChanged?.Invoke(); }
    }

    public bool ProjectsPaneVisible { get; private set; } = true;
    public bool GitBranchesPaneVisible { get; private set; } = true;
    public ExplorerViewMode ExplorerViewMode { get; private set; } = ExplorerViewMode.Diagram;

    /// <summary>The solution the explorer lists, or null.</summary>
    public string? SolutionPath
    {
        get => _solutionPath;
        set { _solutionPath = value; StateChanged?.Invoke(); }
    }

    /// <summary>The repository the user opened by hand; the last choice when no model or project
    /// folder lies in a repository.</summary>
    public string? ManualGitRepoPath
    {
        get => _manualGitRepoPath;
        set { _manualGitRepoPath = value; StateChanged?.Invoke(); }
    }

    /// <summary>The diff shown in the editor area, or null.</summary>
    public DiffViewState? OpenDiff
    {
        get => _openDiff;
        set { _openDiff = value; StateChanged?.Invoke(); }
    }

    /// <summary>Restores the remembered activity, explorer view and pane states. Call after the
    /// settings are loaded.</summary>
    public void LoadFromSettings()
    {
        var s = _settings.Settings;
        _activeActivity = s.LastActivity;
        ExplorerViewMode = s.ExplorerViewMode;
        ProjectsPaneVisible = s.ProjectsPaneVisible;
        GitBranchesPaneVisible = s.GitBranchesPaneVisible;
        StateChanged?.Invoke();
    }

    /// <summary>Opens an activity and shows its sidebar.</summary>
    public void ShowActivity(ActivityType activity)
    {
        _sidebarVisible = true;
        if (_activeActivity == activity) { StateChanged?.Invoke(); return; }
        ActiveActivity = activity;
    }

    public void SetExplorerViewMode(ExplorerViewMode mode)
    {
        if (ExplorerViewMode == mode) return;
        ExplorerViewMode = mode;
        _settings.Settings.ExplorerViewMode = mode;
        _settings.QueueSave();
        StateChanged?.Invoke();
    }

    public void ToggleSidebar() => SidebarVisible = !SidebarVisible;

    public void ToggleProjectsPane()
    {
        ProjectsPaneVisible = !ProjectsPaneVisible;
        _settings.Settings.ProjectsPaneVisible = ProjectsPaneVisible;
        _settings.QueueSave();
        StateChanged?.Invoke();
    }

    public void ToggleGitBranchesPane()
    {
        GitBranchesPaneVisible = !GitBranchesPaneVisible;
        _settings.Settings.GitBranchesPaneVisible = GitBranchesPaneVisible;
        _settings.QueueSave();
        StateChanged?.Invoke();
    }

    /// <summary>The repository the Git views work on: the active model's, then the project
    /// folder's, then the manual pick (see <see cref="GitRepoPathResolver"/>).</summary>
    public string? GetGitRepoPath(ProjectService projects) =>
        GitRepoPathResolver.Resolve(_session.ActiveModel?.FilePath, projects.ActiveProject?.FolderPath,
            ManualGitRepoPath, _git.FindRepoRoot);
}
