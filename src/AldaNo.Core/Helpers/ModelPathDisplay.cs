/*
 * Derives short, readable model names from paths on disk: .bim files, TMDL definition folders and
 * other folders. NameFor picks the case by path shape and sends definition folders to
 * IsDefinitionFolder and TmdlFolderDisplayName, which trim trailing separators the same way so
 * they agree on the last segment. IsGenericModelName separately flags names too generic to show
 * alone.
 */
using System;
using System.IO;

namespace AldaNo.Core.Helpers;

public static class ModelPathDisplay
{
    /// <summary>
    /// Case is ignored, so "MODEL" counts; null, empty or whitespace-only names count as generic
    /// too.
    /// </summary>
    public static bool IsGenericModelName(string? name) =>
        string.IsNullOrWhiteSpace(name) ||
        name.Equals("Semantic Model", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("SemanticModel", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("Model", StringComparison.OrdinalIgnoreCase);

    /// TMDL folder on disk, which may be "My Model.SemanticModel/definition" rather than the friendly name.
    public static string TmdlFolderDisplayName(string folderPath)
    {
        // Trailing separators are trimmed first because Path.GetFileName of a path ending in a
        // separator returns an empty string.
        var path = folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var leaf = Path.GetFileName(path);
        if (leaf.Equals("definition", StringComparison.OrdinalIgnoreCase))
        {
            var parent = Path.GetFileName(Path.GetDirectoryName(path) ?? "");
            if (!string.IsNullOrEmpty(parent))
                leaf = parent;
        }
        // The length check keeps a leaf that is exactly ".SemanticModel" from becoming empty;
        // "C:\m\Sales.SemanticModel\definition" goes to "Sales.SemanticModel", then "Sales".
        if (leaf.Length > ".SemanticModel".Length &&
            leaf.EndsWith(".SemanticModel", StringComparison.OrdinalIgnoreCase))
            leaf = leaf[..^".SemanticModel".Length];
        return leaf;
    }

    public static string NameFor(string modelPath)
    {
        var path = modelPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (path.EndsWith(".bim", StringComparison.OrdinalIgnoreCase))
        {
            // "C:\proj\Model.bim" yields "Model", which the generic-name check below replaces with
            // "proj"; with no parent folder name, "Model" is kept.
            var fileName = Path.GetFileNameWithoutExtension(path);
            // Generic file names ("Model.bim", "database.bim"): use the name of the folder
            // the file lives in instead.
            if (fileName.Equals("Model", StringComparison.OrdinalIgnoreCase) ||
                fileName.Equals("database", StringComparison.OrdinalIgnoreCase))
            {
                var parent = Path.GetFileName(Path.GetDirectoryName(path) ?? "");
                if (!string.IsNullOrEmpty(parent))
                    return parent;
            }
            return fileName;
        }

        // Any other folder returns its last segment unchanged, so a ".SemanticModel" suffix is
        // stripped only when reached through a definition folder.
        return IsDefinitionFolder(path)
            ? TmdlFolderDisplayName(path)
            : Path.GetFileName(path);
    }

    /// True when the folder is the TMDL "definition" folder (files live directly in it).
    public static bool IsDefinitionFolder(string folderPath)
    {
        // A bare "definition" with no parent folder name is rejected, so NameFor returns it as is.
        var path = folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return Path.GetFileName(path).Equals("definition", StringComparison.OrdinalIgnoreCase) &&
               !string.IsNullOrEmpty(Path.GetFileName(Path.GetDirectoryName(path) ?? ""));
    }
}
