using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services.Fabric;

/// <summary>A workspace that has a Git provider connected.</summary>
public sealed record FabricWorkspace(string Id, string DisplayName, string GitProviderDetails);

/// <summary>A semantic model item within a Fabric workspace.</summary>
public sealed record FabricSemanticModel(string Id, string DisplayName, string Description);

/// <summary>Thrown for 4xx/5xx responses from the Fabric REST API.</summary>
public sealed class FabricApiException(int statusCode, string message) : Exception(message)
{
    /// <summary>
    /// The HTTP status code of the failed response. It is kept apart from the message so callers
    /// can branch on a code such as 404 or 409 without parsing text.
    /// </summary>
    public int StatusCode { get; } = statusCode;
}

/// <summary>
/// Wraps the subset of the Microsoft Fabric REST API needed by AldaNo
/// to push and pull semantic model definitions via Git in Microsoft Fabric.
/// </summary>
public interface IFabricApiService
{
    /// <summary>Returns all workspaces where a Git provider is connected.</summary>
    Task<IReadOnlyList<FabricWorkspace>> GetGitConnectedWorkspacesAsync();

    /// <summary>Returns all semantic models in the specified workspace.</summary>
    Task<IReadOnlyList<FabricSemanticModel>> GetSemanticModelsAsync(string workspaceId);

    /// <summary>
    /// Commits the given file changes to the connected Git branch.
    /// Only files whose TMDL changed need to be included.
    /// Returns when the commit is complete (LRO polled internally).
    /// </summary>
    Task CommitToGitAsync(
        string workspaceId,
        string semanticModelName,
        IReadOnlyList<ModelFileDiff> changedFiles,
        string commitMessage,
        CancellationToken ct = default);

    /// <summary>
    /// Updates the Fabric semantic model definition from the connected Git branch.
    /// </summary>
    Task UpdateFromGitAsync(string workspaceId, string semanticModelId, string branch,
        string conflictResolutionPolicy, CancellationToken ct = default);
}
