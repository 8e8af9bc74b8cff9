namespace AldaNo.Core.Helpers;

/// <summary>
/// What a recent path is shown as: the model it names, and where it lives.
/// <para>
/// A path that ends in a <c>definition</c> folder or a <c>Model.bim</c> file is named after the
/// folder that holds it, so the picker does not show one <c>definition</c> row per model.
/// </para>
/// </summary>
public static class RecentPathLabel
{
    /// <summary>
    /// The model name a recent path points at, and where the model lives. The folder is
    /// abbreviated against <paramref name="home"/> when it sits under it, and empty when the path
    /// is a bare file name with nothing in front of it.
    /// </summary>
    public static (string Name, string Folder) Describe(string path, string home)
    {
        // Trailing separators are ignored, so "C:\\m\\definition\\" and "C:\\m\\definition" read
        // the same; a path of only separators is returned as given.
        var end = path.TrimEnd('/', '\\');
        if (end.Length == 0)
        {
            return (path, "");
        }

        // Everything from the last separator to `end`, exclusive — the component that names this path.
        var segment = LastSegment(end, end.Length);

        var boundary = end.Length;
        if (segment.Equals("definition", StringComparison.OrdinalIgnoreCase) ||
            segment.Equals("Model.bim", StringComparison.OrdinalIgnoreCase))
        {
            var separator = SeparatorBefore(end, boundary);
            // Only steps up when a parent folder exists; a bare "Model.bim" keeps its own name.
            if (separator > 0)
            {
                boundary = separator;
                segment = LastSegment(end, boundary);
            }
        }

        // `.bim` as well as `.SemanticModel`, so a lone model file is named without its extension.
        var name = StripSuffix(StripSuffix(segment, ".bim"), ".SemanticModel");
        // A segment that is nothing but the suffix, such as ".bim", keeps its full text rather
        // than becoming blank.
        if (name.Length == 0)
        {
            name = segment;
        }

        var parentEnd = SeparatorBefore(end, boundary);
        var folder = parentEnd < 0
            ? "" : parentEnd == 0 ? end[..1] : end[..parentEnd];
        return (name, Abbreviate(folder, home));
    }

    /// <summary>The last component of <paramref name="path"/>[.. <paramref name="end"/>).</summary>
    private static string LastSegment(string path, int end)
    {
        var start = SeparatorBefore(path, end) + 1;
        return path[start..end];
    }

    /// <summary>The last path separator before position <paramref name="end"/>, or -1.</summary>
    private static int SeparatorBefore(string path, int end) =>
        path.LastIndexOfAny(['/', '\\'], end - 1);

    private static string StripSuffix(string value, string suffix) =>
        value.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) ? value[..^suffix.Length] : value;

    /// <summary>
    /// <paramref name="folder"/> with <paramref name="home"/> written as <c>~</c> — never longer,
    /// and unchanged when the folder is not under it.
    /// </summary>
    private static string Abbreviate(string folder, string home)
    {
        if (string.IsNullOrEmpty(home))
        {
            return folder;
        }

        var root = home.TrimEnd('/', '\\');
        if (root.Length == 0)
        {
            return folder;
        }
        if (folder.Equals(root, StringComparison.Ordinal))
        {
            return "~";
        }
        // Requiring a separator right after the root stops "/home/al" matching "/home/alice"; the
        // comparison is case-sensitive.
        return folder.StartsWith(root, StringComparison.Ordinal) && folder.Length > root.Length && folder[root.Length] is '/' or '\\'
            ? "~" + folder[root.Length..]
            : folder;
    }
}
