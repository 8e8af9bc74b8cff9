using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.UI.Components.Dialogs;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components;

/// <summary>
/// The Projects pane: the saved projects in their sort order. A click switches to a project (after
/// the unsaved-changes prompt); each row's menu edits, moves or removes it. New, open-folder and
/// clone go through <see cref="ProjectLauncher"/>.
/// </summary>
public partial class ProjectsPanel : ComponentBase, IDisposable
{
    [Inject] private ProjectService ProjectService { get; set; } = null!;
    [Inject] private ProjectLauncher Launcher { get; set; } = null!;
    [Inject] private UIStateService UIState { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private NotificationService Notifications { get; set; } = null!;
    [Inject] private DebugLogService DebugLog { get; set; } = null!;

    private List<ProjectIndexEntry> _ordered = [];

    protected override void OnInitialized()
    {
        ProjectService.ProjectsChanged += OnProjectsChanged;
        Reload();
    }

    /// <summary>
    /// The index keeps its list order and records moves in SortOrder; the stable sort keeps list
    /// order among equal values.
    /// </summary>
    private void Reload() => _ordered = ProjectService.Projects.OrderBy(p => p.SortOrder).ToList();

    private void OnProjectsChanged() => InvokeAsync(() =>
    {
        Reload();
        StateHasChanged();
    });

    /// <summary>
    /// The same steps ProjectLauncher takes for a project matched by path, keyed by id here so a
    /// project without a folder can be opened too.
    /// </summary>
    private async Task OpenAsync(ProjectIndexEntry project)
    {
        if (ProjectService.ActiveProject?.Id == project.Id)
        {
            UIState.ShowActivity(ActivityType.Editor);
            return;
        }
        try
        {
            if (!await Launcher.ConfirmLeaveCurrentProjectAsync()) return;
            var data = await ProjectService.LoadProjectByIdAsync(project.Id);
            if (data == null)
            {
                Notifications.Add($"Project '{project.Name}' could not be loaded.", Severity.Error);
                return;
            }
            await ProjectService.RestoreProjectAsync(data);
            UIState.ShowActivity(ActivityType.Editor);
            Notifications.Add($"Switched to project: {data.Name}", Severity.Success);
        }
        catch (Exception ex)
        {
            DebugLog.LogError("ProjectsPanel", $"Failed to open project: {ex.Message}", ex.ToString());
            Notifications.Add($"Failed to open project: {ex.Message}", Severity.Error);
        }
        StateHasChanged();
    }

    private async Task EditAsync(ProjectIndexEntry project)
    {
        var (domain, tenantId) = await ProjectService.GetProjectTenantAsync(project.Id);
        var parameters = new DialogParameters<EditProjectDialog>
        {
            { x => x.InitialName, project.Name },
            { x => x.InitialDomain, domain },
            { x => x.InitialTenantId, tenantId }
        };
        var options = new DialogOptions { CloseButton = true, MaxWidth = MaxWidth.Small, FullWidth = true };
        var dialog = await DialogService.ShowAsync<EditProjectDialog>("Edit Project", parameters, options);
        var result = await dialog.Result;
        if (result == null || result.Canceled || result.Data is not EditProjectResult edit) return;

        if (edit.Name != project.Name)
            await ProjectService.RenameProjectAsync(project.Id, edit.Name);
        if (edit.TenantDomain != domain || edit.TenantId != tenantId)
            await ProjectService.SetProjectTenantAsync(project.Id, edit.TenantDomain, edit.TenantId);
    }

    private async Task MoveAsync(int index, int step)
    {
        var ids = _ordered.Select(p => p.Id).ToList();
        (ids[index], ids[index + step]) = (ids[index + step], ids[index]);
        await ProjectService.ReorderProjectsAsync(ids);
    }

    /// <summary>
    /// Removes the project from the list only; its folder stays on disk. The active project is
    /// left through the unsaved-changes prompt first.
    /// </summary>
    private async Task DeleteAsync(ProjectIndexEntry project)
    {
        var confirmed = await DialogService.ShowMessageBoxAsync(
            "Remove Project",
            $"Remove '{project.Name}' from the project list? Its folder and files stay on disk.",
            yesText: "Remove", cancelText: "Cancel");
        if (confirmed != true) return;
        if (ProjectService.ActiveProject?.Id == project.Id && !await Launcher.ConfirmLeaveCurrentProjectAsync()) return;
        await ProjectService.DeleteProjectAsync(project.Id);
    }

    public void Dispose() => ProjectService.ProjectsChanged -= OnProjectsChanged;
}
