using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.Extensions.Logging;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace AldaNo.Core.Services;

/// <summary>
/// The contract's discovery, deployment, connection and history members.
/// </summary>
public partial class DeploymentService : IDeploymentService
{
    public async Task<IEnumerable<DeploymentModel>> GetModelsAsync(Guid workspaceId, CancellationToken ct = default)
    {
        var response = await SendAuthenticatedAsync(HttpMethod.Get, $"/workspaces/{workspaceId}/semanticModels", ct);
        var models = await response.Content.ReadFromJsonAsync<ProcessingService.FabricModelsResponseDto>(JsonOptions, ct);
        return models?.Value.Select(m => new DeploymentModel(
            m.Id, m.DisplayName ?? "", m.Description, m.ModifiedDateTime, DeploymentModelStatus.Unknown)) ?? [];
    }

    /// <summary>
    /// The item's name and description, with culture and compatibility level read from its stored
    /// definition.
    /// </summary>
    public async Task<DeploymentModelDetails> GetModelDetailsAsync(Guid workspaceId, Guid modelId, CancellationToken ct = default)
    {
        var response = await SendAuthenticatedAsync(HttpMethod.Get, $"/workspaces/{workspaceId}/semanticModels/{modelId}", ct);
        var model = await response.Content.ReadFromJsonAsync<ProcessingService.FabricModelDto>(JsonOptions, ct);
        string? culture = null;
        int? level = null;
        if (await GetStoredModelBimAsync(workspaceId, modelId, ct) is { } bim)
        {
            using var doc = JsonDocument.Parse(bim);
            if (doc.RootElement.TryGetProperty("compatibilityLevel", out var levelElement) && levelElement.TryGetInt32(out var value))
                level = value;
            if (doc.RootElement.TryGetProperty("model", out var tomModel) && tomModel.TryGetProperty("culture", out var cultureElement))
                culture = cultureElement.GetString();
        }
        return new DeploymentModelDetails(modelId, model?.DisplayName ?? "", model?.Description, culture, level, model?.ModifiedDateTime);
    }

    public async Task<string?> GetStoredModelBimAsync(Guid workspaceId, Guid modelId, CancellationToken ct = default)
    {
        var response = await SendAuthenticatedAsync(HttpMethod.Post,
            $"/workspaces/{workspaceId}/semanticModels/{modelId}/getDefinition?format=TMSL", ct);
        var json = response.StatusCode == HttpStatusCode.Accepted
            ? await WaitForOperationAsync(response, url => SendAsync(HttpMethod.Get, url, ct), ct)
            : await response.Content.ReadAsStringAsync(ct);
        var part = JsonSerializer.Deserialize<ModelDefinitionResponseDto>(json, JsonOptions)?.Definition?.Parts
            .FirstOrDefault(p => string.Equals(p.Path, "model.bim", StringComparison.OrdinalIgnoreCase));
        return part?.Payload is { Length: > 0 } payload ? Encoding.UTF8.GetString(Convert.FromBase64String(payload)) : null;
    }

    public Task<DeploymentValidationResult> ValidateDeploymentAsync(DeploymentRequest request, CancellationToken ct = default)
    {
        var issues = new List<DeploymentValidationIssue>();
        void Error(string code, string message) =>
            issues.Add(new DeploymentValidationIssue(DeploymentValidationSeverity.Error, code, message, null));

        if (request.LocalModel?.Model is null)
            Error("NoModel", "There is no model to deploy.");
        else if (CompatibilityLevelGate.GateMessage(request.LocalModel.CompatibilityLevel, CompatibilityLevelGate.Floor, "Deployment") is { } levelError)
            Error("CompatibilityLevel", levelError);
        if (string.IsNullOrWhiteSpace(request.ModelName))
            Error("NoName", "The model needs a name in the target workspace.");
        if (request.WorkspaceId == Guid.Empty)
            Error("NoWorkspace", "No target workspace is chosen.");
        if (request.Type != DeploymentType.Full && request.TargetModelId is null)
            Error("NoTarget", $"A {request.Type} deployment needs an existing model to update.");
        return Task.FromResult(new DeploymentValidationResult(issues.Count == 0, issues));
    }

    /// <summary>
    /// Validates, sends the model's TMSL as the item definition, binds its anonymous web sources
    /// and refreshes it unless the request skips that. Failures come back as a failed result.
    /// </summary>
    public async Task<DeploymentResult> DeployAsync(DeploymentRequest request, IProgress<DeploymentProgress>? progress = null, CancellationToken ct = default)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            progress?.Report(new DeploymentProgress(DeploymentPhase.Validating, 10, "Validating..."));
            var validation = await ValidateDeploymentAsync(request, ct);
            if (!validation.IsValid)
                return new DeploymentResult(false, null, "Validation failed", validation.Issues.Select(i => i.Message).ToList(), stopwatch.Elapsed, request.WorkspaceId);

            progress?.Report(new DeploymentProgress(DeploymentPhase.Deploying, 30, $"Deploying '{request.ModelName}'..."));
            var bim = Microsoft.AnalysisServices.Tabular.JsonSerializer.SerializeDatabase(request.LocalModel, new SerializeOptions());
            var modelId = await DeployModelAsync(request, bim, ct);
            await BindWebCredentialsAsync(request.LocalModel.Model, request.WorkspaceId, modelId, ct);
            if (!request.SkipRefresh)
            {
                progress?.Report(new DeploymentProgress(DeploymentPhase.Refreshing, 70, "Refreshing model data..."));
                await RefreshModelAsync(request.WorkspaceId, modelId, progress, ct);
            }

            var message = $"Deployed '{request.ModelName}'";
            RecordHistory(request.WorkspaceId, modelId, request.Type, true, message);
            _logger.LogInformation("Deployed model {Name} ({Id}) to workspace {WorkspaceId}", request.ModelName, modelId, request.WorkspaceId);
            return new DeploymentResult(true, modelId, message, [], stopwatch.Elapsed, request.WorkspaceId);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Deployment of {Name} failed", request.ModelName);
            _debugLog.LogError("Deployment", $"Deployment of '{request.ModelName}' failed: {ex.Message}", ex.ToString());
            RecordHistory(request.WorkspaceId, request.TargetModelId, request.Type, false, ex.Message);
            return new DeploymentResult(false, request.TargetModelId, "Deployment failed", [ex.Message], stopwatch.Elapsed, request.WorkspaceId);
        }
    }

    public Task<DeploymentResult> DeployToFabricAsync(
        Database model,
        string serverUrl,
        string modelName,
        bool overwriteExisting = true,
        bool autoBindConnections = true,
        IProgress<DeploymentProgress>? progress = null,
        CancellationToken ct = default,
        bool workingModelDeploy = false,
        bool allowDataLossClear = false,
        Guid? environmentId = null,
        string? tenantId = null) =>
        DeployToFabricAsync(model, serverUrl, modelName, overwriteExisting, progressHandled: false, progress, ct,
            reportComplete: true, autoBindConnections, workingModelDeploy, allowDataLossClear, environmentId, tenantId);

    /// <summary>
    /// Deploys to the workspace the XMLA address names, over the model of the same name when
    /// overwriting is allowed, then binds its connections and posts the environment's Build grants. A working-model deploy is refreshed
    /// at once and raises no Deployed. With progressHandled the caller reports failures itself;
    /// reportComplete sends the final Complete.
    /// </summary>
    private async Task<DeploymentResult> DeployToFabricAsync(
        Database model,
        string serverUrl,
        string modelName,
        bool overwriteExisting,
        bool progressHandled,
        IProgress<DeploymentProgress>? progress,
        CancellationToken ct,
        bool reportComplete,
        bool autoBindConnections = true,
        bool workingModelDeploy = false,
        bool allowDataLossClear = false,
        Guid? environmentId = null,
        string? tenantId = null)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            progress?.Report(new DeploymentProgress(DeploymentPhase.Initializing, 5, "Finding the workspace..."));
            var workspace = await FindWorkspaceAsync(serverUrl, ct)
                ?? throw new DeploymentException($"The workspace of '{serverUrl}' was not found or is not accessible.");
            var existing = (await GetModelsAsync(workspace.Id, ct))
                .FirstOrDefault(m => m.Name.Equals(modelName, StringComparison.OrdinalIgnoreCase));
            if (existing != null && !overwriteExisting)
                throw new DeploymentException($"A model named '{modelName}' already exists in '{workspace.Name}' and overwriting is turned off.");

            var result = await DeployAsync(new DeploymentRequest(model, workspace.Id, existing?.Id, modelName,
                DeploymentType.Full, overwriteExisting, SkipRefresh: true, allowDataLossClear), progress, ct);
            if (result.Success && autoBindConnections)
            {
                var binding = await AutoBindConnectionsAsync(workspace.Id, result.DeployedModelId!.Value, ct);
                if (!binding.AllBound)
                    _debugLog.LogWarning("Deployment", $"Connections left unbound on '{modelName}': {string.Join(", ", binding.UnboundDataSources)} {binding.Error}");
            }
            if (result.Success && environmentId is { } environment)
                foreach (var grant in ModelSecurityService.AssignmentsWithPermission(ModelSecurityService.Read(model.Model), environment, ModelSecurityPermission.Build))
                    await SendAuthenticatedAsync(HttpMethod.Post, $"{PowerBiApiBase}/groups/{workspace.Id}/datasets/{result.DeployedModelId}/users", ct, new
                    {
                        identifier = grant.Identifier,
                        principalType = grant.PrincipalType == ModelSecurityPrincipalType.Group ? "Group" : "User",
                        datasetUserAccessRight = ModelSecurityService.ToDatasetUserAccessRight(grant.Environments[environment])
                    }, PbiScopes);
            if (result.Success && workingModelDeploy)
            {
                progress?.Report(new DeploymentProgress(DeploymentPhase.Refreshing, 70, "Refreshing model data..."));
                await RefreshModelAsync(workspace.Id, result.DeployedModelId!.Value, progress, ct);
            }

            if (!result.Success)
            {
                if (!progressHandled)
                    progress?.Report(new DeploymentProgress(DeploymentPhase.Failed, 100, string.Join("; ", result.Errors)));
                return result;
            }
            result = result with { Duration = stopwatch.Elapsed };
            if (!workingModelDeploy)
                Deployed?.Invoke(result);
            if (reportComplete)
                progress?.Report(new DeploymentProgress(DeploymentPhase.Complete, 100, $"Deployed '{modelName}'"));
            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Deployment of {Name} to {ServerUrl} failed", modelName, serverUrl);
            _debugLog.LogError("Deployment", $"Deployment of '{modelName}' to {serverUrl} failed: {ex.Message}", ex.ToString());
            if (!progressHandled)
                progress?.Report(new DeploymentProgress(DeploymentPhase.Failed, 100, ex.Message));
            return new DeploymentResult(false, null, "Deployment failed", [ex.Message], stopwatch.Elapsed);
        }
    }

    public async Task<ProcessingTestResult> TestConnectionAsync(PublishTargetConfig config, CancellationToken ct = default)
    {
        try
        {
            var workspace = await FindWorkspaceAsync(config.ServerUrl, ct);
            return workspace == null
                ? new ProcessingTestResult(false, $"The workspace of '{config.ServerUrl}' was not found or is not accessible.")
                : new ProcessingTestResult(true, $"Workspace ID: {workspace.Id}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _debugLog.LogError("Deployment", $"Connection test for {config.ServerUrl} failed: {ex.Message}", ex.ToString());
            return new ProcessingTestResult(false, ex.Message);
        }
    }

    public Task<IEnumerable<DeploymentHistoryEntry>> GetDeploymentHistoryAsync(Guid workspaceId, Guid modelId, CancellationToken ct = default)
    {
        lock (_history)
            return Task.FromResult<IEnumerable<DeploymentHistoryEntry>>(
                _history.TryGetValue((workspaceId, modelId), out var entries) ? entries.ToList() : []);
    }

    /// <summary>
    /// Copies the role members of the deployed model, read over XMLA, into
    /// <paramref name="targetModel"/>; returns how many were added.
    /// </summary>
    public Task<int> PullRoleMembersAsync(
        Model targetModel,
        string serverUrl,
        string modelName,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        progress?.Report("Reading role members...");
        return Task.Run(() =>
        {
            using var server = XmlaTokenConnection.Connect(
                serverUrl,
                () => _authService.GetXmlaTokenAsync(ct: ct).GetAwaiter().GetResult(),
                _debugLog,
                "Deployment");
            try
            {
                var source = server.Databases.FindByName(modelName)
                    ?? throw new DeploymentException($"Model '{modelName}' was not found at {serverUrl}.");
                return RoleMemberSync.Apply(source.Model, targetModel).MembersAdded;
            }
            finally
            {
                server.Disconnect();
            }
        }, ct);
    }

    /// <summary>
    /// Binds each of the model's unbound data source references to one of the user's Fabric
    /// connections with the same type and path.
    /// </summary>
    public async Task<ConnectionBindingResult> AutoBindConnectionsAsync(Guid workspaceId, Guid semanticModelId, CancellationToken ct = default)
    {
        try
        {
            var references = await ListConnectionsAsync($"/workspaces/{workspaceId}/items/{semanticModelId}/connections", ct);
            var unbound = references.Where(r => r.Id is null && r.ConnectionDetails is not null).ToList();
            if (unbound.Count == 0)
                return new ConnectionBindingResult(true, [], []);

            var available = await ListConnectionsAsync("/connections", ct);
            var bound = new List<string>();
            var left = new List<string>();
            foreach (var reference in unbound)
            {
                var match = available.FirstOrDefault(c => c.Id is not null
                    && string.Equals(c.ConnectionDetails?.Type, reference.ConnectionDetails!.Type, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(c.ConnectionDetails?.Path, reference.ConnectionDetails.Path, StringComparison.OrdinalIgnoreCase));
                if (match is null)
                {
                    left.Add(reference.ConnectionDetails!.Path ?? reference.DisplayName ?? "");
                    continue;
                }
                await SendAuthenticatedAsync(HttpMethod.Post, $"/workspaces/{workspaceId}/semanticModels/{semanticModelId}/bindConnection", ct, new
                {
                    connectionBinding = new
                    {
                        id = match.Id,
                        connectivityType = match.ConnectivityType,
                        connectionDetails = new { type = reference.ConnectionDetails!.Type, path = reference.ConnectionDetails.Path }
                    }
                });
                bound.Add(match.DisplayName ?? match.Id.ToString()!);
            }
            return new ConnectionBindingResult(left.Count == 0, bound, left);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _debugLog.LogError("Deployment", $"Binding connections failed: {ex.Message}", ex.ToString());
            return new ConnectionBindingResult(false, [], [], ex.Message);
        }
    }

    public async Task<ConnectionBindingResult> AutoBindConnectionsAsync(Guid semanticModelId, PublishTargetConfig config, CancellationToken ct = default) =>
        await FindWorkspaceAsync(config.ServerUrl, ct) is { } workspace
            ? await AutoBindConnectionsAsync(workspace.Id, semanticModelId, ct)
            : new ConnectionBindingResult(false, [], [], $"The workspace of '{config.ServerUrl}' was not found or is not accessible.");

    /// <summary>
    /// Every page of a Fabric connection list.
    /// </summary>
    private async Task<List<ItemConnectionDto>> ListConnectionsAsync(string endpoint, CancellationToken ct)
    {
        var connections = new List<ItemConnectionDto>();
        for (string? next = endpoint; next != null;)
        {
            var response = await SendAuthenticatedAsync(HttpMethod.Get, next, ct);
            var page = await response.Content.ReadFromJsonAsync<ItemConnectionsResponseDto>(JsonOptions, ct);
            connections.AddRange(page?.Value ?? []);
            next = page?.ContinuationUri
                ?? (page?.ContinuationToken is { } token ? $"{endpoint}?continuationToken={Uri.EscapeDataString(token)}" : null);
        }
        return connections;
    }

    /// <summary>
    /// The workspace a powerbi:// address names, matched by name ignoring case; null when the
    /// address names none or it is not among the user's workspaces.
    /// </summary>
    private async Task<DeploymentWorkspace?> FindWorkspaceAsync(string serverUrl, CancellationToken ct) =>
        ProcessingService.ExtractWorkspaceName(serverUrl) is { } name
            ? (await GetWorkspacesAsync(ct)).FirstOrDefault(w => w.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            : null;
}
