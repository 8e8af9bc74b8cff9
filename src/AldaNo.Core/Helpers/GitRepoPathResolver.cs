using System;

namespace AldaNo.Core.Helpers;

public static class GitRepoPathResolver
{
    /// <summary>
    /// Resolves the Git repo path, preferring the repository found from the model
    /// file path, then the one found from the project folder, then the manually
    /// configured path.
    /// </summary>
    public static string? Resolve(
        string? modelFilePath,
        string? projectFolderPath,
        string? manualRepoPath,
        Func<string, string?> findRepoRoot)
    {
        // The first non-null root wins, so a model inside a repository overrides both the project
        // folder and the manual setting.
        if (!string.IsNullOrEmpty(modelFilePath))
        {
            var modelRepo = findRepoRoot(modelFilePath);
            if (modelRepo is not null) return modelRepo;
        }
        if (!string.IsNullOrEmpty(projectFolderPath))
        {
            var root = findRepoRoot(projectFolderPath);
            if (root is not null) return root;
        }
        // The manual path is returned unchecked, and it may be null.
        return manualRepoPath;
    }
}
