using System.IO;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using BelveFen.TelemetryForge.Desktop;
using MudBlazor;

namespace AldaNo.UI.Services;

/// <summary>
/// "Discard changes to this model" from the Git panel's change tree. A model change is its own scope
/// (<see cref="ModelChangeScope"/>): everything inside the model's folders. Discarding one restores those folders
/// to their last commit, deletes files added since, and leaves every other change alone.
///
/// A renamed model is undone first through ModelRenameService rather than git: an undone rename also rewrites
/// project.smp, the solution and ontology links, which no git operation touches. The reports that rename
/// retargeted are then restored through git. When one of the model's files was open, the active project is
/// reloaded afterwards.
/// </summary>
public class ModelChangeDiscard
{
    private readonly IGitService _git;
    private readonly ProjectService _projects;
    private readonly ModelSessionService _session;
    private readonly ModelRenameService _rename;
    private readonly IDialogService _dialogs;
    private readonly NotificationService _notifications;
    private readonly IFeatureTracker _featureTracker;
    private readonly DebugLogService _debugLog;

    public ModelChangeDiscard(IGitService git, ProjectService projects, ModelSessionService session,
        ModelRenameService rename, IDialogService dialogs, NotificationService notifications,
        IFeatureTracker featureTracker, DebugLogService debugLog)
    {
        _git = git;
        _projects = projects;
        _session = session;
        _rename = rename;
        _dialogs = dialogs;
        _notifications = notifications;
        _featureTracker = featureTracker;
        _debugLog = debugLog;
    }

    /// <summary>
    /// The model scope a changed file belongs to, or null when it doesn't lie inside the open project or
    /// inside any of its model folders. Resolved from both the committed and the working project file.
    /// </summary>
    /// <param name="repoPath">The git repo root.</param>
    /// <param name="absolutePath">The changed file's absolute path.</param>
    public ModelChangeScope? FindScope(string repoPath, string absolutePath)
    {
        var projectFolder = _projects.ActiveProject?.FolderPath;
        if (string.IsNullOrEmpty(repoPath) || string.IsNullOrEmpty(projectFolder)) return null;
        var project = Path.GetFullPath(projectFolder);
        var absolute = Path.GetFullPath(absolutePath);
        // The separator is appended so a sibling such as "Proj2" isn't taken as inside "Proj"; the
        // project folder itself is also excluded.
        if (!absolute.StartsWith(project + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;

        var projectFile = ProjectFileService.ProjectFilePath(project);
        // Git wants repo-relative paths with forward slashes, whatever the OS separator.
        var projectFileRepoPath = Path.GetRelativePath(repoPath, projectFile).Replace('\\', '/');
        var committed = ProjectFileService.Parse(_git.GetFileAtHead(repoPath, projectFileRepoPath));
        // A deleted working project file gives null, so the scope can still be found from the
        // committed one alone.
        var working = File.Exists(projectFile) ? ProjectFileService.Parse(File.ReadAllText(projectFile)) : null;

        return ModelChangeScopes.FindForPath(committed, working, Path.GetRelativePath(project, absolute),
            folder => _git.ExistsAtHead(repoPath, Path.GetRelativePath(repoPath, Path.Combine(project, folder)).Replace('\\', '/')));
    }

    /// <summary>The scope's model folders as repo-root-relative paths with forward slashes, as git expects
    /// them.</summary>
    public IReadOnlyList<string> RepoFolders(string repoPath, ModelChangeScope scope)
    {
        // With no active project, folders are resolved against the repo root.
        var project = Path.GetFullPath(_projects.ActiveProject?.FolderPath ?? repoPath);
        return scope.Folders.Select(f => Path.GetRelativePath(repoPath, Path.Combine(project, f)).Replace('\\', '/')).ToList();
    }

    /// <summary>
    /// Confirms and restores the model to its last commit. True when it ran — the caller tells the panel to
    /// refresh. False when the user cancelled the confirmation or the discard failed.
    /// </summary>
    /// <param name="repoPath">The git repo root.</param>
    /// <param name="scope">The model change scope to discard.</param>
    public async Task<bool> DiscardAsync(string repoPath, ModelChangeScope scope)
    {
        var project = _projects.ActiveProject;
        // Without an open project folder nothing can be resolved, so this returns false with no
        // dialog, as if cancelled.
        if (string.IsNullOrEmpty(project?.FolderPath)) return false;
        var projectFolder = Path.GetFullPath(project.FolderPath);

        // The open models that live inside the scope's folders.
        string Absolute(string projectRelative) => Path.GetFullPath(Path.Combine(projectFolder, projectRelative));
        var folders = scope.Folders.Select(Absolute).ToList();
        // Gathered before the confirmation so the message can warn about unsaved edits and the
        // project can be reloaded afterwards.
        var openModels = _session.OpenModels
            .Where(m => !string.IsNullOrEmpty(m.FilePath) && folders.Any(f => IsAtOrUnder(m.FilePath, f)))
            .ToList();

        var message = $"Discard every change to '{scope.Name}' since the last commit? " +
                      "Its files are restored and files added since are deleted.";
        if (scope.IsRenamed)
            message += $" The rename is undone too: the model goes back to '{scope.CommittedPath}', and project.smp, the solution and ontology links point at it again.";
        message += " Other changes are kept. This cannot be undone.";
        // Only unsaved edits of models inside the scope count; other open models are not
        // mentioned.
        if (openModels.Any(m => m.IsDirty)) message += " The open model's unsaved edits are lost.";
        var confirmed = await _dialogs.ShowMessageBoxAsync("Discard Model Changes", message,
            yesText: "Discard", cancelText: "Cancel");
        if (confirmed != true) return false;

        try
        {
            // Undone rename first: the model goes back to its committed place before its folders are restored.
            var count = 0;
            // The rename is undone before the folders are restored, because the committed folders
            // have to be back in place before git restores their contents.
            if (scope.IsRenamed)
            {
                var rename = await _rename.UndoRenameAsync(projectFolder, project.SolutionPath,
                    Absolute(scope.CurrentPath), Absolute(scope.CommittedPath), scope.IsTmdl);
                // Each retargeted report is restored on its own, so one failure leaves only that
                // report as it stands and doesn't stop the discard.
                foreach (var report in rename.RetargetedReports)
                    try
                    {
                        _git.DiscardChanges(repoPath, Path.GetRelativePath(repoPath, report).Replace('\\', '/'));
                        count++;
                    }
                    catch (Exception ex)
                    {
                        // A report that can't be restored is kept as it stands.
                        _debugLog.Log("ModelChangeDiscard", $"Kept the retargeted report {report}: {ex.Message}");
                    }
            }

            var repoFolders = RepoFolders(repoPath, scope);
            // Run off the UI thread since restoring whole folders can be slow; the count adds to
            // the reports restored above.
            count += await Task.Run(() => _git.DiscardFolders(repoPath, repoFolders));

            // Reloaded only when an affected model was open, so in-memory copies don't outlive the
            // restored files.
            if (openModels.Count > 0)
                await _projects.ReloadActiveProjectAsync();

            _featureTracker.TrackFeature("git-discard-model");
            _notifications.Add($"Discarded changes to '{scope.Name}' ({count} file(s))", Severity.Success);
            return true;
        }
        catch (Exception ex)
        {
            _debugLog.LogError("ModelChangeDiscard", $"Discard model changes failed: {ex.Message}", ex.ToString());
            _notifications.Add($"Failed to discard changes to '{scope.Name}': {ex.Message}", Severity.Error);
            return false;
        }
    }

    /// <summary>
    /// folder must already be a full path; only path is normalised here. Comparison ignores case,
    /// and the folder itself counts as a match.
    /// </summary>
    private static bool IsAtOrUnder(string path, string folder)
    {
        var full = Path.GetFullPath(path);
        return string.Equals(full, folder, StringComparison.OrdinalIgnoreCase)
               || full.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
