using System;
using System.Collections.Generic;
using System.Linq;
using AldaNo.Core.Models;
using AldaNo.Core.Services;

namespace AldaNo.Core.Helpers;

/// <summary>
/// One named item in the model — a measure, calculated column or table — which may own more than one
/// file. A text file holds a single item, so its scope is one file. A TMDL folder holds several, so its
/// scope is every file in that folder, and a change anywhere in it belongs to that item.
/// </summary>
public sealed record ModelChangeScope(
    string Name,
    string CommittedPath,
    string CurrentPath,
    bool IsTmdl)
{
    /// <summary>
    /// Paths are compared after normalising slashes and ignoring case, so "A\\B" and "a/b/" count
    /// as the same path.
    /// </summary>
    public bool IsRenamed => !ModelChangeScopes.PathEq(CommittedPath, CurrentPath);

    /// <summary>
    /// The folders this item may own files in. Both folder names are listed so a rename still finds the
    /// files left in the old one.
    /// </summary>
    public IReadOnlyList<string> Folders => IsRenamed
        ? new[] { ModelChangeScopes.NameFolder(CommittedPath, IsTmdl), ModelChangeScopes.NameFolder(CurrentPath, IsTmdl) }
        : new[] { ModelChangeScopes.NameFolder(CurrentPath, IsTmdl) };
}

public static class ModelChangeScopes
{
    /// <summary>
    /// Pairs the committed and working model files into the semantic items that own them, so a rename of
    /// the item carries all of the working files it left behind.
    /// </summary>
    public static IReadOnlyList<ModelChangeScope> Build(ProjectFile? committed, ProjectFile? current)
    {
        if (committed == null || current == null)
        {
            return Array.Empty<ModelChangeScope>();
        }

        var scopes = new List<ModelChangeScope>();
        var added = new List<ProjectFileModel>();
        // Working entries are removed once matched, so no working file is paired with two
        // committed items.
        var remaining = current.Models.ToList();

        foreach (var committedEntry in committed.Models)
        {
            var currentEntry = remaining.FirstOrDefault(m => PathEq(m.Path, committedEntry.Path));
            if (currentEntry == null)
            {
                // Entries with no same-path match are held back until every exact match has
                // claimed its working file; otherwise a fallback pairing could take a file that
                // belongs to an unchanged item.
                added.Add(committedEntry);
                continue;
            }
            remaining.Remove(currentEntry);
            Add(committedEntry, currentEntry, scopes);
        }

        // A committed item whose path has no working match is paired with a leftover working file
        // carrying its sort order and format, so a change there is recognised as a change to that item.
        foreach (var committedEntry in added)
        {
            // Matches on sort order plus format; if several leftovers qualify, the first in
            // working order is taken.
            var currentEntry = remaining.FirstOrDefault(m =>
                m.SortOrder == committedEntry.SortOrder &&
                string.Equals(m.Format, committedEntry.Format, StringComparison.OrdinalIgnoreCase));
            if (currentEntry == null)
            {
                continue;
            }
            remaining.Remove(currentEntry);
            Add(committedEntry, currentEntry, scopes);
        }

        return scopes;
    }

    /// <summary>
    /// The scope a file belongs to, as it is in the working model. Without a committed model the working
    /// model stands in for it, and a scope is only returned when every folder it owns was in the last commit.
    /// </summary>
    public static ModelChangeScope? FindForPath(ProjectFile? committed, ProjectFile? current,
        string projectRelativePath, Func<string, bool> folderInLastCommit)
    {
        // With no commit the working model is paired with itself, giving one unrenamed scope per
        // item.
        var scopes = Build(committed ?? current, current);
        var scope = FindForFile(scopes, projectRelativePath);
        // Without a commit the pairing cannot be trusted, so a scope counts only if all its
        // folders are already tracked.
        if (scope != null && committed == null && !scope.Folders.All(folderInLastCommit))
        {
            return null;
        }
        return scope;
    }

    /// <summary>The scope that owns a project-relative path, if any.</summary>
    public static ModelChangeScope? FindForFile(IEnumerable<ModelChangeScope> scopes, string projectRelativePath)
    {
        var path = Normalize(projectRelativePath);
        // The first scope owning the path wins, so overlapping folders resolve by scope order.
        return scopes.FirstOrDefault(s => s.Folders.Any(f => IsAtOrUnder(path, f)));
    }

    /// <summary>
    /// Whether any of the changed paths falls inside one of the given folders, treating the folder as
    /// containing the paths after it rather than paths that merely share its name as a prefix.
    /// </summary>
    public static bool HasChanges(IEnumerable<string> changedPaths, IReadOnlyCollection<string> folders)
        => changedPaths.Any(p => folders.Any(f => IsAtOrUnder(Normalize(p), Normalize(f))));

    /// <summary>
    /// The trailing slash keeps "Sales" from matching "SalesArchive/x".
    /// </summary>
    private static bool IsAtOrUnder(string path, string folder)
        => string.Equals(path, folder, StringComparison.OrdinalIgnoreCase) ||
           path.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase);

    internal static string NameFolder(string projectRelativePath, bool isTmdl)
        => Normalize(ModelRenameService.NameFolderOf(Normalize(projectRelativePath), isTmdl));

    /// <summary>
    /// Backslashes become forward slashes and leading or trailing slashes are stripped, so
    /// "\\A\\B\\" becomes "A/B".
    /// </summary>
    internal static string Normalize(string path) => path.Replace('\\', '/').Trim('/');

    internal static bool PathEq(string a, string b)
        => string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

    private static void Add(ProjectFileModel committedEntry, ProjectFileModel currentEntry, List<ModelChangeScope> scopes)
    {
        // The format comes from the working entry, so a switch to or from TMDL is scoped the way
        // the file is now.
        var isTmdl = string.Equals(currentEntry.Format, "TMDL", StringComparison.OrdinalIgnoreCase);
        var scope = new ModelChangeScope(
            ModelPathDisplay.NameFor(Normalize(committedEntry.Path)),
            Normalize(committedEntry.Path),
            Normalize(currentEntry.Path),
            isTmdl);

        // An empty folder owns nothing, so such a scope is left out.
        if (scope.Folders.All(f => f.Length > 0))
        {
            scopes.Add(scope);
        }
    }
}
