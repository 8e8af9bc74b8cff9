using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Services;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components;

public class ManifestFixPrompt : ComponentBase, IDisposable
{
    [Inject] private DebugLogService DebugLogService { get; set; } = default!;
    [Inject] private NotificationService Notifications { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private ProjectFileService ProjectFiles { get; set; } = default!;
    [Inject] private ProjectService ProjectService { get; set; } = default!;

    // Projects already checked this session, so switching back doesn't re-prompt.
    private readonly HashSet<Guid> _checked = new();
    private bool _busy;

    protected override void OnInitialized()
    {
        ProjectService.ProjectsChanged += OnProjectsChanged;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender) await CheckAsync();
    }

    private void OnProjectsChanged()
    {
        // Fires e.g. when switching project or on startup once the stored projects
        // have loaded — a timing the first-render check alone would miss.
        _ = InvokeAsync(CheckAsync);
    }

    private async Task CheckAsync()
    {
        // The guard keeps overlapping runs apart; only one dialog can be open, and a check skipped
        // while busy is not retried until ProjectsChanged fires again.
        if (_busy) return;

        var project = ProjectService.ActiveProject;

        // The startup load fires ProjectsChanged before anything is active — there's
        // no folder yet, but the next call (once a project is active) will check it.
        if (project is null || string.IsNullOrEmpty(project.FolderPath)) return;

        // Only check each project once per session — the answer can't change without
        // files appearing in-session, and re-prompting after a decline would be annoying.
        if (!_checked.Add(project.Id)) return;

        _busy = true;
        try
        {
            // The "Not now" opt-out beats everything — stay silent permanently after
            // the user has said no.
            if (await ProjectFiles.IsManifestFixDeclinedAsync(project.FolderPath)) return;

            // Only nag when there's actually something to fix.
            if (!await ProjectService.ManifestNeedsPopulateAsync(project)) return;

            var answer = await DialogService.ShowMessageBoxAsync(
                "Project file looks incomplete",
                $"'{project.Name}' has models or ontologies in its folder that its project file (project.smp) doesn't list. This usually means the file was created before they were added. May we populate it so the project lists them correctly?",
                yesText: "Populate",
                cancelText: "Not now");

            // ShowMessageBoxAsync gives a nullable bool; only an explicit true counts as consent,
            // so closing the box without choosing gives null and takes the decline path.
            if (answer == true)
            {
                await ProjectService.PopulateManifestAsync(project);
                Notifications.Add("Project file populated with the folder's models and ontologies.", Severity.Success);
            }
            else
            {
                // Anything but Populate is a decline — don't write the project file, and don't
                // ask again next time the project is opened.
                await ProjectFiles.SetManifestFixDeclinedAsync(project.FolderPath);
            }
        }
        catch (Exception ex)
        {
            // Failures are logged rather than rethrown, because this runs from a render callback
            // or a fire-and-forget InvokeAsync where an exception would have no caller.
            DebugLogService.LogError("ManifestFixPrompt", $"Manifest fix check failed: {ex.Message}", ex.ToString());
        }
        finally
        {
            _busy = false;
        }
    }

    public void Dispose()
    {
        // Without unsubscribing, the service would keep this component alive and keep calling
        // CheckAsync after it is gone.
        ProjectService.ProjectsChanged -= OnProjectsChanged;
    }
}
