/*
 * Resolves the workspace and semantic model GUIDs that processing needs, and checks whether a
 * configured workspace can be reached, using the Fabric REST API. The ID resolver first tries to
 * read both IDs straight out of the deployed model name, and only calls the API when that parse
 * yields nothing; any failed lookup throws InvalidOperationException. The connection test takes
 * the workspace name from the server URL and lists the workspaces. It turns every failure,
 * including any exception, into an unsuccessful ProcessingTestResult instead of throwing. Both
 * methods match workspaces by display name, ignoring case, and use the first match.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Anthropic.Foundry;
using Microsoft.AnalysisServices.AdomdClient;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.Extensions.Logging;
using Table = Microsoft.AnalysisServices.Tabular.Table;
using Microsoft.Identity.Client;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;
using SemanticScript.Core;
using System.Web;
using WorkspacesResponseDto = AldaNo.Core.Services.ImportService.WorkspacesResponseDto;

namespace AldaNo.Core.Services;

/// <summary>
/// Implementation of the semantic model processing pipeline service
/// </summary>
public partial class ProcessingService : IProcessingService
{
    /// <summary>
    /// Parses the Fabric model name, or otherwise resolves workspace and model IDs via the Fabric REST API.
    /// Throws if the workspace or the model cannot be found.
    /// </summary>
    private async Task<(Guid WorkspaceId, Guid ModelId)> ResolveWorkspaceAndModelIdsAsync(
        ProcessWorkspaceConfig config, string deployedModelName, CancellationToken ct)
    {
        var parsed = ParseFabricModelName(deployedModelName);
        // When the name parses, the method returns at once and makes no HTTP request at all.
        if (parsed is not null) return parsed.Value;

        // Fallback: resolve via Fabric API using the workspace name from the server URL
        var workspaceName = ExtractWorkspaceName(config.ServerUrl)
            ?? throw new InvalidOperationException("Could not extract workspace name from server URL");

        var workspacesResponse = await (await SendFabricRequestAsync(HttpMethod.Get, "/workspaces", ct)).Content
            .ReadFromJsonAsync<WorkspacesResponseDto>(FabricJsonOptions, ct);
        // A null response body or no workspace with a matching display name both leave
        // fabricWorkspace null, and both are reported as "not found".
        var fabricWorkspace = workspacesResponse?.Value.FirstOrDefault(w =>
            w.DisplayName.Equals(workspaceName, StringComparison.OrdinalIgnoreCase));

        if (fabricWorkspace is null)
            throw new InvalidOperationException($"Workspace '{workspaceName}' not found or not accessible");

        // The model search is limited to the matched workspace's ID and uses the full deployed
        // model name as its key.
        var modelId = await FindModelIdByNameAsync(fabricWorkspace.Id, deployedModelName, ct);
        if (modelId is null)
            throw new InvalidOperationException($"Model '{deployedModelName}' not found in workspace '{workspaceName}'");

        return (fabricWorkspace.Id, modelId.Value);
    }
    /// <summary>
    /// Tests the connection for a workspace configuration
    /// </summary>
    private async Task<ProcessingTestResult> TestFabricConnectionAsync(
        ProcessWorkspaceConfig config,
        CancellationToken ct = default)
    {
        try
        {
            // Extract workspace name from server URL
            var workspaceName = ExtractWorkspaceName(config.ServerUrl);
            // A null or empty name returns here, before any HTTP request is sent.
            if (string.IsNullOrEmpty(workspaceName))
            {
                return new ProcessingTestResult(
                    Success: false,
                    Message: "Invalid server URL: could not extract workspace name");
            }

            var response = await SendFabricRequestAsync(HttpMethod.Get, "/workspaces", ct);

            if (!response.IsSuccessStatusCode)
            {
                // The raw response body goes into the message, so the caller sees the API's own
                // error text next to the status code.
                var errorContent = await response.Content.ReadAsStringAsync(ct);
                return new ProcessingTestResult(
                    Success: false,
                    Message: $"Fabric API request failed ({response.StatusCode}): {errorContent}");
            }

            var workspacesResponse = await response.Content
                .ReadFromJsonAsync<WorkspacesResponseDto>(FabricJsonOptions, ct);

            var workspace = workspacesResponse?.Value.FirstOrDefault(w =>
                w.DisplayName.Equals(workspaceName, StringComparison.OrdinalIgnoreCase));

            if (workspace is null)
            {
                return new ProcessingTestResult(
                    Success: false,
                    Message: $"Workspace '{workspaceName}' not found or not accessible");
            }

            // This is an exact, case-sensitive string comparison; a personal workspace fails the
            // test even though it was found and is accessible.
            if (workspace.Type == "PersonalGroup")
            {
                return new ProcessingTestResult(
                    Success: false,
                    Message: $"Workspace '{workspaceName}' is a personal workspace and cannot be used for processing");
            }

            return new ProcessingTestResult(
                Success: true,
                Message: $"Connection successful. Workspace ID: {workspace.Id}");
        }
        catch (Exception ex)
        {
            // The exception is written to both loggers, with the full ToString text going to the
            // debug log. The returned message carries only the text from GetFriendlyFabricError.
            _logger.LogError(ex, "Fabric connection test failed for {ServerUrl}", config.ServerUrl);
            _debugLog.LogError(nameof(ProcessingService), $"Fabric connection test failed for {config.ServerUrl}", ex.ToString());
            return new ProcessingTestResult(
                Success: false,
                Message: $"Connection failed: {GetFriendlyFabricError(ex)}");
        }
    }
}
