using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Computes the one small status badge a Model Explorer node shows for "this thing carries
/// uncommitted changes" — a colored letter character (M/A/D/R/U/!), the same vocabulary the
/// Source Control panel uses, so the two surfaces agree at a glance.
///
/// <para>For a folder-based model, a node's badge comes from its own <c>.tmdl</c> file or,
/// failing that, from the <b>worst</b> status among every file under its folder prefix.
/// Aggregation stops early once git reports <see cref="GitFileState.Conflicted"/> — that
/// state wins outright.</para>
///
/// <para>A single-file model only badges its model node, from the status of the model file
/// itself.</para>
/// </summary>
public static class ModelTreeGitBadge
{
    /// <summary>Which node in the Model Explorer tree is being badged — drives which files count as "its" slice.</summary>
    public enum NodeKind
    {
        Model,                  // the whole model
        Table,                  // a single table — the display name is the table name itself
        Measure,                // a single measure — badged through the table that owns it
        RelationshipsFolder,    // the one "Relationships" folder directly under a model root
        Role,                    // a single role — the display name is the role's own name
        Other,                   // no badge
    }

    /// <summary>
    /// A node's badge: <see cref="State"/> is git's state for the node when git reports one;
    /// otherwise <see cref="IsClean"/> tells whether the node's files exist on disk unchanged.
    /// </summary>
    public readonly record struct Badge(GitFileState? State, bool IsClean)
    {
        // No state and not clean — nothing to show.
        public static readonly Badge None = new(State: null, IsClean: false);
    }

    /// <summary>
    /// Git's paths always use forward slashes regardless of OS — normalize .NET's native
    /// <c>Path.GetRelativePath</c> result before comparing against git status keys or
    /// building a prefix to aggregate under.
    /// </summary>
    private static string GitPath(string path) => path.Replace('\\', '/');

    /// <summary>
    /// Computes a node's badge from a repo's overall git status snapshot.
    /// <paramref name="tableNameForMeasure"/> is only used for <see cref="NodeKind.Measure"/>,
    /// where the badge is that of the table that owns the measure.
    /// </summary>
    public static Badge Compute(string? repoPath, IReadOnlyDictionary<string, GitFileState> gitStatus,
        string modelPath, ModelFormat format, NodeKind kind, string nodeDisplayName, string? tableNameForMeasure)
    {
        // Without a repo there is nothing to look status keys up against, and an empty model path
        // can't be made relative, so both cases show no badge rather than a guessed one.
        if (repoPath is null || string.IsNullOrEmpty(modelPath))
        {
            return Badge.None;
        }

        // A single-file model has no per-object files, so only the model node can carry a badge;
        // every other node kind gets none.
        if (format == ModelFormat.PowerBiPbix)
        {
            if (kind != NodeKind.Model)
                return Badge.None;

            // Status keys are repo-relative with forward slashes, so the file path must be
            // converted before lookup; for example C:\repo\models\Sales.pbix under C:\repo becomes
            // models/Sales.pbix.
            var repoRelativeFile = GitPath(Path.GetRelativePath(repoPath, modelPath));
            if (gitStatus.TryGetValue(repoRelativeFile, out var state))
                return new Badge(State: state, IsClean: false);

            // Not in the status map means unchanged, but only if the file is actually there; a
            // missing file gets neither a state nor a clean mark.
            return new Badge(State: null, IsClean: File.Exists(modelPath));
        }

        // Folder-based model: badges come from the files under the model's folder.
        var fileBasePath = Directory.Exists(modelPath) ? modelPath : Path.GetDirectoryName(modelPath)!;
        // If the model path is a file inside the model folder rather than the folder itself, its
        // parent directory is used, so both forms resolve to the same root.
        var modelRoot = GitPath(Path.GetRelativePath(repoPath, fileBasePath));
        // The model either lives at the repo root or inside some subfolder of a larger repo;
        // GetRelativePath returns "." for the former, so this is an equality check.
        var isRepoRoot = modelRoot is "." or "";
        // Both the definition subfolder and the model root itself are tried, in that order, so the
        // definition layout wins when both hold a matching file; at repo root the prefixes are
        // "definition/" and "", which keeps keys free of a leading "./".
        var definitionRoots = isRepoRoot
            ? ["definition/", ""]
            : new[] { $"{modelRoot}/definition/", $"{modelRoot}/" };

        // The caller supplies the kind — a bare path can't tell a model root from a table
        // folder from a single table.
        switch (kind)
        {
            case NodeKind.Model:
            {
                // The model root's own badge is the aggregate of everything under its folder prefix.
                var modelPrefix = isRepoRoot ? "" : $"{modelRoot}/";
                // An empty prefix here aggregates every key in the repo, so at repo root the model
                // badge reflects changes outside the model folder too.
                var aggregate = AggregateFolder(gitStatus, modelPrefix);
                return aggregate is not null
                    ? new Badge(aggregate, IsClean: false)
                    : new Badge(State: null, IsClean: Directory.Exists(Path.Combine(repoPath, modelRoot)));
            }

            case NodeKind.Table:
            case NodeKind.Measure:
            {
                // For a measure the caller must pass the owning table's name; the null-forgiving
                // operator means a null would build paths containing an empty table name rather
                // than throw here.
                var tableName = kind == NodeKind.Table ? nodeDisplayName : tableNameForMeasure!;
                foreach (var root in definitionRoots)
                {
                    // The first definition root with any status wins, so a change under
                    // definition/ hides one under the bare root.
                    var state = MatchFileOrFolder(gitStatus, $"{root}tables/{tableName}");
                    if (state is not null)
                        return new Badge(state, IsClean: false);
                }
                // Clean needs the table to exist on disk as either its .tmdl file or a folder of
                // the same name under any root.
                return new Badge(
                    State: null,
                    IsClean: definitionRoots.Any(root =>
                        File.Exists(Path.Combine(repoPath, $"{root}tables/{tableName}.tmdl")) ||
                        Directory.Exists(Path.Combine(repoPath, $"{root}tables/{tableName}"))));
            }

            case NodeKind.RelationshipsFolder:
                return MatchFile(repoPath, gitStatus, definitionRoots.Select(r => $"{r}relationships.tmdl"));

            case NodeKind.Role:
                return MatchFile(repoPath, gitStatus, definitionRoots.Select(r => $"{r}roles/{nodeDisplayName}.tmdl"));

            default:
                return Badge.None;
        }
    }

    /// <summary>
    /// The badge for an absolute path: an existing file gets its own git state (or clean), an
    /// existing folder gets the worst state under it (or clean); a path outside the repo or
    /// missing from disk gets no badge.
    /// </summary>
    public static Badge ForPath(string? repoPath, IReadOnlyDictionary<string, GitFileState> gitStatus,
        string absolutePath)
    {
        if (repoPath is null || string.IsNullOrEmpty(absolutePath))
            return Badge.None;

        var repoRelative = GitPath(Path.GetRelativePath(repoPath, absolutePath));
        // A relative path starting with ".." means the target sits outside the repo; this also
        // catches a different drive, where GetRelativePath returns the absolute path unchanged and
        // no status key can match it anyway.
        if (repoRelative.StartsWith("..", StringComparison.Ordinal))
            return Badge.None; // outside the repo — not ours to badge

        if (File.Exists(absolutePath))
        {
            // An existing file absent from the status map is treated as committed and unchanged.
            if (gitStatus.TryGetValue(repoRelative, out var exact))
                return new Badge(State: exact, IsClean: false);
            return new Badge(State: null, IsClean: true);
        }

        if (Directory.Exists(absolutePath))
        {
            // The repo folder itself relates as "."; mapping it to an empty prefix makes it
            // aggregate every key.
            var modelPrefix = repoRelative is "." or "" ? "" : $"{repoRelative}/";
            var folder = AggregateFolder(gitStatus, modelPrefix);
            return folder is not null
                ? new Badge(State: folder, IsClean: false)
                : new Badge(State: null, IsClean: true);
        }

        return Badge.None;
    }

    /// <summary>
    /// The one short glyph a badge renders as. Any state without a glyph renders nothing.
    /// </summary>
    public static string Glyph(GitFileState state) => state switch
    {
        GitFileState.Modified or GitFileState.StagedModified => "M",
        GitFileState.Added or GitFileState.Staged => "A",
        GitFileState.Deleted or GitFileState.StagedDeleted => "D",
        GitFileState.Renamed or GitFileState.StagedRenamed => "R",
        GitFileState.Untracked => "U",
        GitFileState.Conflicted => "!",
        _ => "",
    };

    /// <summary>
    /// CSS class driving the badge's color.
    /// </summary>
    public static string CssClass(GitFileState state) => state switch
    {
        GitFileState.Modified or GitFileState.StagedModified => "git-modified",
        GitFileState.Added or GitFileState.Staged => "git-added",
        GitFileState.Deleted or GitFileState.StagedDeleted => "git-deleted",
        GitFileState.Renamed or GitFileState.StagedRenamed => "git-renamed",
        GitFileState.Untracked => "git-untracked",
        GitFileState.Conflicted => "git-conflict",
        _ => "",
    };

    /// <summary>
    /// Hover tooltip for a badge.
    /// </summary>
    public static string Tooltip(GitFileState state) => state switch
    {
        GitFileState.Modified or GitFileState.StagedModified => "Modified — has uncommitted changes",
        GitFileState.Added or GitFileState.Staged => "Staged for commit",
        GitFileState.Deleted or GitFileState.StagedDeleted => "Deleted",
        GitFileState.Renamed or GitFileState.StagedRenamed => "Renamed",
        GitFileState.Untracked => "Untracked — new files git doesn't know yet (stage and commit to track)",
        GitFileState.Conflicted => "Merge conflict — resolve before committing",
        _ => "",
    };

    /// <summary>
    /// The worst state (by <see cref="Rank"/>) across every item whose key starts with
    /// <paramref name="prefix"/>, or <c>null</c> when none does. Empty <paramref name="prefix"/>
    /// matches every key (the model root's whole-model aggregate).
    /// </summary>
    private static GitFileState? AggregateFolder(IReadOnlyDictionary<string, GitFileState> gitStatus, string prefix)
    {
        GitFileState? worst = null;
        foreach (var (key, state) in gitStatus)
        {
            // Prefix matching ignores case, so a folder named Tables still collects keys spelled
            // tables; the empty prefix skips the test so every key counts.
            if (prefix.Length > 0 && !key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Conflicted has the top rank anyway, so returning early gives the same answer as
            // scanning on, just sooner.
            if (state == GitFileState.Conflicted)
            {
                return GitFileState.Conflicted; // wins outright — no need to look further
            }
            // Ties keep the first state seen, so with two states of equal rank the result depends
            // on the dictionary's enumeration order.
            if (worst is null || Rank(state) > Rank(worst.Value))
            {
                worst = state;
            }
        }
        return worst;
    }

    /// <summary>
    /// Tries the exact <c>.tmdl</c> file first, then falls back to aggregating everything
    /// under the folder of the same name.
    /// </summary>
    private static GitFileState? MatchFileOrFolder(IReadOnlyDictionary<string, GitFileState> gitStatus, string basePath)
    {
        // The exact key is checked before the folder prefix, so a table's own .tmdl status takes
        // priority over anything in a same-named folder.
        if (gitStatus.TryGetValue($"{basePath}.tmdl", out var state))
        {
            return state;
        }
        // The trailing slash stops a table named Sales from also collecting keys under
        // SalesTargets/.
        return AggregateFolder(gitStatus, $"{basePath}/");
    }

    /// <summary>
    /// The first candidate path git reports a state for wins; otherwise the badge is clean
    /// when any candidate file exists on disk.
    /// </summary>
    private static Badge MatchFile(string repoPath, IReadOnlyDictionary<string, GitFileState> gitStatus,
        IEnumerable<string> candidates)
    {
        // Candidates are materialized once because they are walked twice, once for status and once
        // for on-disk existence.
        var list = candidates.ToList();
        foreach (var path in list)
        {
            if (gitStatus.TryGetValue(path, out var state))
            {
                return new Badge(State: state, IsClean: false);
            }
        }
        return new Badge(State: null, IsClean: list.Any(relative => File.Exists(Path.Combine(repoPath, relative))));
    }

    /// <summary>
    /// Where each file-state sits when several states apply to the same folder-level badge:
    /// the higher rank wins.
    /// </summary>
    private static int Rank(GitFileState state) => state switch
    {
        GitFileState.Conflicted => 6,
        GitFileState.Modified or GitFileState.StagedModified => 5,
        GitFileState.Added or GitFileState.Staged => 4,
        GitFileState.Untracked => 3,
        GitFileState.Renamed or GitFileState.StagedRenamed => 2,
        GitFileState.Deleted or GitFileState.StagedDeleted => 1,
        _ => 0,
    };
}
