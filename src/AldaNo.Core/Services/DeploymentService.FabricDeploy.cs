/*
 * Pushes a semantic model definition to a workspace, sets credentials on the deployed dataset's
 * web datasources, and reads back who can use a dataset. DeployModelAsync either updates an
 * existing model's definition, with one retry after a Process Clear when the update is refused for
 * deleting data and the request allows it, or creates a new model and works out its ID from the
 * long-running operation result, its resource location or a name lookup. BindWebCredentialsAsync
 * pairs web base-URL parameters in the model with the dataset's datasources and patches the
 * gateway datasources it classes as anonymous. GetModelSecurityGrantsAsync maps a server URL to a
 * workspace, finds the dataset by name and turns each dataset user into a grant.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;
using TomModel = Microsoft.AnalysisServices.Tabular.Model;

namespace AldaNo.Core.Services;

/// <summary>
/// Deploys semantic models to Power BI Service via Fabric REST API.
/// </summary>
public partial class DeploymentService : IDeploymentService
{
    /// <summary>
    /// Sets the credentials of every anonymous web datasource of the deployed dataset to Anonymous.
    /// Web sources that use Basic authentication are only reported; their credentials must be set once
    /// in the service (model Settings → Data source credentials). Best-effort: failures are logged and never block deployment.
    /// </summary>
    private async Task BindWebCredentialsAsync(TomModel model, Guid workspaceId, Guid datasetId, CancellationToken ct)
    {
        try
        {
            // The authentication type of each web connection is read from the model itself.
            var authTypes = WebSourceParameters.AuthTypes(model);
            // Only expressions annotated as a BaseUrl web parameter are kept, each as a (Url,
            // AuthType) pair. Url becomes "" when no parameter value can be read. AuthType is
            // looked up by the SME_WebConnection annotation and falls back to "Anonymous" when the
            // annotation or its entry is missing.
            var webParams = model.Expressions
                .Where(e => e.Annotations.Find("SME_WebParam")?.Value == "BaseUrl")
                .Select(e => (Url: WebSourceParameters.ReadParameterValue(e.Expression) ?? "",
                              AuthType: authTypes.GetValueOrDefault(e.Annotations.Find("SME_WebConnection")?.Value ?? "")
                                        ?? "Anonymous"))
                .ToList();

            // The datasource calls go to the Power BI REST API.
            var pbiToken = await _authService.GetTokenAsync(XmlaScopes, ct);
            // The client is disposed when the method exits, so PbiAsync may only be called within
            // this method.
            using var client = _httpClientFactory.CreateClient();
            // Each request gets the bearer header and a JSON body only when one is passed. The
            // response is returned unchecked, so every caller tests the status itself.
            async Task<HttpResponseMessage> PbiAsync(HttpMethod m, string url, object? body = null)
            {
                var req = new HttpRequestMessage(m, url);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", pbiToken.AccessToken);
                if (body is not null) req.Content = JsonContent.Create(body, options: JsonOptions);
                return await client.SendAsync(req, ct);
            }

            var dsResp = await PbiAsync(HttpMethod.Get,
                $"https://api.powerbi.com/v1.0/myorg/groups/{workspaceId}/datasets/{datasetId}/datasources");
            // Without the datasource list nothing can be matched, so binding stops here with a log
            // entry rather than an exception.
            if (!dsResp.IsSuccessStatusCode)
            {
                _debugLog.LogError("Deployment", $"Web credential binding: listing datasources failed ({(int)dsResp.StatusCode}).");
                return;
            }
            var dsData = await dsResp.Content.ReadFromJsonAsync<PbiDatasourcesResponse>(JsonOptions, ct);
            // A null response or missing Value yields an empty sequence. Each datasource is
            // reduced to its type, URL and IDs so it can be matched against the model's web
            // parameters.
            var datasources = dsData?.Value?.Select(d => new WebCredentialTargets.Datasource(
                d.DatasourceType, d.ConnectionDetails?.Url, d.DatasourceId, d.GatewayId)) ?? [];

            // The result is used as two groups: sources needing manual credentials, which are only
            // warned about, and anonymous sources, which are patched below.
            var targets = WebCredentialTargets.Select(datasources, webParams);
            foreach (var d in targets.NeedsManualCredential)
                _debugLog.LogWarning("Deployment",
                    $"Web source {d.Url} uses Basic authentication — set its credentials once in the service (model Settings → Data source credentials).");

            // Returning here also skips the take-over call when there is nothing to patch.
            if (targets.Anonymous.Count == 0)
            {
                _debugLog.Log("Deployment", "Web credential binding: no anonymous web datasources to bind.");
                return;
            }

            // A failed take-over is only logged and the credential updates still run.
            var takeOver = await PbiAsync(HttpMethod.Post,
                $"https://api.powerbi.com/v1.0/myorg/groups/{workspaceId}/datasets/{datasetId}/Default.TakeOver");
            if (!takeOver.IsSuccessStatusCode)
                _debugLog.LogWarning("Deployment", $"Web credential binding: dataset take-over returned {(int)takeOver.StatusCode} — attempting to bind anyway.");

            // Credential payload for the gateway datasource update API; a failed update is logged
            // and the remaining datasources are still processed.
            var payload = new
            {
                credentialDetails = new
                {
                    credentialType = "Anonymous",
                    credentials = "{\"credentialData\":\"\"}",
                    encryptedConnection = "Encrypted",
                    encryptionAlgorithm = "None",
                    privacyLevel = "Organizational"
                }
            };
            // Counts successful updates for the summary. For example, with three targets where one
            // PATCH fails, the log reads "set 2 of 3".
            var bound = 0;
            foreach (var d in targets.Anonymous)
            {
                var r = await PbiAsync(HttpMethod.Patch,
                    $"https://api.powerbi.com/v1.0/myorg/gateways/{d.GatewayId}/datasources/{d.DatasourceId}", payload);
                // A failed update logs its status and response body, then the loop moves on to the
                // next datasource.
                if (r.IsSuccessStatusCode) bound++;
                else _debugLog.LogError("Deployment", $"Web credential binding: updating {d.Url} failed ({(int)r.StatusCode}). {await r.Content.ReadAsStringAsync(ct)}");
            }
            _debugLog.Log("Deployment", $"Web credential binding: set {bound} of {targets.Anonymous.Count} web datasource(s) to Anonymous.");
        }
        catch (Exception ex)
        {
            // Best-effort — never fail a deployment over credential binding.
            _debugLog.LogError("Deployment", $"Web credential binding failed (deployment continues): {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the ID of the updated or newly created model. Both paths upload the same two inline
    /// parts, definition.pbism and model.bim, each Base64-encoded from UTF-8 text.
    /// </summary>
    private async Task<Guid> DeployModelAsync(DeploymentRequest request, string modelDefinition, CancellationToken ct)
    {
        // Content of the definition.pbism part
        var pbipDefinition = JsonDocument.Parse("""{"version":"1.0","settings":{}}""").RootElement.ToString();

        // An update needs both a target ID and the overwrite flag. A target ID without
        // OverwriteExisting falls through to creating a new model.
        if (request.TargetModelId.HasValue && request.OverwriteExisting)
        {
            // Update existing model
            var updateRequest = new
            {
                definition = new
                {
                    parts = new object[]
                    {
                        new
                        {
                            // The same part list is built again in the create branch, so any
                            // change to these parts must be made in both places.
                            path = "definition.pbism",
                            payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(pbipDefinition)),
                            payloadType = "InlineBase64"
                        },
                        new
                        {
                            path = "model.bim",
                            payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(modelDefinition)),
                            payloadType = "InlineBase64"
                        }
                    }
                }
            };

            try
            {
                // Only a 202 Accepted response is polled to completion. Any other status returned
                // here is treated as finished.
                var updateResponse = await SendAuthenticatedAsync(
                    HttpMethod.Post,
                    $"/workspaces/{request.WorkspaceId}/semanticModels/{request.TargetModelId}/updateDefinition",
                    ct,
                    updateRequest);
                // Exceptions raised while polling are also subject to the data-deletion filter
                // below.
                if (updateResponse.StatusCode == HttpStatusCode.Accepted)
                    await WaitForLongRunningOperationAsync(updateResponse, ct);
            }
            catch (Exception ex) when (IsDataDeletionRefusal(ex) && request.AllowDataLossClear)
            {
                // Fabric refused the update because it would delete data. The request allows clearing it,
                // so clear the existing model's data with a Process Clear and retry the update once.
                _debugLog.Log("Deployment", $"Fabric refused the update to '{request.ModelName}' because it would delete data. Clearing the existing model's data (Process Clear) and retrying the update.");
                // The clear has to finish before the retry, since the retry sends the unchanged
                // definition. The retry sits outside the try, so a second refusal propagates to
                // the caller.
                await ClearModelDataAsync(request.WorkspaceId, request.TargetModelId.Value, ct);
                var retryResponse = await SendAuthenticatedAsync(
                    HttpMethod.Post,
                    $"/workspaces/{request.WorkspaceId}/semanticModels/{request.TargetModelId}/updateDefinition",
                    ct,
                    updateRequest);
                if (retryResponse.StatusCode == HttpStatusCode.Accepted)
                    await WaitForLongRunningOperationAsync(retryResponse, ct);
            }
            // The update path returns the target ID it was given, once a long-running update has finished.
            return request.TargetModelId.Value;
        }
        else
        {
            // Create new model
            var createRequest = new
            {
                displayName = request.ModelName,
                definition = new
                {
                    parts = new object[]
                    {
                        new
                        {
                            path = "definition.pbism",
                            payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(pbipDefinition)),
                            payloadType = "InlineBase64"
                        },
                        new
                        {
                            path = "model.bim",
                            payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(modelDefinition)),
                            payloadType = "InlineBase64"
                        }
                    }
                }
            };

            // For a new model the ID is not known up front and is recovered from the response
            // further down.
            var response = await SendAuthenticatedAsync(
                HttpMethod.Post,
                $"/workspaces/{request.WorkspaceId}/semanticModels",
                ct,
                createRequest);

            // Handle long-running operation
            if (response.StatusCode == HttpStatusCode.Accepted)
            {
                // The ID is resolved in order: the operation result's Id, then the ID parsed from
                // ResourceLocation, then a lookup by name.
                var result = await WaitForLongRunningOperationAsync(response, ct);

                if (result?.Id != null)
                {
                    return result.Id.Value;
                }

                // If we got ResourceLocation but no ID, extract it
                if (!string.IsNullOrEmpty(result?.ResourceLocation))
                {
                    // A null result here means the location could not be parsed, and the name
                    // lookup is tried next.
                    var modelId = ExtractModelIdFromResourceLocation(result.ResourceLocation);
                    if (modelId.HasValue)
                    {
                        return modelId.Value;
                    }
                }

                // Fallback: find by name
                _logger.LogWarning("Could not extract model ID from LRO result, looking up by name");
                var models = await GetModelsAsync(request.WorkspaceId, ct);
                // The match uses == on strings, which is exact and case-sensitive, and the first
                // model with that name is taken.
                var created = models.FirstOrDefault(m => m.Name == request.ModelName);
                if (created != null)
                {
                    return created.Id;
                }

                _logger.LogWarning("Could not find created model '{Name}' in workspace", request.ModelName);
                // Reached only when all three ways of finding the ID fail after an accepted
                // create.
                throw new DeploymentException("Failed to get deployed model ID from LRO result");
            }

            // A synchronous response must pass the success check before its body is read as the
            // created model.
            await EnsureSuccess(response);

            var createResult = await response.Content.ReadFromJsonAsync<CreateModelResponseDto>(JsonOptions, ct);
            // A body without an Id is treated as a failed deployment rather than returning an
            // empty Guid.
            return createResult?.Id ?? throw new DeploymentException("Failed to get deployed model ID");
        }
    }

    /// <summary>
    /// Every path shown returns a list, never null. The list is empty when the workspace or dataset
    /// is not found or permissions are lacking, so callers cannot tell those cases apart from a
    /// dataset that has no users.
    /// </summary>
    public async Task<IReadOnlyList<PulledModelSecurityGrant>?> GetModelSecurityGrantsAsync(
        string serverUrl,
        string modelName,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        var grants = new List<PulledModelSecurityGrant>();

        try
        {
            // Step 1: Find workspace by XMLA endpoint URL
            progress?.Report("Finding workspace...");
            var workspaces = await GetWorkspacesAsync(ct);
            // The server URL is compared with each workspace's XMLA endpoint ignoring case.
            // Workspaces without an endpoint are skipped.
            var workspace = workspaces.FirstOrDefault(w =>
                w.XmlaEndpointUrl != null &&
                w.XmlaEndpointUrl.Equals(serverUrl, StringComparison.OrdinalIgnoreCase));

            if (workspace == null)
            {
                // Workspace not found - return empty list
                return grants;
            }

            // Step 2: Acquire Power BI API token
            progress?.Report("Authenticating with Power BI API...");
            var authResult = await _authService.GetTokenAsync(PbiScopes, ct);
            var pbiToken = authResult.AccessToken;

            // Step 3: List datasets in the PBI workspace
            progress?.Report($"Searching for dataset '{modelName}'...");
            var datasets = await PbiGetWithRetryAsync<PbiDatasetsResponse>(
                $"{PowerBiApiBase}/groups/{workspace.Id}/datasets",
                pbiToken, ct);

            // The first dataset whose name matches ignoring case is used.
            var dataset = datasets?.Value?.FirstOrDefault(d =>
                d.Name.Equals(modelName, StringComparison.OrdinalIgnoreCase));

            if (dataset == null)
            {
                // Dataset not found - return empty list
                return grants;
            }

            // Step 4: List dataset users (RLS role members)
            progress?.Report("Fetching RLS role members...");
            var usersResponse = await PbiGetWithRetryAsync<PbiDatasetUsersResponse>(
                $"{PowerBiApiBase}/groups/{workspace.Id}/datasets/{dataset.Id}/users",
                pbiToken, ct);

            if (usersResponse?.Value != null)
            {
                foreach (var user in usersResponse.Value)
                {
                    // The access right names the permissions, e.g. "ReadReshareExplore": Explore
                    // is Build and Reshare is Reshare, so plain "Read" grants neither.
                    var access = user.DatasetUserAccessRight ?? "";
                    // A PrincipalType other than "Group", including null, maps to User. For
                    // example, "ReadReshareExplore" gives Build | Reshare and "ReadExplore" gives
                    // Build only. The substring tests depend on the exact casing of the access
                    // right.
                    grants.Add(new PulledModelSecurityGrant(
                        Identifier: user.Identifier ?? "",
                        PrincipalType: user.PrincipalType == "Group" ? ModelSecurityPrincipalType.Group : ModelSecurityPrincipalType.User,
                        Permission: (access.Contains("Explore") ? ModelSecurityPermission.Build : ModelSecurityPermission.None)
                            | (access.Contains("Reshare") ? ModelSecurityPermission.Reshare : ModelSecurityPermission.None)));
                }
            }

            return grants;
        }
        catch (PowerBiInsufficientPermissionsException)
        {
            // Insufficient Power BI permissions for this workspace or dataset - skip silently
            return grants;
        }
        catch (HttpRequestException ex)
        {
            // Only the message of the HTTP failure is carried into the DeploymentException.
            // Exceptions not caught here propagate unchanged.
            throw new DeploymentException($"Failed to pull RLS model security: {ex.Message}");
        }
        catch (TaskCanceledException ex)
        {
            // TaskCanceledException is reported as a timeout whatever triggered it, including
            // cancellation through ct.
            throw new DeploymentException($"RLS model security pull timed out: {ex.Message}");
        }
    }
}
