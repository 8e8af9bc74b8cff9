/*
 * Runs DAX queries against a deployed semantic model through the Power BI executeQueries REST
 * endpoint, and holds nested helpers for deploying and listing models on an Analysis Services
 * server through the Tabular object model. The query path gets a workspace/dataset id pair from
 * the deployed model name. Failing that, it finds the workspace named in the server URL and the
 * model by display name through the Fabric REST API. The cached access token field, when
 * non-empty, is sent as the bearer token. The small predicate classes compare display names
 * ignoring case, for use with LINQ `FirstOrDefault`.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.Extensions.Logging;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;
using FabricWorkspaceDto = AldaNo.Core.Services.ImportService.WorkspaceDto;
using WorkspacesResponseDto = AldaNo.Core.Services.ImportService.WorkspacesResponseDto;

namespace AldaNo.Core.Services;

public partial class ProcessingService : IProcessingService
{
    /// <summary>
    /// Failures are returned as `DaxQueryResult.Error` with the elapsed time rather than thrown.
    /// Any exception inside the try block is logged to both loggers and turned into an error result
    /// carrying its message.
    /// </summary>
    public async Task<DaxQueryResult> ExecuteDaxQueryAsync(
        ProcessWorkspaceConfig config,
        string deployedModelName,
        string daxExpression,
        string? effectiveUserName,
        CancellationToken ct = default)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // Only the EntraIdMfa auth type runs the authentication check here; other types go
            // straight on with whatever token is already cached.
            if (config.AuthType == ProcessWorkspaceAuthType.EntraIdMfa
                && !await EnsureAuthenticatedAsync(config, ct))
            {
                stopwatch.Stop();
                return DaxQueryResult.Error("Authentication failed or was cancelled", stopwatch.Elapsed);
            }

            // When the name yields an id pair, both name lookups below are skipped. Otherwise the
            // ids are resolved by workspace and model display name.
            var ids = ParseFabricModelName(deployedModelName);
            if (!ids.HasValue)
            {
                // The workspace name comes from the server URL, not from the deployed model name;
                // an empty result ends the call before any HTTP request.
                var finder = new WorkspaceNameFinder
                {
                    workspaceName = ExtractWorkspaceName(config.ServerUrl)
                };
                if (string.IsNullOrEmpty(finder.workspaceName))
                {
                    stopwatch.Stop();
                    return DaxQueryResult.Error($"Cannot execute DAX: invalid deployed model name '{deployedModelName}'", stopwatch.Elapsed);
                }

                var workspacesResponse = await SendFabricRequestAsync(HttpMethod.Get, "/workspaces", ct, null);
                var workspaces = await workspacesResponse.Content.ReadFromJsonAsync<WorkspacesResponseDto>(FabricJsonOptions, ct);
                // The first workspace whose display name equals the extracted name, ignoring case,
                // wins. A null response body also leads to the not-found error.
                var workspace = workspaces?.Value.FirstOrDefault(finder.IsTargetWorkspace);
                if (workspace == null)
                {
                    stopwatch.Stop();
                    return DaxQueryResult.Error($"Workspace '{finder.workspaceName}' not found", stopwatch.Elapsed);
                }

                // Looked up inside the matched workspace only, so a model with the same name in
                // another workspace is never picked.
                var modelId = await FindModelIdByNameAsync(workspace.Id, deployedModelName, ct);
                if (!modelId.HasValue)
                {
                    stopwatch.Stop();
                    return DaxQueryResult.Error($"Model '{deployedModelName}' not found in workspace '{finder.workspaceName}'", stopwatch.Elapsed);
                }

                ids = (workspace.Id, modelId.Value);
            }

            var (workspaceId, datasetId) = ids.Value;
            // Without a cached token the request goes out with no Authorization header.
            var client = _httpClientFactory.CreateClient();
            if (!string.IsNullOrEmpty(_cachedAccessToken))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _cachedAccessToken);
            }

            var url = $"https://api.powerbi.com/v1.0/myorg/groups/{workspaceId}/datasets/{datasetId}/executeQueries";
            HttpResponseMessage response;
            // Two body shapes keep `impersonatedUserName` out of the JSON entirely when no
            // effective user is given. `includeNulls` asks the service to keep null values in the
            // result rows.
            if (string.IsNullOrEmpty(effectiveUserName))
            {
                var body = new
                {
                    queries = new[] { new { query = daxExpression } },
                    serializerSettings = new { includeNulls = true }
                };
                response = await client.PostAsJsonAsync(url, body, FabricJsonOptions, ct);
            }
            else
            {
                var body = new
                {
                    queries = new[] { new { query = daxExpression } },
                    serializerSettings = new { includeNulls = true },
                    impersonatedUserName = effectiveUserName
                };
                response = await client.PostAsJsonAsync(url, body, FabricJsonOptions, ct);
            }

            // Stopped before the body is read, so the reported time leaves out error-text reading
            // and result parsing.
            stopwatch.Stop();
            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync(ct);
                // The raw response text is put in the message, e.g. "DAX query failed
                // (BadRequest): ..." for a 400.
                return DaxQueryResult.Error($"DAX query failed ({response.StatusCode}): {errorBody}", stopwatch.Elapsed);
            }

            var result = await response.Content.ReadFromJsonAsync<FabricExecuteQueriesResponse>(FabricJsonOptions, ct);
            return ParseFabricQueryResult(result, stopwatch.Elapsed);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger.LogError(ex, "Power BI REST DAX query failed for model {DeployedName}", deployedModelName);
            _debugLog.LogError("ProcessingService", $"Power BI REST DAX query failed for model {deployedModelName}", ex.ToString());
            return DaxQueryResult.Error(ex.Message, stopwatch.Elapsed);
        }
    }

    /// <summary>
    /// Returns null when the model list request fails or no model's display name equals the given
    /// name ignoring case. With duplicate names the first one in the response wins.
    /// </summary>
    private async Task<Guid?> FindModelIdByNameAsync(Guid workspaceId, string modelName, CancellationToken ct)
    {
        var filter = new ModelNameFilter { modelName = modelName };
        var response = await SendFabricRequestAsync(HttpMethod.Get, $"/workspaces/{workspaceId}/semanticModels", ct, null);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        var models = await response.Content.ReadFromJsonAsync<FabricModelsResponseDto>(FabricJsonOptions, ct);
        return models?.Value.FirstOrDefault(filter.IsNamedModel)?.Id;
    }

    private sealed partial class DeployContext
    {
        /// <summary>
        /// Returns null on success or a message explaining why nothing was deployed. The
        /// compatibility check and the overwrite check both run before any change is made.
        /// Exceptions from connecting or saving are not caught here; the `using` still disposes the
        /// server.
        /// </summary>
        internal string? Deploy()
        {
            using var server = new Server();
            server.Connect(connectionString);
            var compatibilityError = CompatibilityLevelGate.ServerSupportError(server, request.deployModel.CompatibilityLevel);
            if (compatibilityError != null)
            {
                server.Disconnect();
                return compatibilityError;
            }

            var existing = server.Databases.FindByName(request.deployedName);
            if (existing != null && !request.target.OverwriteExisting)
            {
                server.Disconnect();
                return $"A database named '{request.deployedName}' already exists on the server and 'Overwrite if database exists' is turned off.";
            }

            // The clone carries the content hash. Its model name falls back to the deployed name
            // when the source model has none.
            var database = CloneModelForDeployment(
                request.deployModel,
                request.deployedName,
                contentHash,
                request.deployModel.Model?.Name ?? request.deployedName);
            // An existing database with a model keeps its identity: the clone's definition is
            // copied into it and saved in place. Otherwise the clone is added as a new database.
            if (existing?.Model != null)
            {
                database.Model.CopyTo(existing.Model);
                existing.Model.SaveChanges();
            }
            else
            {
                server.Databases.Add(database);
                // ExpandFull sends the whole object tree of the new database in one update.
                database.Update(Microsoft.AnalysisServices.UpdateOptions.ExpandFull);
            }

            server.Disconnect();
            return null;
        }
    }

    /// <summary>
    /// Builds a Pending step whose description prefixes the mode label. For example, label
    /// "Preview" and step "Deploy" give "Preview Deploy". With the default empty label it is "
    /// Deploy", with a leading space.
    /// </summary>
    private sealed class StepFactory
    {
        public string modeLabel = "";

        internal ProcessingStep CreateStep(string t) =>
            new(t, $"{modeLabel} {t}", ProcessingStepStatus.Pending);
    }

    private sealed class WorkspaceNameFilter
    {
        public string? workspaceName;

        /// <summary>
        /// A null display name never matches, and a null `workspaceName` matches no workspace.
        /// </summary>
        internal bool IsNamedWorkspace(FabricWorkspaceDto w) =>
            w.DisplayName?.Equals(workspaceName, StringComparison.OrdinalIgnoreCase) ?? false;
    }

    private sealed class WorkspaceNameFinder
    {
        public string? workspaceName;

        /// <summary>
        /// Used by `ExecuteDaxQueryAsync` to pick the workspace named in the server URL; same
        /// case-insensitive, null-rejecting comparison.
        /// </summary>
        internal bool IsTargetWorkspace(FabricWorkspaceDto w) =>
            w.DisplayName?.Equals(workspaceName, StringComparison.OrdinalIgnoreCase) ?? false;
    }

    private sealed class WorkspaceNameSelector
    {
        public string? workspaceName;

        /// <summary>
        /// Same comparison as the other workspace predicates: exact display name, ignoring case.
        /// </summary>
        internal bool MatchesWorkspaceName(FabricWorkspaceDto w) =>
            w.DisplayName?.Equals(workspaceName, StringComparison.OrdinalIgnoreCase) ?? false;
    }

    private sealed class ModelSuffixFilter
    {
        /// <summary>
        /// Must be assigned before the predicate is used; the field starts null.
        /// </summary>
        public ProcessWorkspaceConfig config = null!;

        /// <summary>
        /// An empty suffix matches every model that has a display name, since `EndsWith("")` is
        /// true.
        /// </summary>
        internal bool EndsWithDeployedSuffix(FabricModelDto m) =>
            m.DisplayName?.EndsWith(config.DeployedModelSuffix, StringComparison.OrdinalIgnoreCase) ?? false;
    }

    private sealed class WorkspaceNameChecker
    {
        public string? workspaceName;

        /// <summary>
        /// A null display name gives false instead of throwing.
        /// </summary>
        internal bool HasWorkspaceName(FabricWorkspaceDto w) =>
            w.DisplayName?.Equals(workspaceName, StringComparison.OrdinalIgnoreCase) ?? false;
    }

    private sealed class DeployedModelLister
    {
        public string connectionString = "";

        /// <summary>
        /// Only databases whose model carries the source-model annotation are listed. A missing or
        /// unparsable deployed-at value becomes null instead of failing, since `TryParse` returns
        /// false for null. The list is filled completely before disconnecting, so callers enumerate
        /// it without touching the server.
        /// </summary>
        internal IEnumerable<DeployedPreviewModel> ListDeployedModels()
        {
            using var server = new Server();
            server.Connect(connectionString);
            var models = new List<DeployedPreviewModel>();
            foreach (Database database in server.Databases)
            {
                var sourceModel = database.Model?.Annotations.Find(SourceModelAnnotation)?.Value;
                if (sourceModel == null)
                {
                    continue;
                }

                var deployedAtText = database.Model?.Annotations.Find(DeployedAtAnnotation)?.Value;
                DateTimeOffset? deployedAt = null;
                if (DateTimeOffset.TryParse(deployedAtText, out var parsed))
                {
                    deployedAt = parsed;
                }

                // May be null when the annotation is absent; the model is still listed.
                var contentHash = database.Model?.Annotations.Find(ContentHashAnnotation)?.Value;
                models.Add(new DeployedPreviewModel(database.Name, deployedAt, sourceModel, contentHash));
            }

            server.Disconnect();
            return models.AsEnumerable();
        }
    }

    private sealed class WorkspaceMatchFilter
    {
        public string? workspaceName;

        /// <summary>
        /// Case-insensitive exact match on display name; a null name matches nothing.
        /// </summary>
        internal bool IsMatchingWorkspace(FabricWorkspaceDto w) =>
            w.DisplayName?.Equals(workspaceName, StringComparison.OrdinalIgnoreCase) ?? false;
    }

    private sealed class ModelNameFilter
    {
        public string? modelName;

        /// <summary>
        /// Predicate for `FindModelIdByNameAsync`: exact display name match, ignoring case.
        /// </summary>
        internal bool IsNamedModel(FabricModelDto m) =>
            m.DisplayName?.Equals(modelName, StringComparison.OrdinalIgnoreCase) ?? false;
    }
}
