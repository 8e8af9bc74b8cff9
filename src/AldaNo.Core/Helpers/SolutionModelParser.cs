using System.Text.RegularExpressions;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Shared semantic-model discovery from a solution file. Returns BIM paths on
/// disk and tmdl folder paths.
///
/// Recognizes two structures inside a project folder:
/// - folder contains *.bim
/// - folder contains model.tmdl/database.tmdl (directly or under "definition")
///
/// .slnx uses direct XML attribute lookup; classic .sln uses Regex.
/// </summary>
public static class SolutionModelParser
{
    public static List<string> GetModelPaths(string solutionPath)
    {
        var resultPaths = new List<string>();
        if (string.IsNullOrEmpty(solutionPath) || !File.Exists(solutionPath))
            return resultPaths;

        var solutionDir = Path.GetDirectoryName(solutionPath);
        if (string.IsNullOrEmpty(solutionDir))
            return resultPaths;

        IEnumerable<string> projectPaths;
        if (solutionPath.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase))
            projectPaths = ParseSlnxRelativePaths(solutionPath);
        else
            projectPaths = ParseSlnRelativePaths(solutionPath);

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var relPath in projectPaths)
        {
            // Classic solutions store backslash paths; they are converted so the combine works on
            // any OS.
            var normalized = relPath.Replace('\\', Path.DirectorySeparatorChar);
            var absPath = Path.Combine(solutionDir, normalized);
            var projectDir = Path.GetDirectoryName(absPath);
            if (string.IsNullOrEmpty(projectDir) || !Directory.Exists(projectDir))
                continue;

            var modelPath = ClassifyModelFolder(projectDir);
            if (modelPath == null) continue;
            // Several projects in one folder would yield the same model path; only the first is
            // kept.
            if (!seen.Add(modelPath)) continue;
            resultPaths.Add(modelPath);
        }

        return resultPaths;
    }

    /// <summary>
    /// Rewrite the .sln or .slnx project path entry when a model folder
    /// has been renamed on disk. Returns true on success, false if the
    /// solution file isn't present, can't be parsed, or has no entry that
    /// matches the (oldFolderName, newFolderName) rename. Caller is
    /// responsible for ensuring the rename actually happened — this only
    /// touches the slnx/sln metadata.
    /// </summary>
    public static bool RewriteModelFolderRename(string solutionPath, string oldFolderName, string newFolderName)
    {
        if (string.IsNullOrEmpty(solutionPath) || !File.Exists(solutionPath)
            || string.IsNullOrWhiteSpace(oldFolderName)
            || string.IsNullOrWhiteSpace(newFolderName))
        {
            return false;
        }

        // Anything not ending in .slnx is treated as a classic solution.
        if (!solutionPath.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase))
            return RewriteSln(solutionPath, oldFolderName, newFolderName);

        return RewriteSlnx(solutionPath, oldFolderName, newFolderName);
    }

    private static bool RewriteSln(string slnPath, string oldFolder, string newFolder)
    {
        string content;
        try { content = File.ReadAllText(slnPath); }
        catch { return false; }

        bool changed = false;
        var updated = SlnProjectLineRegex.Replace(content, m =>
        {
            var typeGuid = m.Groups[2].Value;
            // Solution-folder entries are virtual folders, not projects, and are left untouched.
            if (string.Equals(typeGuid, SolutionFolderTypeGuid, StringComparison.OrdinalIgnoreCase))
                return m.Value;

            // Group 6 is the relative project path; group 4 (the project
            // name) is replaced by the new folder name.
            var rewrittenPath = RewriteProjectRelPath(m.Groups[6].Value, oldFolder, newFolder, '\\');
            if (rewrittenPath == null) return m.Value;

            changed = true;
            // Rebuilds the line from the captured pieces so quoting, spacing and the project GUID
            // stay exactly as written.
            return m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value
                + newFolder + m.Groups[5].Value + rewrittenPath + m.Groups[7].Value;
        });

        // The file is not rewritten when no entry matched, so unrelated solutions keep their
        // timestamps.
        if (!changed) return false;
        try { File.WriteAllText(slnPath, updated); return true; }
        catch { return false; }
    }

    private static bool RewriteSlnx(string slnxPath, string oldFolder, string newFolder)
    {
        System.Xml.Linq.XDocument doc;
        // Whitespace is preserved so saving changes only the rewritten attributes, not the layout.
        try { doc = System.Xml.Linq.XDocument.Load(slnxPath, System.Xml.Linq.LoadOptions.PreserveWhitespace); }
        catch { return false; }

        bool changed = false;
        foreach (var projEl in doc.Descendants("Project"))
        {
            var pathAttr = projEl.Attribute("Path");
            if (pathAttr == null) continue;
            var rewrittenPath = RewriteProjectRelPath(pathAttr.Value, oldFolder, newFolder, '/');
            if (rewrittenPath == null) continue;

            pathAttr.Value = rewrittenPath;
            changed = true;
        }

        if (!changed) return false;
        try { doc.Save(slnxPath); return true; }
        catch { return false; }
    }

    private static string? RewriteProjectRelPath(string relPath, string oldFolder, string newFolder, char sep)
    {
        // Both separators are accepted, but the result is joined with the caller's separator, for
        // example "Old/Old.smproj" renamed to New becomes "New\New.smproj" in a classic solution.
        var segments = relPath.Split(new[] { '/', '\\' });
        // Only paths whose first segment is the old folder are rewritten; nested or
        // parent-relative paths return null.
        if (segments.Length == 0 || !string.Equals(segments[0], oldFolder, StringComparison.OrdinalIgnoreCase))
            return null;
        segments[0] = newFolder;
        // The last segment is the project file; rename it only if its
        // basename equals the old folder name, keeping the extension.
        var lastSegment = segments[^1];
        var ext = Path.GetExtension(lastSegment);
        // A project file named differently from its folder keeps its name, for example
        // "Old/model.smproj" becomes "New/model.smproj".
        if (string.Equals(Path.GetFileNameWithoutExtension(lastSegment), oldFolder, StringComparison.OrdinalIgnoreCase))
            segments[^1] = newFolder + ext;
        return string.Join(sep, segments);
    }

    private static IEnumerable<string> ParseSlnRelativePaths(string slnPath)
    {
        string content;
        try { content = File.ReadAllText(slnPath); }
        catch { return Enumerable.Empty<string>(); }

        // This regex captures the type GUID as group 1 and the path as group 3, unlike the rewrite
        // regex.
        return SlnProjectRegex.Matches(content)
            .Where(m => !string.Equals(m.Groups[1].Value, SolutionFolderTypeGuid, StringComparison.OrdinalIgnoreCase))
            .Select(m => m.Groups[3].Value);
    }

    private static IEnumerable<string> ParseSlnxRelativePaths(string slnxPath)
    {
        System.Xml.Linq.XDocument doc;
        try { doc = System.Xml.Linq.XDocument.Load(slnxPath); }
        catch { return Enumerable.Empty<string>(); }

        return doc.Descendants("Project")
            .Select(el => el.Attribute("Path")?.Value)
            .Where(p => !string.IsNullOrEmpty(p))!;
    }

    private static string? ClassifyModelFolder(string projectDir)
    {
        // A .bim file takes precedence over tmdl markers; with several .bim files the first one
        // returned is used.
        var bims = Directory.GetFiles(projectDir, "*.bim");
        if (bims.Length > 0) return bims[0];
        // For tmdl the folder itself is the model path, not a file.
        if (IsTmdlModelFolder(projectDir)) return projectDir;
        return null;
    }

    private static bool IsTmdlModelFolder(string dir) =>
        File.Exists(Path.Combine(dir, "model.tmdl")) ||
        File.Exists(Path.Combine(dir, "database.tmdl")) ||
        File.Exists(Path.Combine(dir, "definition", "model.tmdl")) ||
        File.Exists(Path.Combine(dir, "definition", "database.tmdl"));

    private static readonly Regex SlnProjectRegex = new(
        "Project\\(\"(\\{[^}]+\\})\"\\)\\s*=\\s*\"([^\"]+)\"\\s*,\\s*\"([^\"]+)\"",
        RegexOptions.Multiline);

    /// <summary>
    /// Groups: 1 prefix, 2 type GUID, 3 separator, 4 name, 5 separator, 6 path, 7 the trailing
    /// project GUID.
    /// </summary>
    private static readonly Regex SlnProjectLineRegex = new(
        "(Project\\(\")(\\{[^}]+\\})(\"\\)\\s*=\\s*\")([^\"]+)(\",\\s*\")([^\"]+)(\"\\s*,\\s*\"\\{[^}]+\\}\")",
        RegexOptions.Multiline);

    private const string SolutionFolderTypeGuid = "{2150E333-8FDC-42A3-9474-1A3956D46DE8}";
}
