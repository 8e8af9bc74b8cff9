using System.Linq;

namespace AldaNo.Core.Helpers;

/// <summary>
/// "New Project" creates a brand-new folder under a chosen location, named whatever the user
/// typed — never an existing non-empty folder just because it already has the same name.
///
/// <para>This is the same kind of illegal-character filter as <see cref="ModelFileNameValidator"/>,
/// except applied to a folder name: a folder name can't contain
/// <c>\\ / : * ? " &lt; &gt; |</c>, and it can't end with a period on Windows.</para>
/// </summary>
public static class NewProjectFolder
{
    /// <summary>
    /// <paramref name="location"/> + <paramref name="name"/> joined into the new folder's own
    /// full path — <see cref="Path.Combine"/> handles the separator either way.
    /// </summary>
    public static string TargetPath(string location, string name) => Path.Combine(location, name.Trim());

    /// <summary>
    /// A human-readable reason <paramref name="name"/> can't be used as a new project folder
    /// name (illegal characters, a trailing period, or a file or non-empty folder that already
    /// exists), or <c>null</c> when the name is acceptable. Empty/whitespace-only names return
    /// <c>null</c> rather than an error — "still typing" isn't a failure.
    /// </summary>
    public static string? Validate(string location, string name)
    {
        // Checked before trimming so an all-space name is "still typing" rather than an empty
        // folder name.
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }
        var trimmed = name.Trim();

        // Each offending character is listed once even if typed several times, for example a?b?c
        // reports only '?'.
        var illegal = trimmed.Where(ModelFileNameValidator.IsInvalidChar).Distinct().ToArray();
        if (illegal.Length > 0)
        {
            return "Project name contains characters that aren't allowed in folder names: "
                + string.Join(" ", illegal.Select(c => $"'{c}'"));
        }
        // Checked after trimming, so "Sales. " is rejected just like "Sales.".
        if (trimmed.EndsWith('.'))
        {
            return "Project name can't end with a period.";
        }

        // With no location chosen yet the name alone is accepted; existence checks wait until
        // there is a place to look.
        if (string.IsNullOrWhiteSpace(location))
        {
            return null;
        }
        var target = TargetPath(location, trimmed);
        // A file with the target name would block creating the folder, so it is reported even
        // though no folder exists.
        if (File.Exists(target))
        {
            return $"A file named \"{trimmed}\" already exists in this location.";
        }
        // An existing *empty* folder at the target is acceptable to reuse — creating into an
        // already-existing empty directory is harmless.
        if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any())
        {
            return $"A folder named \"{trimmed}\" already exists here and isn't empty. Use Open Project to open an existing folder.";
        }
        return null;
    }
}
