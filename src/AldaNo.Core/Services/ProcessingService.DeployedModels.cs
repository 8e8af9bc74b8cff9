/*
 * Lists, loads and refreshes deployed tabular models, using either Fabric REST calls or an
 * Analysis Services XMLA connection through the TOM Server object. Listing picks the path from the
 * server URL alone. Loading a definition only ever uses Fabric REST. Processing uses Fabric when a
 * workspace id and model id can be resolved, and falls back to XMLA otherwise. Fabric long-running
 * operations are polled, and each JSON status payload is classified as succeeded, failed or still
 * running. Both processing paths record their results in one shared list of ProcessingStep
 * objects, which is also sent out through the progress callback.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Azure.Core;
using LibGit2Sharp;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.Extensions.Logging;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;
using AdomdCommand = Microsoft.AnalysisServices.AdomdClient.AdomdCommand;
using JsonSerializer = System.Text.Json.JsonSerializer;
using WorkspacesResponseDto = AldaNo.Core.Services.ImportService.WorkspacesResponseDto;

namespace AldaNo.Core.Services;

public partial class ProcessingService : IProcessingService
{
    /// <summary>
    /// The listing path depends only on the server URL. Both branches catch every exception and
    /// return an empty sequence, so callers get the same result for a failure as for a workspace
    /// with no models.
    /// </summary>
    public Task<IEnumerable<DeployedPreviewModel>> GetDeployedModelsAsync(
        ProcessWorkspaceConfig config,
        CancellationToken ct = default)
    {
        return IsFabricUrl(config.ServerUrl)
            ? GetDeployedFabricModelsAsync(config, ct)
            : GetDeployedXmlaModelsAsync(config, ct);
    }

    private async Task<IEnumerable<DeployedPreviewModel>> GetDeployedFabricModelsAsync(
        ProcessWorkspaceConfig config,
        CancellationToken ct)
    {
        try
        {
            // The workspace name comes from the server URL. If none can be extracted, no HTTP call
            // is made.
            var workspaceName = ExtractWorkspaceName(config.ServerUrl);
            if (string.IsNullOrEmpty(workspaceName))
            {
                return Enumerable.Empty<DeployedPreviewModel>();
            }

            // Every workspace is fetched and matched by display name, ignoring case. If several
            // workspaces share the name, the first one returned wins.
            var workspacesResp = await SendFabricRequestAsync(HttpMethod.Get, "/workspaces", ct);
            var workspacesContent = await workspacesResp.Content.ReadFromJsonAsync<WorkspacesResponseDto>(FabricJsonOptions, ct);
            var workspace = workspacesContent?.Value
                .FirstOrDefault(w => string.Equals(w.DisplayName, workspaceName, StringComparison.OrdinalIgnoreCase));
            if (workspace == null)
            {
                return Enumerable.Empty<DeployedPreviewModel>();
            }

            var modelsResp = await SendFabricRequestAsync(
                HttpMethod.Get,
                $"/workspaces/{workspace.Id}/semanticModels",
                ct);
            var modelsContent =
                await modelsResp.Content.ReadFromJsonAsync<FabricModelsResponseDto>(FabricJsonOptions, ct);
            // Only items whose Type is exactly "SemanticModel" are kept, and that comparison is
            // case-sensitive. A missing display name becomes an empty string, and the id and
            // description are passed as null.
            return modelsContent?.Value
                .Where(m => m.Type == "SemanticModel")
                .Select(m => new DeployedPreviewModel(m.DisplayName ?? "", m.ModifiedDateTime, null, null))
                ?? Enumerable.Empty<DeployedPreviewModel>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get deployed Fabric models");
            _debugLog.LogError("ProcessingService", "Failed to get deployed Fabric models", ex.ToString());
            return Enumerable.Empty<DeployedPreviewModel>();
        }
    }

    private async Task<IEnumerable<DeployedPreviewModel>> GetDeployedXmlaModelsAsync(
        ProcessWorkspaceConfig config,
        CancellationToken ct)
    {
        try
        {
            // Only EntraIdMfa needs this explicit authentication step before connecting. Other
            // auth types go straight to building the connection string.
            if (config.AuthType == ProcessWorkspaceAuthType.EntraIdMfa &&
                !await EnsureAuthenticatedAsync(config, ct))
            {
                _logger.LogWarning("Authentication failed, returning empty list");
                _debugLog.LogWarning("ProcessingService", "XMLA authentication failed when listing deployed models");
                return Enumerable.Empty<DeployedPreviewModel>();
            }

            var connectionString = BuildConnectionString(config);

            // Connect and the database enumeration are synchronous, so they run on the thread
            // pool. The token only stops the work if it is cancelled before the task starts. It
            // cannot interrupt a blocking Connect.
            return await Task.Run(() =>
            {
                var models = new List<DeployedPreviewModel>();

                // Connect to XMLA endpoint and list available databases
                using var connection = new Server();

                connection.Connect(connectionString);

                foreach (var database in connection.Databases.Cast<Database>())
                {
                    // LastUpdate and Description are read through dynamic dispatch, so both are
                    // resolved at run time.
                    dynamic dbInfo = database;
                    DateTime? modifiedDate = null;

                    // Try to parse modified date if available
                    try
                    {
                        // A missing or non-DateTime LastUpdate throws here and is swallowed, which
                        // leaves the date null for this database only.
                        if (dbInfo.LastUpdate != null)
                        {
                            modifiedDate = (DateTime)dbInfo.LastUpdate;
                        }
                    }
                    catch
                    {
                        modifiedDate = null;
                    }

                    // Description is read dynamically outside the inner try. An error there
                    // reaches the outer catch and turns the whole list into an empty result.
                    models.Add(new DeployedPreviewModel(
                        database.Name,
                        modifiedDate,
                        database.ID,
                        dbInfo.Description
                    ));
                }

                return models.AsEnumerable();
            }, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get deployed XMLA models");
            _debugLog.LogError("ProcessingService", "Failed to get deployed XMLA models", ex.ToString());
            return Enumerable.Empty<DeployedPreviewModel>();
        }
    }

    /// <summary>
    /// Returns the deployed model as a TOM Database built from the Fabric getDefinition output.
    /// Unlike listing, an authentication failure throws here. A workspace or model that cannot be
    /// resolved returns null, and a non-success HTTP status throws.
    /// </summary>
    public async Task<Database?> GetDeployedModelAsync(
        ProcessWorkspaceConfig config,
        string deployedModelName,
        CancellationToken ct = default)
    {
        if (config.AuthType == ProcessWorkspaceAuthType.EntraIdMfa &&
            !await EnsureAuthenticatedAsync(config, ct))
        {
            throw new InvalidOperationException("Authentication failed or was cancelled");
        }

        // The model name may already carry the workspace and model ids. If it does not, the
        // workspace is found from the URL and the model id is looked up by display name, and a
        // miss at either step returns null.
        var fabricIds = ParseFabricModelName(deployedModelName);
        if (fabricIds == null)
        {
            var fabricWorkspaceName = ExtractWorkspaceName(config.ServerUrl);
            if (string.IsNullOrEmpty(fabricWorkspaceName))
            {
                return null;
            }

            var wsResp = await SendFabricRequestAsync(HttpMethod.Get, "/workspaces", ct);
            var wsContent = await wsResp.Content.ReadFromJsonAsync<WorkspacesResponseDto>(FabricJsonOptions, ct);
            var workspace = wsContent?.Value.FirstOrDefault(w =>
                string.Equals(w.DisplayName, fabricWorkspaceName, StringComparison.OrdinalIgnoreCase));
            if (workspace == null)
            {
                return null;
            }

            var fabricModelId = await FindModelIdByNameAsync(workspace.Id, deployedModelName, ct);
            if (fabricModelId == null)
            {
                return null;
            }

            fabricIds = (workspace.Id, fabricModelId.Value);
        }

        var (workspaceId, fabricSemanticModelId) = fabricIds.Value;
        // TMSL format is requested so the definition contains a model.bim part. A 202 Accepted
        // response means a long-running operation whose result must be polled. Any other status
        // must be a success, and then its body holds the definition directly.
        var lroResp = await SendFabricRequestAsync(
            HttpMethod.Post,
            $"/workspaces/{workspaceId}/semanticModels/{fabricSemanticModelId}/getDefinition?format=TMSL",
            ct);

        string bodyJson;
        if (lroResp.StatusCode == HttpStatusCode.Accepted)
        {
            bodyJson = await WaitForFabricLroResultAsync(lroResp, ct);
        }
        else
        {
            lroResp.EnsureSuccessStatusCode();
            bodyJson = await lroResp.Content.ReadAsStringAsync(ct);
        }

        // The expected shape is {definition:{parts:[{path,payload}]}}. A missing definition or
        // parts property gives null.
        using var doc = JsonDocument.Parse(bodyJson);
        if (!doc.RootElement.TryGetProperty("definition", out var definition) ||
            !definition.TryGetProperty("parts", out var parts))
        {
            return null;
        }

        // Parts are scanned in order. The first part whose path is model.bim (ignoring case) and
        // whose payload is not empty wins. A part with any other path, such as definition.pbism,
        // is skipped.
        foreach (var part in parts.EnumerateArray())
        {
            var path = part.TryGetProperty("path", out var pathProp) ? pathProp.GetString() : null;
            if (!string.Equals(path, "model.bim", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var payload = part.TryGetProperty("payload", out var payloadProp) ? payloadProp.GetString() : null;
            if (string.IsNullOrEmpty(payload))
            {
                continue;
            }

            // The payload is Base64 text holding UTF-8 JSON. It is decoded and then deserialized
            // in PowerBI compatibility mode.
            return Microsoft.AnalysisServices.Tabular.JsonSerializer.DeserializeDatabase(
                Encoding.UTF8.GetString(Convert.FromBase64String(payload)),
                null,
                Microsoft.AnalysisServices.CompatibilityMode.PowerBI);
        }

        return null;
    }

    /// <summary>
    /// Refreshes the named tables of a deployed model. Every exception is logged twice and
    /// rethrown, so the final 100 percent progress report happens only when processing completes
    /// without an exception.
    /// </summary>
    public async Task ProcessModelAsync(
        ProcessWorkspaceConfig config,
        List<string> tableNames,
        string deployedModelName,
        ProcessingMode mode,
        IProgress<ProcessingProgress>? progress = null,
        CancellationToken ct = default)
    {
        var processingSteps = new List<ProcessingStep>();
        const StringComparison sc = StringComparison.OrdinalIgnoreCase;

        try
        {
            if (config.AuthType == ProcessWorkspaceAuthType.EntraIdMfa)
            {
                if (!await EnsureAuthenticatedAsync(config, ct))
                {
                    throw new InvalidOperationException("Authentication failed or was cancelled");
                }
            }

            // Ids are resolved in the same order as in GetDeployedModelAsync. Here, though, a miss
            // at any step leaves fabricIds null, and the call falls through to XMLA processing
            // instead of failing.
            var fabricIds = ParseFabricModelName(deployedModelName);
            if (fabricIds == null)
            {
                // Fabric URL without a #workspace#model suffix: resolve by display name via /v1/workspaces.
                var fabricWorkspaceName = ExtractWorkspaceName(config.ServerUrl);
                if (!string.IsNullOrEmpty(fabricWorkspaceName))
                {
                    var wsResp = await SendFabricRequestAsync(HttpMethod.Get, "/workspaces", ct);
                    var wsContent = await wsResp.Content.ReadFromJsonAsync<WorkspacesResponseDto>(FabricJsonOptions, ct);
                    var workspace = wsContent?.Value.FirstOrDefault(w =>
                        string.Equals(w.DisplayName, fabricWorkspaceName, sc));
                    if (workspace != null)
                    {
                        var fabricModelId = await FindModelIdByNameAsync(workspace.Id, deployedModelName, ct);
                        if (fabricModelId != null)
                        {
                            fabricIds = (workspace.Id, fabricModelId.Value);
                        }
                    }
                }
            }

            // The Fabric path refreshes all tables in one request. The XMLA path below refreshes
            // them one at a time.
            if (fabricIds != null)
            {
                await ProcessFabricModelAsync(
                    fabricIds.Value.workspaceId,
                    fabricIds.Value.semanticModelId,
                    tableNames,
                    mode,
                    processingSteps,
                    progress,
                    ct);
            }
            else
            {
                // Standard XMLA endpoint processing
                var connectionString = BuildConnectionString(config);

                // Debug: Log the connection string (mask password)
                var maskedConnString = System.Text.RegularExpressions.Regex.Replace(
                    connectionString, @"Password=[^;]+", "Password=***");
                // The regex replaces everything after "Password=" up to the next semicolon. For
                // example, "Data Source=x;Password=abc;" is logged as "Data
                // Source=x;Password=***;".
                _debugLog.LogInfo("ProcessingService", "Connecting to XMLA endpoint",
                    $"ConnectionString: {maskedConnString}");
                _debugLog.Log("ProcessingService", "Processing parameters",
                    $"Model: {deployedModelName}, Tables: {string.Join(", ", tableNames)}, Mode: {mode}");

                await Task.Run(() =>
                {
                    using var connection = new Server();

                    connection.Connect(connectionString);

                    // A model that is not on the server comes back as null and is turned into an
                    // exception, which stops processing before any step is recorded.
                    var database = connection.Databases.FindByName(deployedModelName);
                    if (database == null)
                    {
                        throw new InvalidOperationException(
                            $"Model '{deployedModelName}' not found on workspace");
                    }

                    var model = database.Model;
                    // Table names are matched ignoring case. Requested names that are not in the
                    // model are silently ignored. The loop walks the model's own tables, so
                    // duplicate requested names do not refresh a table twice.
                    var tablesToProcess = model.Tables
                        .Where(t => tableNames.Contains(t.Name, StringComparer.OrdinalIgnoreCase))
                        .ToList();

                    // Process each table
                    foreach (var table in tablesToProcess)
                    {
                        // Cancellation is checked only between tables. A refresh already sent
                        // through SaveChanges is not interrupted.
                        ct.ThrowIfCancellationRequested();

                        var step = new ProcessingStep
                        {
                            Operation = $"Processing table '{table.Name}'",
                            Status = ProcessingStepStatus.InProgress,
                            StartTime = DateTime.Now
                        };
                        processingSteps.Add(step);

                        // The percentage counts only completed steps, before the current table
                        // runs. With 4 tables, while the third is running it is 2*100/4 = 50
                        // (integer division). An empty table list skips the loop, so there is no
                        // division by zero. Steps is sent as a snapshot copy.
                        progress?.Report(new ProcessingProgress
                        {
                            CurrentTable = table.Name,
                            Percentage = (processingSteps.Count(s =>
                                              s.Status == ProcessingStepStatus.Success) * 100) /
                                         tablesToProcess.Count,
                            Steps = processingSteps.ToList()
                        });

                        // Each table gets its own RequestRefresh and SaveChanges round trip. A
                        // failure stops the remaining tables, while earlier tables have already
                        // been saved.
                        try
                        {
                            // Process the table
                            table.RequestRefresh(MapRefreshType(mode));

                            // Save changes
                            model.SaveChanges();

                            step.Status = ProcessingStepStatus.Success;
                            step.EndTime = DateTime.Now;
                            step.Duration = step.EndTime - step.StartTime;
                        }
                        catch (System.Exception ex)
                        {
                            // The failure is stored on the step before rethrowing, so the shared
                            // list shows which table failed. The rethrow ends the Task.Run and
                            // reaches the outer catch.
                            step.IsFailed = true;
                            step.Status = ProcessingStepStatus.Error;
                            step.EndTime = DateTime.Now;
                            step.Duration = step.EndTime - step.StartTime;
                            step.ErrorMessage = ex.Message;
                            throw;
                        }
                    }
                }, ct);
            }

            // This final report passes the live list, not a copy.
            progress?.Report(new ProcessingProgress
            {
                CurrentTable = null,
                Percentage = 100,
                Steps = processingSteps
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Processing failed");
            _debugLog.LogError("ProcessingService", "Processing failed", ex.ToString());
            throw;
        }
    }

    /// <summary>
    /// Sends a single Fabric refresh for all selected tables and gives every table the same
    /// outcome. It records results in the shared processingSteps list and reports progress at 0 and
    /// at 100 percent.
    /// </summary>
    private async Task ProcessFabricModelAsync(
        Guid fabricWorkspaceId,
        Guid fabricSemanticModelId,
        List<string> tableNames,
        ProcessingMode mode,
        List<ProcessingStep> processingSteps,
        IProgress<ProcessingProgress>? progress,
        CancellationToken ct)
    {
        _debugLog.LogInfo("ProcessingService", "Fabric processing via Fabric REST",
            $"Workspace: {fabricWorkspaceId}, SemanticModel: {fabricSemanticModelId}, Tables: {string.Join(", ", tableNames)}, Mode: {mode}");

        // A null or empty list returns without any request and without a final progress report.
        if (tableNames == null || tableNames.Count == 0)
        {
            _debugLog.LogWarning("ProcessingService", "No tables selected for Fabric processing",
                "Select at least one table to refresh.");
            return;
        }

        var fabricMode = MapFabricRefreshType(mode);
        // Blank names are dropped and duplicates are removed ignoring case. For example,
        // ["Sales","sales"," "] becomes one object {table:"Sales"}.
        var objects = tableNames
            .Where(static t => !string.IsNullOrWhiteSpace(t))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(t => new { table = t })
            .ToArray();

        if (objects.Length == 0)
        {
            _debugLog.LogWarning("ProcessingService", "Fabric processing: all selected table names were empty",
                "Nothing to refresh.");
            return;
        }

        progress?.Report(new ProcessingProgress
        {
            CurrentTable = "Fabric refresh",
            Percentage = 0,
            Steps = processingSteps
        });

        // The request asks the service for 2 retries and lists the table objects to refresh.
        var body = new
        {
            type = fabricMode,
            retryCount = 2,
            objects
        };

        var json = JsonSerializer.Serialize(body, FabricJsonOptions);
        var path = $"/workspaces/{fabricWorkspaceId}/semanticModels/{fabricSemanticModelId}/refreshes";

        var response = await SendFabricRequestAsync(HttpMethod.Post, path, ct, json);
        string? lroInfo = null;

        // Only 202 Accepted is treated as a started job. Any other status, including other 2xx
        // codes, goes to the else branch and marks every table as Error.
        if (response.StatusCode == HttpStatusCode.Accepted)
        {
            // The Operation-Location header holds the URL to poll. If there are several values,
            // the first one is used.
            var operationLocation = response.Headers.TryGetValues("Operation-Location", out var opLocs)
                ? opLocs.FirstOrDefault()
                : null;

            bool jobOk;
            if (!string.IsNullOrEmpty(operationLocation))
            {
                (jobOk, lroInfo) = await WaitForFabricRefreshJobAsync(operationLocation!, ct);
            }
            else
            {
                _debugLog.LogWarning("ProcessingService", "Fabric refresh: missing Operation-Location header",
                    "Could not poll job status. Check Fabric portal for refresh results.");
                jobOk = true; // Can't poll; assume fine
            }

            // This uses the same blank-and-duplicate filter as the request body, so each submitted
            // table gets exactly one update with the same status and message.
            foreach (var tableName in tableNames.Where(t => !string.IsNullOrWhiteSpace(t)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                UpdateTableProcessingStep(
                    tableName,
                    processingSteps,
                    $"Fabric refresh ({fabricMode})",
                    jobOk ? ProcessingStepStatus.Success : ProcessingStepStatus.Error,
                    jobOk ? null : (lroInfo ?? "Job failed"));
            }
        }
        else
        {
            // The error text is the status code followed by the response body truncated to 500
            // characters.
            var responseBody = await response.Content.ReadAsStringAsync(ct);
            foreach (var tableName in tableNames.Where(t => !string.IsNullOrWhiteSpace(t)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                UpdateTableProcessingStep(
                    tableName,
                    processingSteps,
                    $"Fabric refresh ({fabricMode})",
                    ProcessingStepStatus.Error,
                    $"{response.StatusCode}: {Truncate(responseBody, 500)}");
            }
        }

        progress?.Report(new ProcessingProgress
        {
            CurrentTable = null,
            Percentage = 100,
            Steps = processingSteps
        });
    }

    /// <summary>
    /// Polls the operation URL: one immediate check, then up to 90 more checks 2 seconds apart,
    /// which is about 180 seconds of waiting plus request time. A status with Success false and
    /// empty ErrorInfo means still running, so polling continues.
    /// </summary>
    private async Task<(bool Success, string? JobInfo)> WaitForFabricRefreshJobAsync(
        string operationLocation,
        CancellationToken ct)
    {
        // First check if the job may already be done (terminal states on the operation URL).
        var immediate = await TryGetFabricRefreshStatusAsync(operationLocation, ct);
        if (immediate.Success)
        {
            return (true, null);
        }

        if (!string.IsNullOrEmpty(immediate.ErrorInfo))
        {
            _logger.LogWarning("Fabric refresh reported failure at {Url}: {Info}", operationLocation,
                immediate.ErrorInfo);
            return (false, immediate.ErrorInfo);
        }

        for (var attempt = 0; attempt < 90; attempt++)
        {
            // The flag is checked only before each wait. If cancellation happens during
            // Task.Delay, an OperationCanceledException is thrown instead of returning
            // "Cancelled".
            if (ct.IsCancellationRequested)
            {
                return (false, "Cancelled");
            }

            await Task.Delay(TimeSpan.FromSeconds(2), ct);

            var status = await TryGetFabricRefreshStatusAsync(operationLocation, ct);
            if (status.Success)
            {
                return (true, null);
            }

            if (!string.IsNullOrEmpty(status.ErrorInfo))
            {
                return (false, status.ErrorInfo);
            }
        }

        // Running out of attempts counts as a failed job, so every table is marked Error with this
        // message.
        return (false, "Fabric did not report success within the timeout");
    }

    /// <summary>
    /// Determines whether a refresh finished successfully from the operation payload or error details.
    /// </summary>
    /// <remarks>
    /// Fabric and Analysis Services nest outcomes under <c>operationDetails.result.status</c>
    /// (e.g. <c>"Completed"</c>), alongside <c>operationState</c> (e.g. <c>"Succeeded"</c>),
    /// so we must inspect the whole document rather than only top-level <c>status</c>.
    /// </remarks>
    private static (bool IsSuccessful, bool IsFailure) ClassifyFabricRefreshOutcome(JsonElement root)
    {
        // Matching is by case-insensitive substring. For example, "Completed" and "Succeeded"
        // match, while "InProgress" and "NotStarted" do not.
        static bool TerminalSuccess(string state) =>
            state.Contains("Succeeded", StringComparison.OrdinalIgnoreCase)
            || state.Contains("Completed", StringComparison.OrdinalIgnoreCase)
            || state.Contains("Finished", StringComparison.OrdinalIgnoreCase)
            || state.Contains("Success", StringComparison.OrdinalIgnoreCase);

        // "Canceled" matches through "Cancel". "Disabled" matches neither helper, so it is treated
        // as still running.
        static bool TerminalFailure(string state) =>
            state.Contains("Fail", StringComparison.OrdinalIgnoreCase)
            || state.Contains("Cancel", StringComparison.OrdinalIgnoreCase)
            || state.Contains("Error", StringComparison.OrdinalIgnoreCase);

        // A non-empty errorDetails object means failure even if a state field says it succeeded,
        // because it is checked first.
        if (root.TryGetProperty("errorDetails", out var errorDetails) &&
            errorDetails.ValueKind != JsonValueKind.Null &&
            errorDetails.ValueKind == JsonValueKind.Object &&
            errorDetails.EnumerateObject().Any())
        {
            return (false, true);
        }

        // Fields are checked in this order: errorDetails, operationState,
        // operationDetails.result.status, then top-level status. The first field holding a
        // terminal word decides the outcome. A field that is present but not terminal lets the
        // later checks run.
        if (root.TryGetProperty("operationState", out var stateEl))
        {
            var state = stateEl.GetString() ?? "";
            if (TerminalSuccess(state))
            {
                return (true, false);
            }

            if (TerminalFailure(state))
            {
                return (false, true);
            }
        }

        if (root.TryGetProperty("operationDetails", out var details) &&
            details.ValueKind == JsonValueKind.Object &&
            details.TryGetProperty("result", out var result) &&
            result.ValueKind == JsonValueKind.Object &&
            result.TryGetProperty("status", out var statusEl))
        {
            var terminal = statusEl.GetString() ?? "";
            if (TerminalSuccess(terminal))
            {
                return (true, false);
            }

            if (TerminalFailure(terminal))
            {
                return (false, true);
            }
        }

        // Plain Fabric GET /refreshes/{id} uses top-level status (Succeeded / Canceled / Disabled, …)
        if (root.TryGetProperty("status", out var topStatus))
        {
            var terminal = topStatus.GetString() ?? "";
            if (TerminalSuccess(terminal))
            {
                return (true, false);
            }

            if (TerminalFailure(terminal))
            {
                return (false, true);
            }
        }

        // No terminal signal was found, so the caller treats the operation as still running.
        return (false, false);
    }

    /// <summary>
    /// Gets one status snapshot. A non-success HTTP response becomes an error carrying the status
    /// code and up to 300 characters of the body, which ends polling at once. Unparseable JSON also
    /// ends polling as a failure.
    /// </summary>
    private async Task<RefreshJobStatus> TryGetFabricRefreshStatusAsync(string url, CancellationToken ct)
    {
        var response = await SendFabricRequestAsync(HttpMethod.Get, url, ct);
        var body = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
        {
            return new RefreshJobStatus(false, $"HTTP {(int)response.StatusCode} {Truncate(body, 300)}");
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            return ClassifyFabricRefreshStatus(doc.RootElement);
        }
        catch (JsonException ex)
        {
            return new RefreshJobStatus(false, $"Invalid refresh response: {ex.Message}");
        }
    }

    /// <summary>
    /// Turns the outcome into a RefreshJobStatus. For a failure, the full errorDetails JSON text is
    /// preferred. Otherwise the state is named, using operationState if it is not empty and status
    /// if it is. For example, {"status":"Canceled"} gives "Refresh state: Canceled".
    /// </summary>
    private static RefreshJobStatus ClassifyFabricRefreshStatus(JsonElement root)
    {
        var statusLabel = root.TryGetProperty("status", out var st) ? (st.GetString() ?? "") : "";
        var state = root.TryGetProperty("operationState", out var os) ? (os.GetString() ?? "") : "";

        var (markedSuccess, markedFailure) = ClassifyFabricRefreshOutcome(root);
        if (markedSuccess)
        {
            return new RefreshJobStatus(true, null);
        }

        if (markedFailure)
        {
            var detail =
                root.TryGetProperty("errorDetails", out var errEl) &&
                errEl.ValueKind is JsonValueKind.Object or JsonValueKind.Array
                    ? errEl.ToString()
                    : null;

            return new RefreshJobStatus(false,
                detail ?? $"Refresh state: {(state.Length > 0 ? state : statusLabel)}");
        }

        // This is reached only when no terminal word was found. It makes a status of "Timeout",
        // which contains none of the failure substrings, count as a failure.
        if (string.Equals(statusLabel, "Failed", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(statusLabel, "Timeout", StringComparison.OrdinalIgnoreCase))
        {
            var detail =
                root.TryGetProperty("errorDetails", out var errEl) &&
                errEl.ValueKind is JsonValueKind.Object or JsonValueKind.Array
                    ? errEl.ToString()
                    : null;

            return new RefreshJobStatus(false, detail ?? $"Refresh status: {statusLabel}");
        }

        // Success false with no error text tells the polling loop to keep waiting.
        return new RefreshJobStatus(false, null);
    }

    /// <summary>
    /// Gives the refresh type string sent to Fabric. Any mode not listed falls back to "Automatic".
    /// </summary>
    private static string MapFabricRefreshType(ProcessingMode mode) => mode switch
    {
        ProcessingMode.Full => "Full",
        ProcessingMode.DataOnly => "DataOnly",
        ProcessingMode.Calculate => "Calculate",
        ProcessingMode.Automatic => "Automatic",
        _ => "Automatic"
    };
}
