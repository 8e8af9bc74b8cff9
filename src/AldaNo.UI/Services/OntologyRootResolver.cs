using System;
using System.Collections.Generic;
using System.Linq;
using AldaNo.Core.Helpers;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.UI.Services;

/// <summary>
/// Picks the model names and repo root that ontology lookups run against.
/// </summary>
public static class OntologyRootResolver
{
    // Names used for model-side ontology match — the open tab's display name and base filename
    // (covers .tmdl-folder models). Model-side only, so it's storage-format independent.
    public static IReadOnlyCollection<string> ActiveModelNames(ModelSessionService models)
    {
        var names = new List<string>();
        var m = models.ActiveModel;
        if (m == null) return names;
        if (!string.IsNullOrWhiteSpace(m.DisplayName)) names.Add(m.DisplayName);
        if (m.FilePath != null)
        {
            var baseName = ModelPathDisplay.NameFor(m.FilePath);
            // Skips the base filename when it equals the display name ignoring case, so "Sales"
            // and "sales" give one entry.
            if (!names.Contains(baseName, StringComparer.OrdinalIgnoreCase)) names.Add(baseName);
        }
        return names;
    }

    // Repo root the palette reads/writes ontology from. Project folder wins; else the active
    // model's folder or git repo, else the manually-opened repo.
    public static string? Resolve(ProjectService projects, ModelSessionService models,
        UIStateService uiState, IGitService git)
    {
        string? repo = projects.ActiveProject?.FolderPath;
        // An active project's folder always wins, even when the open model sits in another git
        // repo.
        return repo ?? GitRepoPathResolver.Resolve(models.ActiveModel?.FilePath, projectFolderPath: null,
            uiState.ManualGitRepoPath, git.FindRepoRoot);
    }
}
