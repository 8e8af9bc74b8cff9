namespace AldaNo.Core.Models;

/// <summary>
/// An environment's publish target as an endpoint to connect to: the server (workspace) URL, the
/// database (dataset) on it, and the connection settings for it.
/// </summary>
public sealed record ResolvedEnvironment(
    string Name,
    string WorkspaceUrl,
    string DatabaseName,
    ProcessWorkspaceConfig Config);
