using System;
using System.IO;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Pure resolution of the "Initialize Git" target folder. The project folder is
/// optional and may be unrelated to the model. When the project folder does not
/// contain the model, fall back to the folder containing the model path.
/// </summary>
public static class GitInitFolder
{
    /// <summary>
    /// Case-insensitive on Windows and macOS, case-sensitive elsewhere.
    /// </summary>
    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    private static string Normalize(string path) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    private static bool SamePath(string a, string b) =>
        string.Equals(Normalize(a), Normalize(b), PathComparison);

    /// <summary>
    /// <paramref name="modelPath"/> may be empty or a path that no longer exists.
    /// </summary>
    public static string? Resolve(string? modelPath, string? projectFolder)
    {
        bool modelExists = !string.IsNullOrEmpty(modelPath) && Directory.Exists(modelPath);
        // The directory is taken even when the path no longer exists, so the fallback still works
        // for a moved model.
        string? modelDir = string.IsNullOrEmpty(modelPath)
            ? null
            : Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(modelPath)));

        if (!string.IsNullOrEmpty(projectFolder))
        {
            string pf = Path.GetFullPath(projectFolder);
            // A project folder that is the model folder itself is rejected, so the repository goes
            // in its parent instead.
            bool pfIsTheModel = modelExists && SamePath(pf, modelPath!);
            // With no model path any project folder is accepted; otherwise the model must lie at
            // or under it.
            if ((string.IsNullOrEmpty(modelPath) || IsUnder(modelPath!, pf)) && !pfIsTheModel)
                return Path.TrimEndingDirectorySeparator(pf);
        }

        return modelDir;
    }

    private static bool IsUnder(string path, string folder)
    {
        string p = Normalize(path);
        string f = Normalize(folder);
        // Model saved directly in the project folder: treat as usable.
        return string.Equals(p, f, PathComparison)
            || p.StartsWith(f + Path.DirectorySeparatorChar, PathComparison);
    }
}
