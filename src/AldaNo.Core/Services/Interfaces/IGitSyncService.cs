using AldaNo.Core.Services.Fabric;

namespace AldaNo.Core.Services.Interfaces;

/// <summary>One changed file in the semantic model folder.</summary>
public sealed record ModelFileDiff(
    string FileName,        // relative to model folder, e.g. "definition/tables/Sales.tmdl"
    string? LocalContent,   // null when Added only (no local copy yet)
    string? RemoteContent,  // null when Deleted only (not in remote yet)
    DiffChangeType ChangeType);

/// <summary>
/// Orchestrates Git sync of a local semantic model with a Fabric-connected Azure DevOps repo.
/// </summary>
public interface IGitSyncService
{
    /// <summary>Loads all Fabric workspaces with Git connected.</summary>
    Task<IReadOnlyList<Fabric.FabricWorkspace>> GetGitConnectedWorkspacesAsync();

    /// <summary>Loads semantic models in the chosen workspace.</summary>
    Task<IReadOnlyList<FabricSemanticModel>> GetSemanticModelsAsync(string workspaceId);

    /// <summary>
    /// Pulls fresh TMDL from Fabric, compares it with the current local connection,
    /// and returns the structured diff. Local and remote are NOT written to disk yet.
    /// </summary>
    Task<IReadOnlyList<ModelFileDiff>> ComparePushAsync(string semanticModelId, string workspaceId);

    /// <summary>
    /// Pull counterpart of ComparePushAsync. It takes the same semantic model and workspace ids and
    /// returns the same per-file diff records. Like ComparePushAsync, and unlike PushToGitAsync, it
    /// takes no CancellationToken.
    /// </summary>
    Task<IReadOnlyList<ModelFileDiff>> ComparePullAsync(string semanticModelId, string workspaceId);

    /// <summary>
    /// Writes changed files to disk, then calls Fabric commitToGit.
    /// Only files that differ between local and remote are committed.
    /// </summary>
    Task PushToGitAsync(
        string semanticModelId,
        string workspaceId,
        string semanticModelName,
        IReadOnlyList<ModelFileDiff> diffs,
        string commitMessage,
        CancellationToken ct = default);

    /// <summary>
    /// Applies TMDL to the local connection only.
    /// No writes to disk.
    /// </summary>
    Task<TmdlApplyResult> ApplyTmdlToConnectionAsync(
        string modifiedTmdl,
        string semanticModelId,
        TmdlApplyOptions? options = null);

    /// <summary>
    /// Writes a TMDL string to disk in sub-file format (definition/model.tmdl + definition/tables/*.tmdl etc.).
    /// Used after ApplyTmdlToConnectionAsync only.
    /// </summary>
    Task WriteTmdlToDiskAsync(string localFolder, string tmdl);

    /// <summary>Returns the database name for the connected model (matches local folder name).</summary>
    Task<string> GetConnectedDatabaseNameAsync(string semanticModelId);

    /// <summary>Returns the local Git-repo directory for this semantic model.</summary>
    Task<string> GetLocalFolderAsync(string semanticModelId);
}
