using Microsoft.AspNetCore.Components;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.UI.Components;

/// <summary>
/// The Branches pane of the Git activity: the <see cref="BranchManager"/> of the repository the
/// Git views work on (<see cref="UIStateService.GetGitRepoPath"/>), followed as the model, project
/// or repository changes.
/// </summary>
public partial class BranchesPanel : ComponentBase, IDisposable
{
    [Inject] private UIStateService UIState { get; set; } = null!;
    [Inject] private ProjectService ProjectService { get; set; } = null!;
    [Inject] private ModelSessionService SessionService { get; set; } = null!;
    [Inject] private IGitService GitService { get; set; } = null!;

    private string? _repoPath;
    private BranchManager? _manager;

    protected override void OnInitialized()
    {
        UIState.StateChanged += OnExternalChange;
        SessionService.SessionChanged += OnExternalChange;
        GitService.RepositoryChanged += OnRepositoryChanged;
        Refresh();
    }

    /// <summary>
    /// Re-reads the repository path. A path that did not change hands BranchManager nothing new,
    /// so a change to the repository reloads its lists through <see cref="BranchManager.Reload"/>.
    /// </summary>
    private void Refresh() => _repoPath = UIState.GetGitRepoPath(ProjectService);

    private void OnExternalChange() => InvokeAsync(() =>
    {
        Refresh();
        StateHasChanged();
    });

    private void OnRepositoryChanged() => InvokeAsync(() => _manager?.Reload());

    public void Dispose()
    {
        UIState.StateChanged -= OnExternalChange;
        SessionService.SessionChanged -= OnExternalChange;
        GitService.RepositoryChanged -= OnRepositoryChanged;
    }
}
