/*
 * Imports a tabular semantic model, either from an XMLA endpoint or from the Fabric REST API, and
 * saves it as an OpenModelState. The XMLA path builds a connection string with a bearer token for
 * Azure schemes and SSPI otherwise. It then connects on a worker thread and round-trips the
 * database through JSON so the result is detached from the server. The Fabric path posts
 * getDefinition, takes either an immediate body or a polled long-running operation, and
 * base64-decodes the returned parts into a BIM or TMDL model. Both import paths normalize format
 * strings, create one environment with its data sources, and then save through the model service.
 * The Fabric path also seeds the default table mode and reads role members over the workspace's
 * XMLA endpoint.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.Extensions.Logging;
using AldaNo.Core.Helpers;
using AldaNo.Core.Services.Interfaces;
using AMO = Microsoft.AnalysisServices.Tabular;
using AldaNo.Core.Models;
using Server = Microsoft.AnalysisServices.Tabular.Server;

namespace AldaNo.Core.Services;

public class ImportService : IImportService
{
    /// <summary>
    /// Token scope requested only when BuildConnectionStringAsync sees an Azure-hosted endpoint
    /// scheme.
    /// </summary>
    private static readonly string[] XmlaScopes = ["https://analysis.windows.net/powerbi/api/.default"];
    /// <summary>
    /// Token scope requested afresh for every Fabric REST call, including each
    /// long-running-operation poll and the result fetch.
    /// </summary>
    private static readonly string[] FabricScopes = ["https://api.fabric.microsoft.com/.default"];

    /// <summary>
    /// Shared by request bodies and response DTOs: camelCase names on write, case-insensitive
    /// matching on read, and enums as camelCase strings. So the anonymous { format = "TMSL" } body
    /// is sent as {"format":"TMSL"}.
    /// </summary>
    private static readonly JsonSerializerOptions FabricJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    /// <summary>
    /// Endpoints are appended by plain concatenation, so every endpoint passed to
    /// SendFabricRequestAsync must start with "/".
    /// </summary>
    private const string FabricApiBaseUrl = "https://api.fabric.microsoft.com/v1";

    private readonly IAuthService _authService;
    private readonly IModelService _modelService;
    private readonly IEnvironmentService _environmentService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<ImportService> _logger;
    /// <summary>
    /// Optional diagnostic log; every use is null-conditional, so imports run the same when it is
    /// absent.
    /// </summary>
    private readonly DebugLogService? _debugLog;

    public ImportService(
        IAuthService authService,
        IModelService modelService,
        IEnvironmentService environmentService,
        IHttpClientFactory httpClientFactory,
        ILogger<ImportService> logger,
        DebugLogService? debugLog = null)
    {
        _authService = authService;
        _modelService = modelService;
        _environmentService = environmentService;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _debugLog = debugLog;
    }

    // ── Available XMLA databases ───────────────────────────────────────────

    public async Task<IEnumerable<string>> ListXmlaDatabasesAsync(
        string serverUrl,
        CancellationToken ct = default)
    {
        _logger.LogInformation("Listing databases on XMLA endpoint: {ServerUrl}", serverUrl);

        // The connection string, with any token, is built asynchronously before the blocking AMO
        // work is moved onto the thread pool.
        var connectionString = await BuildConnectionStringAsync(serverUrl, ct);

        // Connect and the database enumeration are synchronous. Passing ct to Task.Run only
        // prevents the work from starting; it does not interrupt a connection already in progress.
        return await Task.Run(() =>
        {
            var server = new Server();
            try
            {
                server.Connect(connectionString);
                // Names are sorted with the default string comparer, so the caller gets them in
                // alphabetical order rather than server order.
                var names = server.Databases
                    .Cast<Database>()
                    .Select(d => d.Name)
                    .OrderBy(n => n)
                    .ToList();

                _logger.LogInformation("Found {Count} databases on {ServerUrl}", names.Count, serverUrl);
                return names;
            }
            finally
            {
                // Disconnect runs whether the listing succeeds or throws, so no session is left
                // open.
                server.Disconnect();
            }
        }, ct);
    }

    // ── Fetch + deserialize from XMLA ─────────────────────────────────────

    public async Task<Database> FetchFromXmlaAsync(
        string serverUrl,
        string databaseName,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        _logger.LogInformation("Fetching {Database} from XMLA: {ServerUrl}", databaseName, serverUrl);
        progress?.Report("Connecting to server...");

        var connectionString = await BuildConnectionStringAsync(serverUrl, ct);

        // Serialization happens while connected; only the JSON string leaves the worker, so no
        // object tied to the server escapes the finally block.
        var json = await Task.Run(() =>
        {
            var server = new Server();
            try
            {
                server.Connect(connectionString);

                // Checked before the indexer so that a missing name surfaces as this message
                // rather than an exception from the collection.
                if (!server.Databases.ContainsName(databaseName))
                    throw new InvalidOperationException($"Database '{databaseName}' not found on server.");

                var database = server.Databases[databaseName];
                progress?.Report($"Reading model definition for '{databaseName}'...");

                // IgnoreInferredObjects = true required for Azure-hosted models
                return AMO.JsonSerializer.SerializeDatabase(
                    database,
                    new SerializeOptions { IgnoreInferredObjects = true });
            }
            finally
            {
                server.Disconnect();
            }
        }, ct);

        // Deserializing outside the connection yields a standalone Database in PowerBI
        // compatibility mode that can be edited and saved without the server.
        return AMO.JsonSerializer.DeserializeDatabase(
            json,
            compatibilityMode: Microsoft.AnalysisServices.CompatibilityMode.PowerBI);
    }

    // ── Full XMLA import → OpenModelState ────────────────────────────────

    public async Task<OpenModelState> ImportFromXmlaAsync(
        string serverUrl,
        string databaseName,
        string savePath,
        ModelFormat format,
        IProgress<string>? progress = null,
        string? displayName = null,
        CancellationToken ct = default)
    {
        // The fetch, normalize, rename, data-source setup and save steps run in this order, so the
        // saved file reflects every earlier change.
        var tomDb = await FetchFromXmlaAsync(serverUrl, databaseName, progress, ct);
        FormatStringHelper.NormalizeGeneralFormatStrings(tomDb.Model);

        // Many Fabric models have a generic technical database name (e.g.
        // "SemanticModel") — prefer the friendly name the user picked.
        if (!string.IsNullOrWhiteSpace(displayName))
            tomDb.Name = displayName;

        // DisplayName takes displayName when it is non-null, otherwise the database's own name,
        // then the requested database name. For example, a null displayName with a database named
        // "Sales" gives "Sales".
        var state = new OpenModelState
        {
            DisplayName = displayName ?? tomDb.Name ?? databaseName,
            TomModel = tomDb,
            Format = format,
            IsDirty = false
        };

        // Runs before saving so the environment, data sources and rewritten partitions are
        // persisted; its failures are swallowed and never stop the save.
        SetUpEnvironmentAndDataSources(state, progress);

        progress?.Report("Saving model...");
        // Errors from saving are not caught here and propagate to the caller.
        await _modelService.SaveAsAsync(state, savePath, format);

        _logger.LogInformation("Successfully imported '{Database}' from XMLA to {SavePath}", databaseName, savePath);
        return state;
    }

    // ── Fabric: List workspaces ───────────────────────────────────────────

    public async Task<IEnumerable<FabricWorkspace>> ListFabricWorkspacesAsync(CancellationToken ct = default)
    {
        _logger.LogInformation("Listing Fabric workspaces");

        // GET on the workspaces collection; the status is checked on the next line before the body
        // is read.
        var response = await SendFabricRequestAsync(HttpMethod.Get, "/workspaces", ct);
        await EnsureFabricSuccess(response);

        var body = await response.Content.ReadFromJsonAsync<WorkspacesResponseDto>(FabricJsonOptions, ct);
        // When the body deserializes to null the result is an empty sequence. A workspace without
        // a display name is listed under its GUID string, and the results are sorted by that name.
        return body?.Value
            .Select(w => new FabricWorkspace(w.Id, w.DisplayName ?? w.Id.ToString(), w.Description, w.Type))
            .OrderBy(w => w.Name)
            ?? Enumerable.Empty<FabricWorkspace>();
    }

    // ── Fabric: List models ───────────────────────────────────────────────

    public async Task<IEnumerable<FabricImportModel>> ListFabricModelsAsync(
        Guid workspaceId,
        CancellationToken ct = default)
    {
        _logger.LogInformation("Listing semantic models in workspace {WorkspaceId}", workspaceId);

        // Same pattern as the workspace listing, scoped to one workspace's semantic models.
        var response = await SendFabricRequestAsync(
            HttpMethod.Get,
            $"/workspaces/{workspaceId}/semanticModels",
            ct);
        await EnsureFabricSuccess(response);

        var body = await response.Content.ReadFromJsonAsync<ModelsResponseDto>(FabricJsonOptions, ct);
        // Models without a display name fall back to their GUID text; the list is ordered by name.
        return body?.Value
            .Select(m => new FabricImportModel(m.Id, m.DisplayName ?? m.Id.ToString(), m.Description, m.ModifiedDateTime))
            .OrderBy(m => m.Name)
            ?? Enumerable.Empty<FabricImportModel>();
    }

    // ── Fabric: Fetch + deserialize ───────────────────────────────────────

    public async Task<Database> FetchFromFabricAsync(
        Guid workspaceId,
        Guid modelId,
        string modelName,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        _logger.LogInformation(
            "Fetching Fabric model {ModelId} ('{ModelName}') from workspace {WorkspaceId}",
            modelId, modelName, workspaceId);

        progress?.Report("Requesting model definition from Fabric...");

        // Requests the definition in TMSL, but DeserializeDefinitionParts accepts either BIM or
        // TMDL parts in whatever comes back.
        var response = await SendFabricRequestAsync(
            HttpMethod.Post,
            $"/workspaces/{workspaceId}/semanticModels/{modelId}/getDefinition",
            ct,
            content: new { format = "TMSL" });

        Database tomDb;

        // A 202 Accepted reply means the definition is being produced asynchronously and must be
        // polled. Any other status is either an immediate result or an error.
        if (response.StatusCode == System.Net.HttpStatusCode.Accepted)
        {
            progress?.Report("Waiting for model definition...");
            tomDb = await WaitForDefinitionLroAsync(response, ct);
        }
        else
        {
            // Non-success statuses throw here with the service's error message where one can be
            // read.
            await EnsureFabricSuccess(response);
            var body = await response.Content.ReadAsStringAsync(ct);
            tomDb = DeserializeDefinitionParts(body, modelName);
        }

        // AMO rejects a database name of "" — a model without a BIM name would
        // never open. Fall back to the Fabric display name.
        if (BimDatabaseName.EnsureOn(tomDb, modelName))
            _debugLog?.Log("Import", $"Fabric definition had no database name — using '{modelName}'");

        // The Database returned here carries a non-empty name, either its own or modelName.
        return tomDb;
    }

    // ── Fabric: Full import → OpenModelState ─────────────────────────────

    public async Task<OpenModelState> ImportFromFabricAsync(
        Guid workspaceId,
        Guid modelId,
        string modelName,
        string savePath,
        ModelFormat format,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // The role-member read must follow the fetch and precede the save, because it writes
        // members into this same tomDb.
        var tomDb = await FetchFromFabricAsync(workspaceId, modelId, modelName, progress, ct);
        FormatStringHelper.NormalizeGeneralFormatStrings(tomDb.Model);

        // Seed the model's default mode for new tables from the table modes.
        if (DefaultImportModeAnnotation.SeedFromTables(tomDb.Model))
            _debugLog?.Log("Import", $"'{modelName}' has only Direct Lake tables: new tables will be added as Direct Lake");

        // Fabric getDefinition omits role memberships, so they are read separately.
        await TryImportRoleMembersAsync(workspaceId, modelName, tomDb, progress, ct);

        // The Fabric display name is used as the state's name as given; there is no separate
        // displayName parameter on this path.
        var state = new OpenModelState
        {
            DisplayName = modelName,
            TomModel = tomDb,
            Format = format,
            IsDirty = false
        };

        SetUpEnvironmentAndDataSources(state, progress);

        progress?.Report("Saving model...");
        await _modelService.SaveAsAsync(state, savePath, format);

        _logger.LogInformation("Successfully imported Fabric model '{ModelName}' to {SavePath}", modelName, savePath);
        return state;
    }

    /// <summary>
    /// Converges the imported database's connections: one environment with one
    /// data source per distinct connection the model references, then rewrites
    /// inline partition and shared-expression connections to named references.
    /// Best-effort: connections that can't be recognized are left inline, and
    /// any failure is logged without failing the import.
    /// </summary>
    private void SetUpEnvironmentAndDataSources(OpenModelState state, IProgress<string>? progress)
    {
        // A state without a TOM model is left untouched: no environment and no data sources are
        // added.
        var model = state.TomModel?.Model;
        if (model == null) return;
        try
        {
            progress?.Report("Setting up data sources...");

            // Harvest yields the recognized Connections and the Unparsed ones; only the first
            // become data sources.
            var harvested = ModelConnectionHarvester.Harvest(model);
            // A fixed auto-created ID marks the environment, and it becomes the active one so the
            // new data sources apply straight away.
            var environment = _environmentService.AddEnvironment(state, "Development",
                EnvironmentService.AutoCreatedEnvironmentId);
            state.ActiveEnvironmentId = environment.Id;

            // One data source is added per harvested connection, keeping its name, connector type
            // and properties.
            foreach (var connection in harvested.Connections)
                _environmentService.AddDataSource(state, connection.Name, connection.ConnectorType, connection.Properties);

            // Make the imported model's partitions/expressions bindable to those
            // data sources. Runs after the data sources exist.
            var healedPartitions = InlinePartitionConnectionHealer.Heal(model);
            // Healing partitions and shared expressions must follow the data-source loop, since
            // the rewritten named references point at sources that must already exist.
            var healedExpressions = InlinePartitionConnectionHealer.HealExpressions(model);

            // One summary line records the derived connection names, the rewrite counts and any
            // inline connections left unparsed.
            _debugLog?.Log("Import",
                $"Data-source setup: {harvested.Connections.Count} connection(s) derived " +
                $"({string.Join("; ", harvested.Connections.Select(c => c.Name))}), " +
                $"{healedPartitions.Count} partition(s) + {healedExpressions.Count} shared expression(s) " +
                $"rewritten to named references" +
                (harvested.Unparsed.Count > 0
                    ? $"; left inline (no recognizable connection): {string.Join(", ", harvested.Unparsed)}"
                    : ""));
        }
        catch (Exception ex)
        {
            // Any exception becomes a log entry and a progress message, so the import still
            // completes with the inline connections in place.
            _logger.LogError(ex, "Data-source setup failed for '{Model}' — imported without named connections", state.DisplayName);
            _debugLog?.LogError("Import",
                $"Data-source setup failed for '{state.DisplayName}' — the model imported, but data sources must be added manually in the environment editor. {ex.Message}",
                ex.ToString());
            progress?.Report("Data-source setup failed — imported without named connections");
        }
    }

    /// <summary>
    /// Fabric's getDefinition omits role memberships, so they are read separately
    /// via the workspace's powerbi:// XMLA endpoint (read only) and applied to the
    /// imported database. Best-effort: any failure is logged and skipped; the
    /// model's role definitions are never disturbed.
    /// </summary>
    private async Task TryImportRoleMembersAsync(
        Guid workspaceId,
        string modelName,
        AMO.Database tomDb,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        // With no roles there are no members to apply, so the extra REST call and XMLA connection
        // are skipped.
        if (tomDb.Model == null || tomDb.Model.Roles.Count == 0) return;
        try
        {
            progress?.Report("Reading role members...");
            // The XMLA endpoint is addressed by workspace name rather than GUID, so the name is
            // fetched first.
            var ws = await SendFabricRequestAsync(HttpMethod.Get, $"/workspaces/{workspaceId}", ct);
            await EnsureFabricSuccess(ws);
            var dto = await ws.Content.ReadFromJsonAsync<WorkspaceDto>(FabricJsonOptions, ct);

            if (string.IsNullOrWhiteSpace(dto?.DisplayName))
            {
                _debugLog?.LogWarning("Import",
                    $"Role-member read skipped: could not resolve workspace name for {workspaceId}");
                return;
            }

            // The display name is placed into the endpoint address exactly as returned, without
            // encoding.
            var connection = $"powerbi://api.powerbi.com/v1.0/myorg/{dto.DisplayName}";
            // The XMLA connection is synchronous, so it runs on a worker thread; the token
            // callback blocks on the async auth call within that thread.
            var result = await Task.Run(() =>
            {
                // The using declaration disposes the server, and the finally block below also
                // disconnects it even when Apply throws.
                using var server = XmlaTokenConnection.Connect(
                    connection,
                    () => _authService.GetXmlaTokenAsync(ct: ct).GetAwaiter().GetResult(),
                    _debugLog,
                    "Import");
                try
                {
                    // The lookup uses the Fabric display name; when no database has that name the
                    // result is null, which is logged as a warning below.
                    var source = server.Databases.FindByName(modelName);
                    return source == null ? null : RoleMemberSync.Apply(source.Model, tomDb.Model);
                }
                finally
                {
                    server.Disconnect();
                }
            }, ct);

            // A null result means the database was not found; otherwise the counts of added
            // members and affected roles are recorded.
            if (result == null)
                _debugLog?.LogWarning("Import",
                    $"Role-member read: database '{modelName}' not found at {connection}");
            else
                _debugLog?.Log("Import",
                    $"Role-member import: {result.MembersAdded} member(s) across {result.RolesTouched} role(s) from '{modelName}'");
        }
        catch (Exception ex)
        {
            // Failures are logged as warnings only; the roles already in tomDb keep their
            // definitions and the import continues.
            _logger.LogWarning(ex, "Role-member read failed for '{ModelName}' — imported without members", modelName);
            _debugLog?.LogWarning("Import",
                $"Couldn't read role members for '{modelName}' — the model imported without them (roles are intact; members can be viewed in the service). {ex.Message}",
                ex.ToString());
            progress?.Report("Couldn't read role members — imported without them");
        }
    }

    // ── Private helpers ────────────────────────────────────────────────────

    private static string BuildXmlaConnectionString(string serverUrl, string accessToken)
        => $"DataSource={serverUrl};Password={accessToken};";

    /// <summary>
    /// True for the Azure-hosted XMLA endpoint schemes: the
    /// asazure://&lt;region&gt;.asazure.windows.net/&lt;server&gt; AAS gateway and
    /// Power BI / Fabric's powerbi://api.powerbi.com/v1.0/myorg/&lt;workspace&gt;.
    /// pbiazure:// / pbidedicated:// are accepted as well. These endpoints need
    /// a Password= bearer token on the connection. Other endpoints use
    /// SSPI integrated security instead.
    /// </summary>
    private static bool IsAzureXmlaEndpoint(string serverUrl)
    {
        var s = serverUrl.TrimStart();
        return s.StartsWith("asazure://", StringComparison.OrdinalIgnoreCase)
            || s.StartsWith("powerbi://", StringComparison.OrdinalIgnoreCase)
            || s.StartsWith("pbiazure://", StringComparison.OrdinalIgnoreCase)
            || s.StartsWith("pbidedicated://", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Build a connection string appropriate for the target server:
    /// bearer-token auth for the Azure XMLA endpoints (asazure:// /
    /// powerbi://), Windows SSPI integrated security for on-premises.
    /// </summary>
    private async Task<string> BuildConnectionStringAsync(string serverUrl, CancellationToken ct)
    {
        if (IsAzureXmlaEndpoint(serverUrl))
        {
            var authResult = await _authService.GetTokenAsync(XmlaScopes, ct);
            return BuildXmlaConnectionString(serverUrl, authResult.AccessToken);
        }
        // No token is requested on this path; the current Windows identity authenticates the
        // connection.
        return $"DataSource={serverUrl};Integrated Security=SSPI;";
    }

    /// <summary>
    /// Gets a fresh token on each call and sends once through the named "Fabric" client. The status
    /// is not checked, so callers must either inspect it or call EnsureFabricSuccess.
    /// </summary>
    private async Task<HttpResponseMessage> SendFabricRequestAsync(
        HttpMethod method,
        string endpoint,
        CancellationToken ct,
        object? content = null)
    {
        var authResult = await _authService.GetTokenAsync(FabricScopes, ct);
        var client = _httpClientFactory.CreateClient("Fabric");

        // endpoint is appended to the v1 base; for example "/workspaces" becomes the base URL
        // followed by /workspaces.
        var request = new HttpRequestMessage(method, FabricApiBaseUrl + endpoint);
        request.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", authResult.AccessToken);

        // A body is attached only when content is supplied; it is serialized with the same
        // camelCase options as the responses.
        if (content != null)
            request.Content = JsonContent.Create(content, options: FabricJsonOptions);

        return await client.SendAsync(request, ct);
    }

    /// <summary>
    /// Does nothing on success. On failure it throws InvalidOperationException carrying
    /// error.message from the JSON body when present, for example {"error":{"message":"Not found"}}
    /// gives "Not found".
    /// </summary>
    private static async Task EnsureFabricSuccess(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode)
        {
            string message;
            try
            {
                var body = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(body);
                message = doc.RootElement.TryGetProperty("error", out var err)
                    && err.TryGetProperty("message", out var msg)
                    ? msg.GetString() ?? $"Request failed: {response.StatusCode}"
                    : $"Request failed: {response.StatusCode}";
            }
            catch
            {
                // A body that cannot be read or is not JSON still produces an exception, built
                // from the status code alone.
                message = $"Request failed: {response.StatusCode}";
            }

            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// Polls a Fabric long-running operation until the getDefinition LRO reports success.
    /// </summary>
    private async Task<AMO.Database> WaitForDefinitionLroAsync(
        HttpResponseMessage initialResponse,
        CancellationToken ct)
    {
        // Operation-Location is preferred; Location is used only when the first header is absent,
        // and a missing pair is an error.
        if (!initialResponse.Headers.TryGetValues("Operation-Location", out var opValues) &&
            !initialResponse.Headers.TryGetValues("Location", out opValues))
        {
            throw new InvalidOperationException("Server returned 202 but no Operation-Location header.");
        }

        // Only the first header value is used as the polling address.
        var operationUrl = opValues.FirstOrDefault()
            ?? throw new InvalidOperationException("Empty Operation-Location header.");

        _logger.LogInformation("Polling Fabric LRO at {OperationUrl}", operationUrl);

        // 40 attempts with a 3-second delay before each gives roughly two minutes of waiting, plus
        // request time.
        const int maxAttempts = 40; // 40 × 3s = 2 min
        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            // The delay comes before the request, so even the first poll waits 3 seconds;
            // cancelling ct ends the wait with an exception.
            await Task.Delay(TimeSpan.FromSeconds(3), ct);

            // A token is requested on each poll, so a long wait does not keep reusing one token.
            var authResult = await _authService.GetTokenAsync(FabricScopes, ct);
            var client = _httpClientFactory.CreateClient("Fabric");
            var request = new HttpRequestMessage(HttpMethod.Get, operationUrl);
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", authResult.AccessToken);

            var resp = await client.SendAsync(request, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);

            // Bodies longer than 500 characters are cut to their first 500 for the debug log only;
            // the full body is still parsed.
            _logger.LogDebug("LRO poll {Attempt}: {StatusCode} — {Body}",
                attempt + 1, resp.StatusCode,
                body.Length > 500 ? body[..500] : body);

            // Any non-success poll ends the wait at once, with the status and body in the message.
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"LRO poll failed ({resp.StatusCode}): {body}");

            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // Try to read the status field — may be absent while still processing
            if (root.TryGetProperty("status", out var statusEl))
            {
                // A null status reads as "", which matches neither branch below and so keeps the
                // loop going.
                var status = statusEl.GetString() ?? "";
                _logger.LogInformation("LRO status: {Status}", status);

                // Only these two spellings count as success. Success means the definition is at
                // the separate /result address, not in this body.
                if (status is "Succeeded" or "succeeded")
                {
                    return await FetchOperationResultAsync(operationUrl, ct);
                }

                if (status is "Failed" or "failed")
                {
                    // The raw JSON of the error object goes into the message, or "no details" when
                    // there is none.
                    var error = root.TryGetProperty("error", out var errorEl) ? errorEl.GetRawText() : "no details";
                    throw new InvalidOperationException($"Fabric getDefinition operation failed: {error}");
                }
                // Still running — loop again
            }
            else
            {
                // No status field: the response may carry the definition payload directly.
                // Shape: { "durationMs": …, "definition": { "format": "TMSL", "parts": […] } }
                if (root.TryGetProperty("definition", out _))
                {
                    // Called without modelName, so the default fallback name "model" is passed to
                    // the BIM name check.
                    return DeserializeDefinitionParts(body);
                }
                // Unknown shape — keep polling
            }
        }

        // Reached only after all 40 polls return neither a final status nor a definition.
        throw new TimeoutException("Timed out waiting for model definition from Fabric after 2 minutes.");
    }

    /// <summary>
    /// GET {operationUrl}/result and deserialize the model definition from the response body.
    /// </summary>
    private async Task<Database> FetchOperationResultAsync(string operationUrl, CancellationToken ct)
    {
        // Used once the operation has reported success; the definition comes from operationUrl
        // with "/result" appended.
        _logger.LogInformation("Fetching LRO result from {OperationUrl}/result", operationUrl);

        var authResult = await _authService.GetTokenAsync(FabricScopes, ct);
        var client = _httpClientFactory.CreateClient("Fabric");
        var request = new HttpRequestMessage(HttpMethod.Get, operationUrl + "/result");
        request.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", authResult.AccessToken);

        var resp = await client.SendAsync(request, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);

        _logger.LogDebug("LRO /result: {StatusCode} — {Body}",
            resp.StatusCode,
            body.Length > 500 ? body[..500] : body);

        // The status is checked only after the body has been read and logged, so failed bodies
        // still appear in the debug log.
        await EnsureFabricSuccess(resp);
        return DeserializeDefinitionParts(body);
    }

    /// <summary>
    /// Parse a getDefinition response body and extract the BIM (model.bim) from
    /// definition.parts[].payload (Base64-encoded JSON).
    /// </summary>
    private Database DeserializeDefinitionParts(string responseBody, string modelName = "model")
    {
        // Expects the shape { "definition": { "parts": [ { "path", "payload" } ] } }, either from
        // the direct response or from the operation result.
        using var doc = JsonDocument.Parse(responseBody);
        var root = doc.RootElement;

        // Missing keys produce an error that includes the first 400 characters of the body, or the
        // whole body when shorter.
        if (!root.TryGetProperty("definition", out var defEl) ||
            !defEl.TryGetProperty("parts", out var parts))
        {
            throw new InvalidOperationException(
                $"getDefinition response missing 'definition.parts'. Body preview: {responseBody[..Math.Min(400, responseBody.Length)]}");
        }

        // Paths are compared case-insensitively; when two parts share a path, the later payload
        // overwrites the earlier one.
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in parts.EnumerateArray())
        {
            if (part.TryGetProperty("path", out var pathEl) &&
                part.TryGetProperty("payload", out var payloadEl))
            {
                var path = pathEl.GetString() ?? "";
                var payload = payloadEl.GetString() ?? "";
                // Pads the payload to a multiple of four. For length 10, (4 - 10 % 4) % 4 = 2 adds
                // "=="; for length 12, (4 - 0) % 4 = 0 adds nothing.
                var padded = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                // Characters outside base64 make this throw FormatException, which aborts the
                // whole fetch.
                var bytes = Convert.FromBase64String(padded);
                files[path] = System.Text.Encoding.UTF8.GetString(bytes);
            }
        }

        // TOM (model.bim) format
        var bimPath = files.Keys.FirstOrDefault(k =>
            k.EndsWith("model.bim", StringComparison.OrdinalIgnoreCase) ||
            k.EndsWith(".bim", StringComparison.OrdinalIgnoreCase));
        // The first part path ending in .bim is taken, and BIM wins over TMDL when both kinds are
        // present.
        if (bimPath != null)
        {
            _logger.LogInformation("Deserializing BIM from part '{Part}'", bimPath);
            // The BIM text goes through the name check with modelName before deserializing in
            // PowerBI compatibility mode; the out value is discarded.
            return AMO.JsonSerializer.DeserializeDatabase(BimDatabaseName.Ensure(files[bimPath], modelName, out _, null), compatibilityMode: Microsoft.AnalysisServices.CompatibilityMode.PowerBI);
        }

        // TMDL format: definition/ folder with multiple .tmdl parts
        if (files.Keys.Any(k => k.EndsWith(".tmdl", StringComparison.OrdinalIgnoreCase)))
        {
            // Reached only when no .bim part exists but at least one .tmdl part does; every part,
            // TMDL or not, is written out.
            _logger.LogInformation("Deserializing TMDL from {Count} parts", files.Count);
            return DeserializeTmdlParts(files);
        }

        // Neither format found; the part paths are listed to show what was returned.
        throw new InvalidOperationException(
            $"No recognized model format in getDefinition response. Parts found: {string.Join(", ", files.Keys)}");
    }

    /// <summary>
    /// Write TMDL part files to a temp directory and deserialize with TmdlSerializer.
    /// </summary>
    private Database DeserializeTmdlParts(Dictionary<string, string> files)
    {
        // A GUID formatted without hyphens gives each call its own temp folder, so concurrent
        // imports cannot collide.
        var tempDir = Path.Combine(Path.GetTempPath(), $"sme_import_{Guid.NewGuid():N}");
        try
        {
            foreach (var (path, content) in files)
            {
                // Part paths use "/" separators; they are converted so that nested folders such as
                // definition/tables are recreated on any OS.
                var fullPath = Path.Combine(tempDir, path.Replace('/', Path.DirectorySeparatorChar));
                // Creates each parent folder on demand, because the parts arrive as a flat list of
                // paths.
                Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
                File.WriteAllText(fullPath, content, System.Text.Encoding.UTF8);
            }

            // TOM folders use "model.tmdl" at root; Fabric sometimes nests under "definition/"
            var folder = File.Exists(Path.Combine(tempDir, "model.tmdl"))
                ? tempDir
                : Path.Combine(tempDir, "definition");

            // Reads from the root when model.tmdl sits there directly; otherwise it assumes the
            // files are nested under "definition".
            return TmdlSerializer.DeserializeDatabaseFromFolder(folder);
        }
        finally
        {
            // The temp folder is removed whether deserialization succeeds or fails; an error while
            // deleting is ignored.
            try { Directory.Delete(tempDir, recursive: true); } catch { /* best-effort */ }
        }
    }

    // ── Fabric DTOs ────────────────────────────────────────────────────────

    internal record WorkspacesResponseDto(List<WorkspaceDto> Value);
    /// <summary>
    /// Also used alone for the single-workspace GET that supplies the name for the role-member XMLA
    /// endpoint.
    /// </summary>
    internal record WorkspaceDto(Guid Id, string? DisplayName, string? Description, string Type);
    /// <summary>
    /// The listing body wraps its models in a "value" array; names are matched case-insensitively
    /// through FabricJsonOptions.
    /// </summary>
    private record ModelsResponseDto(List<ModelDto> Value);
    /// <summary>
    /// ModifiedDateTime may be absent and is then passed on as null to FabricImportModel.
    /// </summary>
    private record ModelDto(Guid Id, string? DisplayName, string? Description, DateTimeOffset? ModifiedDateTime);
}
