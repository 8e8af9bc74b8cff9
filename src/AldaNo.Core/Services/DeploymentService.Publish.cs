/*
 * Lists the user's Power BI workspaces and publishes a local tabular model to a Fabric workspace,
 * optionally refreshing it afterward. PublishAsync rejects non-Fabric targets, resolves the
 * published name and hands the deploy to DeployToFabricAsync. When processing is requested, it
 * then finds the deployed model by name, refreshes it and adds the refresh time to the deploy
 * duration. WaitForModelRefreshAsync polls the REST refresh history until the newest entry
 * completes, fails or the attempt budget runs out.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using Microsoft.AnalysisServices.Tabular;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;
using WorkspacesResponseDto = AldaNo.Core.Services.ImportService.WorkspacesResponseDto;

namespace AldaNo.Core.Services;

/// <summary>
/// Deploys semantic models to Power BI / Fabric via XMLA endpoint.
/// Uses the model name as the database ID so deploys sync to the target workspace's existing dataset
/// (e.g. replaces semantic model relations) instead of creating duplicate models.
/// </summary>
public partial class DeploymentService : IDeploymentService
{
    /// <summary>
    /// Gets the workspaces accessible to the current user via Power BI REST API.
    /// </summary>
    public async Task<IEnumerable<DeploymentWorkspace>> GetWorkspacesAsync(CancellationToken ct = default)
    {
        var response = await SendAuthenticatedAsync(HttpMethod.Get, "/workspaces", ct);
        await EnsureSuccess(response);

        var result = await response.Content.ReadFromJsonAsync<WorkspacesResponseDto>(JsonOptions, ct);

        // A missing response body yields an empty sequence, a null display name becomes an empty
        // string, and a workspace counts as personal only when its type is exactly
        // "PersonalGroup".
        return result?.Value.Select(w => new DeploymentWorkspace(
            w.Id,
            w.DisplayName ?? "",
            w.Description,
            w.Type == "PersonalGroup")) ?? [];
    }

    /// <summary>
    /// Publishes using the final published display name so the report's byConnection reference matches.
    /// </summary>
    public async Task<DeploymentResult> PublishAsync(
        Database localModel,
        PublishTargetConfig publishTarget,
        bool processAfterDeploy,
        IProgress<DeploymentProgress>? progress = null,
        CancellationToken ct = default,
        bool allowDataLossClear = false,
        Guid? environmentId = null)
    {
        // Only Fabric targets go on; any other type returns a failed result with zero duration and
        // no deploy is attempted.
        if (publishTarget.WorkspaceType != WorkspaceType.Fabric)
        {
            return new DeploymentResult(
                false,
                null,
                "Unsupported workspace type",
                [$"Publishing via REST API is only supported for Microsoft Fabric workspaces. For {publishTarget.WorkspaceType}, use XMLA endpoint deployment."],
                TimeSpan.Zero);
        }

        var modelName = PublishDatabaseName.Resolve(publishTarget, localModel);
        // Progress is passed to the deploy only when no refresh follows, and completion is not
        // reported there, so the refresh stage can report 65, 70 and 100 itself without the deploy
        // announcing completion first.
        var deployResult = await DeployToFabricAsync(
            localModel,
            publishTarget.ServerUrl,
            modelName,
            publishTarget.OverwriteExisting,
            progressHandled: true,
            progress: processAfterDeploy ? null : progress,
            ct: ct,
            reportComplete: false,
            allowDataLossClear: allowDataLossClear,
            environmentId: environmentId,
            tenantId: publishTarget.TenantId);

        // A failed deploy, or a publish without processing, returns the deploy result unchanged.
        if (!deployResult.Success || !processAfterDeploy)
            return deployResult;

        var refreshStopwatch = Stopwatch.StartNew();
        try
        {
            // Wait briefly for XMLA write path to persist before querying the runtime model.
            progress?.Report(new DeploymentProgress(DeploymentPhase.Refreshing, 65, "Verifying deployed model..."));
            await Task.Delay(2000, ct);
            var models = await GetModelsAsync(deployResult.WorkspaceId!.Value, ct);
            // The name match ignores case; if no model matches, the ID from the deploy result is
            // used instead, so this relies on the deploy returning both a workspace ID and a model
            // ID on success.
            var deployedModel = models.FirstOrDefault(m => m.Name.Equals(modelName, StringComparison.OrdinalIgnoreCase));
            var modelId = deployedModel?.Id ?? deployResult.DeployedModelId!.Value;

            _logger.LogInformation("Refreshing model '{Name}' (ID: {Id}) in workspace {WorkspaceId}",
                modelName, modelId, deployResult.WorkspaceId);

            progress?.Report(new DeploymentProgress(DeploymentPhase.Refreshing, 70, "Refreshing model data..."));
            await RefreshModelAsync(deployResult.WorkspaceId.Value, modelId, progress, ct);
            progress?.Report(new DeploymentProgress(DeploymentPhase.Complete, 100, "Publish complete"));
            _logger.LogInformation("Published model '{ModelName}' in {Duration}ms",
                modelName, refreshStopwatch.ElapsedMilliseconds);

            // The reported duration is the deploy time plus the wait and refresh time measured by
            // the stopwatch.
            return new DeploymentResult(true, deployResult.DeployedModelId,
                "Model published successfully",
                null,
                deployResult.Duration + refreshStopwatch.Elapsed,
                deployResult.WorkspaceId);
        }
        catch (Exception refreshEx)
        {
            // Any exception from the delay, lookup or refresh, including cancellation, is turned
            // into a failed result that still carries the deployed model and workspace IDs rather
            // than being rethrown.
            _logger.LogError(refreshEx, "Post-deploy refresh failed");
            _debugLog.LogError("Deployment", $"Post-deploy refresh failed: {refreshEx.Message}", refreshEx.ToString());
            progress?.Report(new DeploymentProgress(DeploymentPhase.Failed, 100, refreshEx.Message));
            return new DeploymentResult(false, deployResult.DeployedModelId,
                "Refresh failed after deployment",
                [refreshEx.Message],
                deployResult.Duration + refreshStopwatch.Elapsed,
                deployResult.WorkspaceId);
        }
    }

    /// <summary>
    /// Waits for an existing model refresh to complete via Power BI REST refresh history.
    /// </summary>
    private async Task WaitForModelRefreshAsync(Guid workspaceId, Guid modelId, CancellationToken ct)
    {
        // The window starts 10 seconds before the call, so a refresh that began just before
        // polling still counts while older history entries are ignored.
        var refreshStartedAfter = DateTimeOffset.UtcNow.AddSeconds(-10);
        var url = $"https://api.powerbi.com/v1.0/myorg/groups/{workspaceId}/datasets/{modelId}/refreshes?$top=1";

        // 120 attempts with a 5-second delay each give the 10 minutes named in the timeout
        // message; the delay runs first, so the first check happens after 5 seconds.
        for (var attempt = 0; attempt < 120; attempt++)
        {
            await Task.Delay(5000, ct);

            // A token is fetched on every attempt, so a long wait does not keep sending the one
            // obtained at the start.
            var tokenResult = await _authService.GetTokenAsync(XmlaScopes, ct);
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResult.AccessToken);

            var response = await _httpClientFactory.CreateClient().SendAsync(request, ct);
            // An unsuccessful response is not treated as an error; it only uses up one attempt.
            if (!response.IsSuccessStatusCode)
                continue;

            var history = await response.Content.ReadFromJsonAsync<PowerBIRefreshHistoryDto>(JsonOptions, ct);
            var latest = history?.Value?.FirstOrDefault();
            // The query asks for the single newest entry, and polling continues if there is none
            // or if it started before the window.
            if (latest == null || latest.StartTime < refreshStartedAfter)
                continue;

            _logger.LogDebug("Refresh history status: {Status}", latest.Status);
            if (latest.Status == "Completed")
                return;

            // Any other status keeps polling; the exception uses the parsed service error when
            // present, otherwise a message such as "Model refresh cancelled."
            if (latest.Status == "Failed" || latest.Status == "Cancelled")
            {
                throw new DeploymentException(
                    string.IsNullOrWhiteSpace(latest.ServiceExceptionJson)
                        ? $"Model refresh {latest.Status.ToLowerInvariant()}."
                        : ProcessingService.ParseRefreshErrorMessage(latest.ServiceExceptionJson));
            }
        }

        throw new DeploymentException("Model refresh timed out after 10 minutes");
    }
}
