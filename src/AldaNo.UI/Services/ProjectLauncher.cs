using System.IO;
using BelveFen.TelemetryForge.Desktop;
using MudBlazor;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.UI.Components;
using AldaNo.UI.Components.Dialogs;

namespace AldaNo.UI.Services;

/// <summary>
/// Centralizes project open/create/switch flows.
/// </summary>
public class ProjectLauncher
{
    private readonly ProjectService _projects;
    private readonly ProjectFileService _projectFiles;
    private readonly UIStateService _uiState;
    private readonly NotificationService _notifications;
    private readonly INativeDialogService _nativeDialogs;
    private readonly IDialogService _dialogs;
    private readonly DebugLogService _debugLog;
    private readonly GitCredentialsResolver _credentials;

    private readonly IFeatureTracker _featureTracker;

    public ProjectLauncher(
        ProjectService projects,
        ProjectFileService projectFiles,
        UIStateService uiState,
        NotificationService notifications,
        INativeDialogService nativeDialogs,
        IDialogService dialogs,
        DebugLogService debugLog,
        GitCredentialsResolver credentials,
        IFeatureTracker featureTracker)
    {
        _projects = projects;
        _projectFiles = projectFiles;
        _uiState = uiState;
        _notifications = notifications;
        _nativeDialogs = nativeDialogs;
        _dialogs = dialogs;
        _debugLog = debugLog;
        _credentials = credentials;
        _featureTracker = featureTracker;
    }

    public async Task NewProjectAsync()
    {
        var options = new DialogOptions { CloseButton = true, MaxWidth = MaxWidth.Large };
        var dialog = await _dialogs.ShowAsync<NewProjectDialog>("New Project", options);
        var result = await dialog.Result;
        if (result == null || result.Canceled || result.Data is not NewProjectResult npr) return;

        try
        {
            Directory.CreateDirectory(npr.FolderPath);
            // Any .sln or .slnx in the new folder becomes the primary path, so an existing project
            // keyed on that solution is switched to rather than created.
            // Nothing was opened when the prompt was cancelled or opening failed.
            if (!await OpenOrCreateAsync(npr.Name, npr.FolderPath, FindSolution(npr.FolderPath))) return;
            var created = _projects.ActiveProject;
            // OpenOrCreateAsync may switch to a matched project with its stored name, so the
            // dialog's name is applied afterwards when it differs.
            if (created != null && !string.IsNullOrWhiteSpace(npr.Name)
                && !string.Equals(created.Name, npr.Name, StringComparison.Ordinal))
            {
                await _projects.RenameProjectAsync(created.Id, npr.Name);
            }
            // Anchor this project to the tenant chosen in the dialog.
            if (_projects.ActiveProject is { } tenantTarget
                && (npr.TenantDomain != null || npr.TenantId != null))
            {
                await _projects.SetProjectTenantAsync(tenantTarget.Id, npr.TenantDomain, npr.TenantId);
            }
            _featureTracker.TrackFeature("project-new");
        }
        catch (Exception ex)
        {
            _debugLog.LogError("ProjectLauncher", $"Failed to create project: {ex.Message}", ex.ToString());
            _notifications.Add($"Failed to create project: {ex.Message}", Severity.Error);
        }
    }

    public async Task OpenProjectFromFolderAsync()
    {
        var folder = await _nativeDialogs.ShowFolderPickerAsync("Select Project Folder");
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;

        var solution = FindSolution(folder);
        string name;
        // Lookup uses the same solution-or-folder key as OpenOrCreateAsync, so the prompt appears
        // only when a new project would be created.
        if (_projectFiles.HasProjectFile(folder) || _projects.FindProjectByPath(solution ?? folder) != null)
        {
            // A .semproj is the canonical store and already carries a name; an existing project's
            // name is stable too — don't overwrite it with a prompt or the folder name.
            name = FolderName(folder);
        }
        else
        {
            // No existing project: a user-chosen name persists as the new .semproj's name.
            var suggested = solution != null ? Path.GetFileNameWithoutExtension(solution!) : FolderName(folder);
            var chosen = await PromptForProjectNameAsync(folder, suggested);
            if (chosen == null) return;
            name = chosen;
        }
        await OpenOrCreateAsync(name, folder, solution);
        _featureTracker.TrackFeature("project-open");
    }

    /// <summary>Clone a repository picked from a connected host and open it as a new project.</summary>
    public async Task NewProjectFromGitAsync()
    {
        var options = new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true };
        var dialog = await _dialogs.ShowAsync<CloneRepositoryDialog>("Clone Repository", options);
        var result = await dialog.Result;
        if (result == null || result.Canceled || result.Data is not CloneRepositoryDialog.CloneRepositoryResult clone) return;

        try
        {
            var name = FolderName(clone.Path);

            // A fresh clone has no .semproj, so only then prompt for a name. A clone that
            // already carries a .semproj keeps its recorded name silently.
            if (!_projectFiles.HasProjectFile(clone.Path))
            {
                var chosen = await PromptForProjectNameAsync(clone.Path, name);
                // Nothing has been opened or closed yet, so cancelling here leaves the current
                // project untouched.
                if (chosen == null) return; // user cancelled the naming step
                name = chosen;
            }

            // Nothing was opened when the prompt was cancelled or opening failed.
            if (!await OpenOrCreateAsync(name, clone.Path, FindSolution(clone.Path))) return;

            // Save the PAT the user entered for this clone for the active project
            // (OpenOrCreateAsync matched or created it).
            if (!string.IsNullOrWhiteSpace(clone.Pat) && _projects.ActiveProject is { } activeProject)
            {
                _credentials.StorePat(clone.RemoteUrl, clone.Pat, "git", activeProject.Id);
            }
            _featureTracker.TrackFeature("git-clone");
        }
        catch (Exception ex)
        {
            _debugLog.LogError("ProjectLauncher", $"Failed to open cloned repository as a project: {ex.Message}", ex.ToString());
            // Warning, not error, because the clone itself succeeded and stays on disk.
            _notifications.Add($"Cloned, but couldn't open it as a project: {ex.Message}", Severity.Warning);
        }
    }

    /// <summary>
    /// Matches an existing project by the folder/solution path; switches to it if found,
    /// otherwise creates a new one (with a confirm-leave prompt for unsaved changes on the
    /// current project before opening). Returns false when the prompt is cancelled or opening fails.
    /// </summary>
    public async Task<bool> OpenOrCreateAsync(string name, string folderPath, string? solutionPath)
    {
        try
        {
            var primaryPath = solutionPath ?? folderPath;
            if (!string.IsNullOrEmpty(primaryPath))
            {
                var existing = _projects.FindProjectByPath(primaryPath);
                if (existing != null)
                {
                    // Already active: no save prompt and no reload, just bring the model view
                    // forward.
                    if (_projects.ActiveProject?.Id == existing.Id)
                    {
                        _uiState.ShowActivity(ActivityType.Model);
                        return true;
                    }
                    if (!await ConfirmLeaveCurrentProjectAsync()) return false;
                    // If stored data for the match is missing, fall through and create a fresh
                    // project for the same path.
                    var projectData = await _projects.LoadProjectByIdAsync(existing.Id);
                    if (projectData != null)
                    {
                        await _projects.RestoreProjectAsync(projectData);
                        _uiState.ShowActivity(ActivityType.Model);
                        _notifications.Add($"Switched to project: {projectData.Name}", Severity.Success);
                        return true;
                    }
                }
            }

            // Prompt sits after the lookup so reselecting the active project never asks about
            // unsaved changes.
            if (!await ConfirmLeaveCurrentProjectAsync()) return false;
            var project = await _projects.CreateProjectAsync(name, folderPath, solutionPath);
            await _projects.RestoreProjectAsync(project);
            _uiState.ShowActivity(ActivityType.Model);
            _notifications.Add($"Opened project: {project.Name}", Severity.Success);
            return true;
        }
        catch (Exception ex)
        {
            _debugLog.LogError("ProjectLauncher", $"Failed to open project: {ex.Message}", ex.ToString());
            _notifications.Add($"Failed to open project: {ex.Message}", Severity.Error);
            return false;
        }
    }

    /// <summary>
    /// Prompts to save dirty models before closing the current project.
    /// Returns false if the user cancels, true to proceed.
    /// </summary>
    public async Task<bool> ConfirmLeaveCurrentProjectAsync()
    {
        if (_projects.HasDirtyModels())
        {
            var save = await _dialogs.ShowMessageBoxAsync(
                "Unsaved Changes",
                "Save all changes to the current project before continuing?",
                yesText: "Save All",
                noText: "Discard",
                cancelText: "Cancel");
            // null is the Cancel button or a dismissed box; false is Discard and carries on to
            // close without saving.
            if (save == null) return false;
            if (save == true)
            {
                try { await _projects.SaveAllDirtyModelsAsync(); }
                catch (Exception ex)
                {
                    _debugLog.LogError("ProjectLauncher", $"Failed to save changes: {ex.Message}", ex.ToString());
                    _notifications.Add($"Failed to save: {ex.Message}", Severity.Error);
                    // A failed save blocks the switch so unsaved work is not closed away.
                    return false;
                }
            }
        }
        // Runs for both Save All and Discard and when nothing is dirty; callers rely on the
        // current project being closed once this returns true.
        await _projects.SaveAndCloseCurrentProjectAsync();
        return true;
    }

    /// <summary>
    /// Only the folder root is searched; .sln files come before .slnx, each in file-system order.
    /// </summary>
    private static string? FindSolution(string folder)
    {
        // .sln (or modern .slnx) sitting in the folder root, if any — prefer the first one.
        var sln = Directory.GetFiles(folder, "*.sln", SearchOption.TopDirectoryOnly)
            .Concat(Directory.GetFiles(folder, "*.slnx", SearchOption.TopDirectoryOnly))
            .ToArray();
        return sln.Length > 0 ? sln[0] : null;
    }

    private static string FolderName(string folder)
    {
        var name = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // A root path such as "C:\" has no file name after trimming, so the fixed fallback is
        // used.
        return string.IsNullOrEmpty(name) ? "New Project" : name;
    }

    // Small dialog for naming a project — used when opening a .sln (pre-filled from the solution file)
    // or a plain folder, so a .sln open doesn't silently take the solution's name. Returns null if
    // the user cancels or leaves the name blank, else the trimmed name.
    private async Task<string?> PromptForProjectNameAsync(string folder, string suggested)
    {
        var parameters = new DialogParameters<ProjectNameDialog>
        {
            { x => x.Folder, folder },
            { x => x.SuggestedName, suggested }
        };
        var options = new DialogOptions { CloseButton = true, MaxWidth = MaxWidth.Large };
        var dialog = await _dialogs.ShowAsync<ProjectNameDialog>("Name Project", parameters, options);
        var result = await dialog.Result;
        // A blank or whitespace name counts as cancel, so callers never receive an empty project
        // name.
        if (result == null || result.Canceled || result.Data is not string name || string.IsNullOrWhiteSpace(name)) return null;
        return name.Trim();
    }
}
