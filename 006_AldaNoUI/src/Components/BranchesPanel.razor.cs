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

    protected override void OnInitialized()
    {
        UIState.StateChanged += OnExternalChange;
        SessionService.SessionChanged += OnExternalChange;
        GitService.RepositoryChanged += OnExternalChange;
        Refresh();
    }

    /// <summary>
    /// Re-reads the repository path; BranchManager reloads its own lists after a branch change.
    /// </summary>
    private void Refresh() => _repoPath = UIState.GetGitRepoPath(ProjectService);

    private void OnExternalChange() => InvokeAsync(() =>
    {
        Refresh();
        StateHasChanged();
    });

    public void Dispose()
    {
        UIState.StateChanged -= OnExternalChange;
        SessionService.SessionChanged -= OnExternalChange;
        GitService.RepositoryChanged -= OnExternalChange;
    }
}
