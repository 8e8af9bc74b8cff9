/*
 * Declares lookups that return DeploymentWorkspace records, and derives each workspace's XMLA
 * connection address from its name.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace AldaNo.Core.Services.Interfaces;

public interface IWorkspaceService
{
    Task<DeploymentWorkspace> GetCurrentWorkspaceAsync();
    Task<IReadOnlyList<DeploymentWorkspace>> GetWritableWorkspacesAsync();
    Task<IReadOnlyList<DeploymentWorkspace>> GetWorkspacesAsync();
    Task<bool> IsWorkspaceWritableAsync(Guid workspaceId);
}

public record DeploymentWorkspace(
    Guid Id,
    string Name,
    string Description,
    bool IsReadOnly
)
{
    /// <summary>
    /// The workspace's XMLA endpoint, powerbi://api.powerbi.com/v1.0/myorg/&lt;workspace name&gt;;
    /// null when the workspace has no name.
    /// </summary>
    public string? XmlaEndpointUrl => string.IsNullOrEmpty(Name) ? null : $"powerbi://api.powerbi.com/v1.0/myorg/{Name}";
}
