/*
 * Publishes a tabular model over XMLA and can process it afterwards, and runs Fabric dataset
 * refreshes through the Power BI REST API. DeployModelAsync authenticates when MFA is configured,
 * publishes on a worker thread, and can then hand the model's tables to ProcessTablesAsync for a
 * Full process. ProcessFabricTablesAsync and EnsureWorkingModelAsync both turn a deployed model
 * name into workspace and dataset ids, either parsed from the name or found by matching the
 * workspace display name taken from the server URL. The refresh path sends the shared
 * _cachedAccessToken field as a bearer token, polls the refresh until it finishes, and then reads
 * row counts with DAX.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.Extensions.Logging;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;
using WorkspacesResponseDto = AldaNo.Core.Services.ImportService.WorkspacesResponseDto;

namespace AldaNo.Core.Services;

public partial class ProcessingService : IProcessingService
{
    /// <summary>
    /// Reports failures through the returned DeploymentResult instead of throwing. Only the two
    /// null checks throw; everything inside the try, including cancellation, ends up as a failed
    /// result from the catch at the bottom.
    /// </summary>
    public async Task<DeploymentResult> DeployModelAsync(
        Database deployModel,
        PublishTargetConfig target,
        IProgress<DeploymentProgress>? progress,
        bool processAfterDeploy = false,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(deployModel, nameof(deployModel));
        ArgumentNullException.ThrowIfNull(target, nameof(target));

        var sw = Stopwatch.StartNew();
        var connection = target.ToProcessWorkspaceConfig();
        // The name is resolved before the try so that the catch block can log it and build its
        // message from it.
        var deployedName = PublishDatabaseName.Resolve(target, deployModel);

        try
        {
            progress?.Report(new DeploymentProgress(DeploymentPhase.Initializing, 5, "Preparing deployment..."));

            // Only the EntraIdMfa auth type triggers the interactive check. Other auth types go
            // straight to building the connection string.
            if (connection.AuthType == ProcessWorkspaceAuthType.EntraIdMfa)
            {
                var authenticated = await EnsureAuthenticatedAsync(connection, ct);
                if (!authenticated)
                {
                    return new DeploymentResult(false, null, "Authentication failed",
                        new[] { "Authentication failed or was cancelled" }, sw.Elapsed);
                }
            }

            var connectionString = BuildConnectionString(connection);
            var contentHash = ComputeModelHash(deployModel);

            progress?.Report(new DeploymentProgress(DeploymentPhase.Deploying, 40, $"Deploying '{deployedName}'..."));

            // TryPublish is synchronous, so it runs on the thread pool. It returns null on success
            // and an error message otherwise. The token passed to Task.Run only prevents the work
            // from starting; it does not stop a publish already underway.
            var publishError = await System.Threading.Tasks.Task.Run(
                () => TryPublish(deployModel, deployedName, connectionString, target, contentHash), ct);
            if (publishError != null)
            {
                progress?.Report(new DeploymentProgress(DeploymentPhase.Failed, 100, publishError));
                return new DeploymentResult(false, null, "Publish failed",
                    new[] { publishError }, sw.Elapsed);
            }

            _logger.LogInformation("Published model '{Name}' to {Server}", deployedName, connection.ServerUrl);

            if (processAfterDeploy)
            {
                progress?.Report(new DeploymentProgress(DeploymentPhase.Refreshing, 70, $"Processing '{deployedName}'..."));
                // If the model has no Model object, an empty table list is passed on.
                var tableNames = deployModel.Model?.Tables.Select(t => t.Name).ToList() ?? new List<string>();

                try
                {
                    // Maps processing progress into the 70–95 band of deployment progress. For
                    // example, a PercentComplete of 50 gives 70 + (int)12.5 = 82, and 100 gives
                    // 95.
                    await ProcessTablesAsync(
                        deployedName,
                        tableNames,
                        connection,
                        ProcessingMode.Full,
                        new Progress<ProcessingProgress>(p =>
                            progress?.Report(new DeploymentProgress(
                                DeploymentPhase.Refreshing,
                                70 + (int)(p.PercentComplete * 0.25),
                                p.CurrentStep))),
                        ct);
                }
                catch (Exception ex)
                {
                    // The model stays published even when processing fails, yet the result still
                    // reports failure.
                    _logger.LogError(ex, "Processing failed after publishing {Name}", deployedName);
                    var refreshMsg = $"Published '{deployedName}' but processing failed: {GetFriendlyFabricError(ex)}";
                    progress?.Report(new DeploymentProgress(DeploymentPhase.Failed, 100, refreshMsg));
                    return new DeploymentResult(false, null, "Processing failed",
                        new[] { refreshMsg }, sw.Elapsed);
                }
            }

            progress?.Report(new DeploymentProgress(DeploymentPhase.Complete, 100, "Publish complete"));

            return new DeploymentResult(
                true,
                null,
                $"Published '{deployedName}' to {connection.ServerUrl}",
                null,
                sw.Elapsed);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "XMLA publish failed for {Name}", deployedName);
            _debugLog.LogError("ProcessingService", $"XMLA publish failed for '{deployedName}': {ex.Message}", ex.ToString());
            // Compatibility-level rejections from the server get their own message; all else goes through the XMLA error mapper.
            var msg = CompatibilityLevelGate.IsServerLevelRejection(ex)
                ? CompatibilityLevelGate.TranslateServerLevelRejection(deployModel.CompatibilityLevel)
                : TranslateXmlaError(ex, target.ServerUrl, target.WorkspaceType);
            progress?.Report(new DeploymentProgress(DeploymentPhase.Failed, 100, msg));
            return new DeploymentResult(false, null, "Publish failed",
                new[] { msg }, sw.Elapsed);
        }
    }
    /// <summary>
    /// Unlike DeployModelAsync, this method throws on failure. An authentication failure throws
    /// before any step exists, so no progress is reported in that case.
    /// </summary>
    public async Task ProcessFabricTablesAsync(
            string deployedModelName,
            List<string> tableNames,
            ProcessWorkspaceConfig config,
            ProcessingMode mode,
            IProgress<ProcessingProgress>? progress,
            CancellationToken ct)
    {
        // Authenticate if needed
        if (config.AuthType == ProcessWorkspaceAuthType.EntraIdMfa)
        {
            var authenticated = await EnsureAuthenticatedAsync(config, ct);
            if (!authenticated)
                throw new InvalidOperationException("Authentication failed or was cancelled");
        }

        // This label is used in the user-facing progress messages and in the timeout text.
        var modeLabel = mode switch
        {
            ProcessingMode.Clear => "Clearing",
            ProcessingMode.Calculate => "Calculating",
            _ => "Processing"
        };

        // Initialize steps
        var steps = tableNames.Select(t => new ProcessingStep(t, t, ProcessingStepStatus.Pending)).ToList();

        try
        {
            // A null result means the name does not carry ids, so the model is looked up by
            // display name. This uses the same steps as EnsureWorkingModelAsync.
            var identifiers = ParseFabricModelName(deployedModelName);
            if (identifiers is null)
            {
                // Resolve the model by display name within the workspace.
                var workspaceName = ExtractWorkspaceName(config.ServerUrl)
                    ?? throw new System.InvalidOperationException("Cannot extract workspace name from server URL");

                var response = await SendFabricRequestAsync(HttpMethod.Get, "/workspaces", ct);
                var workspacesDto = await response.Content.ReadFromJsonAsync<WorkspacesResponseDto>(FabricJsonOptions, ct);
                // The workspace match ignores case and takes the first hit if several workspaces
                // share a display name.
                var matchedWorkspace = workspacesDto?.Value.FirstOrDefault(w =>
                    string.Equals(w.DisplayName, workspaceName, StringComparison.OrdinalIgnoreCase))
                    ?? throw new System.InvalidOperationException($"Workspace '{workspaceName}' not found");

                var modelId = await FindModelIdByNameAsync(matchedWorkspace.Id, deployedModelName, ct)
                    ?? throw new System.InvalidOperationException(
                        $"Model '{deployedModelName}' not found in workspace '{workspaceName}'");

                identifiers = (matchedWorkspace.Id, modelId);
            }

            var (workspaceId, datasetId) = identifiers.Value;

            // Every table is marked InProgress at once because a single refresh request covers all
            // of them.
            for (var i = 0; i < steps.Count; i++)
            {
                UpdateStep(steps, i, ProcessingStepStatus.InProgress);
            }
            progress?.Report(CreateProgress($"{modeLabel}...", 10, steps));

            var refreshType = mode switch
            {
                ProcessingMode.Clear => "ClearValues",
                ProcessingMode.Calculate => "Calculate",
                _ => "Full"
            };

            // A transactional commitMode means the service commits all the listed tables together
            // or none of them. The objects array holds one entry per table, in the order of
            // tableNames.
            var refreshBody = new
            {
                type = refreshType,
                commitMode = "transactional",
                objects = tableNames.Select(t => new { table = t }).ToArray()
            };

            var httpClient = _httpClientFactory.CreateClient();
            // When no token is cached, the request is sent with no Authorization header.
            if (!string.IsNullOrEmpty(_cachedAccessToken))
            {
                httpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", _cachedAccessToken);
            }

            var refreshResponse = await httpClient.PostAsJsonAsync(
                $"https://api.powerbi.com/v1.0/myorg/groups/{workspaceId}/datasets/{datasetId}/refreshes",
                refreshBody, FabricJsonOptions, ct);

            // This exception is caught by the general catch below. That catch logs it and reports
            // progress a second time with the friendly message, and the steps already marked
            // Failed stay unchanged.
            if (!refreshResponse.IsSuccessStatusCode)
            {
                var errorContent = await refreshResponse.Content.ReadAsStringAsync(ct);
                // A 404 means the working model is gone; suggest redeploying it.
                var errorMsg = refreshResponse.StatusCode == HttpStatusCode.NotFound
                    ? "The working model was not found in the workspace — it may have been deleted. Process again to redeploy it."
                    : $"Refresh failed ({refreshResponse.StatusCode}): {errorContent}";

                for (int i = 0; i < steps.Count; i++)
                    UpdateStep(steps, i, ProcessingStepStatus.Failed, error: errorMsg);
                progress?.Report(CreateProgress("Processing failed", 0, steps, error: errorMsg));
                throw new System.InvalidOperationException(errorMsg);
            }

            // Poll the refresh until it completes.
            progress?.Report(CreateProgress("Waiting for refresh to complete...", 20, steps));
            // The polling call receives the POST response and the shared steps list. Only steps
            // whose status is Completed once polling ends get a row count below.
            await PollPowerBiRefreshAsync(refreshResponse, workspaceId, datasetId, steps, progress, ct);
            _logger.LogInformation("Fabric refresh completed for model {ModelId}", datasetId);

            // ClearValues blanks the tables, so row counts are skipped for Clear.
            if (mode != ProcessingMode.Clear)
            {
                progress?.Report(CreateProgress("Retrieving row counts...", 100, steps));

                // Indexing steps by i works because steps was built from tableNames in the same
                // order.
                for (var i = 0; i < tableNames.Count; i++)
                {
                    if (steps[i].Status != ProcessingStepStatus.Completed)
                        continue;

                    try
                    {
                        // Single quotes in the table name are doubled to keep the quoted DAX
                        // identifier intact; for example, Sales'24 becomes 'Sales''24'.
                        var countDax = "EVALUATE ROW(\"N\", COUNTROWS('" + tableNames[i].Replace("'", "''") + "'))";
                        // The query goes by deployed model name rather than by the resolved ids. A
                        // failure on one table, including a non-numeric value in Convert.ToInt64,
                        // is only logged and the loop moves on.
                        var countResult = await ExecuteDaxFabricAsync(deployedModelName, countDax, config, null, ct);
                        if (countResult.IsSuccess && countResult.IsScalar && countResult.ScalarValue != null)
                        {
                            var rowCount = Convert.ToInt64(countResult.ScalarValue);
                            UpdateStep(steps, i, ProcessingStepStatus.Completed, rows: rowCount);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Could not query row count for Fabric table '{TableName}'", tableNames[i]);
                    }
                }

                progress?.Report(CreateProgress("Processing complete", 100, steps));
            }
        }
        catch (System.OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A cancellation requested by the caller is reported and rethrown unchanged.
            progress?.Report(CreateProgress("Processing cancelled", 0, steps, error: "Operation cancelled"));
            throw;
        }
        catch (System.OperationCanceledException ex)
        {
            // A cancellation the caller did not request, such as an HttpClient timeout surfacing
            // as TaskCanceledException, is treated as a timeout. It is rethrown as a
            // TimeoutException that wraps the original.
            var msg = $"{modeLabel} timed out waiting for Fabric to respond. The operation may still be running in the workspace — check the semantic model's refresh history before retrying.";
            _logger.LogError(ex, "Fabric {Mode} timed out for {DeployedModelName}", mode, deployedModelName);
            _debugLog.LogError("ProcessingService", $"Fabric {mode} timed out waiting for a response for '{deployedModelName}'", ex.ToString());
            for (int i = 0; i < steps.Count; i++)
            {
                // Steps that already completed keep their status, and only unfinished steps are
                // marked Failed.
                if (steps[i].Status == ProcessingStepStatus.Pending || steps[i].Status == ProcessingStepStatus.InProgress)
                    UpdateStep(steps, i, ProcessingStepStatus.Failed, error: msg);
            }
            progress?.Report(CreateProgress($"{modeLabel} failed", 0, steps, error: msg));
            throw new System.TimeoutException(msg, ex);
        }
        catch (Exception ex)
        {
            // Any other error is logged, mapped to a friendly message for the steps, and then
            // rethrown as the original exception.
            _logger.LogError(ex, "Fabric refresh failed for {DeployedModelName}", deployedModelName);
            _debugLog.LogError("ProcessingService", $"Fabric refresh failed for {deployedModelName}", ex.ToString());
            var msg = GetFriendlyFabricError(ex);
            for (int i = 0; i < steps.Count; i++)
            {
                if (steps[i].Status == ProcessingStepStatus.Pending || steps[i].Status == ProcessingStepStatus.InProgress)
                    UpdateStep(steps, i, ProcessingStepStatus.Failed, error: msg);
            }
            progress?.Report(CreateProgress("Processing failed", 0, steps, error: msg));
            throw;
        }
    }

    /// <summary>
    /// Resolves ids by the same steps as ProcessFabricTablesAsync but performs no authentication
    /// and reports no progress. It throws InvalidOperationException when the URL yields no
    /// workspace name or when the workspace or model is not found.
    /// </summary>
    public async Task<(Guid workspaceId, Guid datasetId)> EnsureWorkingModelAsync(
        string deployedModelName, ProcessWorkspaceConfig config, CancellationToken ct)
    {
        var identifiers = ParseFabricModelName(deployedModelName);
        if (identifiers != null)
            return identifiers.Value;

        var workspaceName = ExtractWorkspaceName(config.ServerUrl)
            ?? throw new System.InvalidOperationException("Cannot extract workspace name from server URL");

        var response = await SendFabricRequestAsync(HttpMethod.Get, "/workspaces", ct);
        var workspacesDto = await response.Content.ReadFromJsonAsync<WorkspacesResponseDto>(FabricJsonOptions, ct);
        // A null deserialized response falls through to the same not-found exception as a missing
        // workspace.
        var matchedWorkspace = workspacesDto?.Value.FirstOrDefault(w =>
            string.Equals(w.DisplayName, workspaceName, StringComparison.OrdinalIgnoreCase))
            ?? throw new System.InvalidOperationException($"Workspace '{workspaceName}' not found");

        var modelId = await FindModelIdByNameAsync(matchedWorkspace.Id, deployedModelName, ct)
            ?? throw new System.InvalidOperationException(
                $"Model '{deployedModelName}' not found in workspace '{workspaceName}'");

        return (matchedWorkspace.Id, modelId);
    }
}
