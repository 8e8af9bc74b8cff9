using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.AnalysisServices.AdomdClient;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.Extensions.Logging;
using AldaNo.Core.Connectors;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

/// <summary>
/// Fields, request senders and the helpers the processing pieces share.
/// </summary>
public partial class ProcessingService : IProcessingService
{
    private const string FabricApiBaseUrl = "https://api.fabric.microsoft.com/v1";
    private const string PowerBiApiBase = "https://api.powerbi.com/v1.0/myorg";

    // Annotations a deployed working copy carries; DeployedModelLister reads them back.
    private const string SourceModelAnnotation = "SME_SourceModel";
    private const string DeployedAtAnnotation = "SME_DeployedAt";
    private const string ContentHashAnnotation = "SME_ContentHash";

    /// <summary>
    /// Camel-case names, case-insensitive reading and enums as camel-case strings, as the Fabric
    /// and Power BI REST JSON has them.
    /// </summary>
    private static readonly JsonSerializerOptions FabricJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    private readonly IAuthService _authService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<ProcessingService> _logger;
    private readonly DebugLogService _debugLog;
    private readonly IEnvironmentService _environments;

    /// <summary>
    /// Power BI token for XMLA connections and the Power BI REST calls; set by
    /// EnsureAuthenticatedAsync and dropped by ClearCachedToken.
    /// </summary>
    private string? _cachedAccessToken;
    private DateTimeOffset _cachedTokenExpiresOn;

    public ProcessingService(
        IAuthService authService,
        IHttpClientFactory httpClientFactory,
        ILogger<ProcessingService> logger,
        DebugLogService debugLog,
        IEnvironmentService environments)
    {
        _authService = authService;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _debugLog = debugLog;
        _environments = environments;
    }

    /// <summary>
    /// Entra ID and token connections need a Power BI token, reused until five minutes before it
    /// expires; the other auth types connect with what the connection string carries.
    /// </summary>
    public async Task<bool> EnsureAuthenticatedAsync(ProcessWorkspaceConfig config, CancellationToken ct = default)
    {
        if (config.AuthType is not (ProcessWorkspaceAuthType.EntraIdMfa or ProcessWorkspaceAuthType.Token))
            return true;
        if (_cachedAccessToken != null && _cachedTokenExpiresOn > DateTimeOffset.UtcNow.AddMinutes(5))
            return true;

        try
        {
            var result = await _authService.GetXmlaTokenAsync(ct: ct);
            _cachedAccessToken = result.AccessToken;
            _cachedTokenExpiresOn = result.ExpiresOn;
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Sign-in for {ServerUrl} failed", config.ServerUrl);
            _debugLog.LogWarning("ProcessingService", $"Sign-in for {config.ServerUrl} failed: {ex.Message}", ex.ToString());
            return false;
        }
    }

    public async Task<bool> CanAuthenticateSilentlyAsync(ProcessWorkspaceConfig config, CancellationToken ct = default) =>
        config.AuthType is not (ProcessWorkspaceAuthType.EntraIdMfa or ProcessWorkspaceAuthType.Token)
        || await _authService.GetTokenSilentAsync(AuthService.PowerBiScopes, ct) != null;

    public void ClearCachedToken() => _cachedAccessToken = null;

    /// <summary>
    /// Windows sign-in for Windows auth; otherwise the cached token goes in as the password.
    /// </summary>
    private string BuildConnectionString(ProcessWorkspaceConfig config) =>
        config.AuthType == ProcessWorkspaceAuthType.Windows
            ? $"DataSource={config.ServerUrl};Integrated Security=SSPI;"
            : $"DataSource={config.ServerUrl};Password={_cachedAccessToken};";

    /// <summary>
    /// Signs in where the connection needs it, then runs <paramref name="work"/> with the XMLA
    /// connection string on a thread-pool thread. A failure is logged and thrown again as an
    /// InvalidOperationException carrying the translated message.
    /// </summary>
    private async Task<T> RunXmlaAsync<T>(ProcessWorkspaceConfig config, Func<string, T> work, CancellationToken ct)
    {
        if (!await EnsureAuthenticatedAsync(config, ct))
            throw new InvalidOperationException("Authentication failed or was cancelled");
        var connectionString = BuildConnectionString(config);
        try
        {
            return await Task.Run(() => work(connectionString), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "XMLA call to {ServerUrl} failed", config.ServerUrl);
            _debugLog.LogError("ProcessingService", $"XMLA call to {config.ServerUrl} failed: {ex.Message}", ex.ToString());
            throw new InvalidOperationException(TranslateXmlaError(ex, config.ServerUrl, config.WorkspaceType), ex);
        }
    }

    /// <summary>
    /// Sends a Fabric REST request with a Fabric token. <paramref name="endpoint"/> is a path under
    /// the API base, or a full URL (an operation to poll). The response is returned whatever its
    /// status.
    /// </summary>
    private async Task<HttpResponseMessage> SendFabricRequestAsync(
        HttpMethod method, string endpoint, CancellationToken ct, string? json = null)
    {
        var token = await _authService.GetTokenAsync(AuthService.DefaultScopes, ct);
        var request = new HttpRequestMessage(method,
            endpoint.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? endpoint : FabricApiBaseUrl + endpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
        if (json != null)
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        return await _httpClientFactory.CreateClient("Fabric").SendAsync(request, ct);
    }

    /// <summary>
    /// Follows a 202 from Fabric to its end and returns the operation's result JSON.
    /// </summary>
    private Task<string> WaitForFabricLroResultAsync(HttpResponseMessage accepted, CancellationToken ct) =>
        DeploymentService.WaitForOperationAsync(accepted, url => SendFabricRequestAsync(HttpMethod.Get, url, ct), ct);

    /// <summary>
    /// The workspace of a powerbi://api.powerbi.com/v1.0/myorg/{workspace} address, unescaped; null
    /// for any other server.
    /// </summary>
    internal static string? ExtractWorkspaceName(string? serverUrl)
    {
        var match = Regex.Match(serverUrl ?? "", @"powerbi://api\.powerbi\.com/v1\.0/myorg/(.+)", RegexOptions.IgnoreCase);
        return match.Success ? Uri.UnescapeDataString(match.Groups[1].Value.Trim().TrimEnd('/')) : null;
    }

    private static bool IsFabricUrl(string? serverUrl) => ExtractWorkspaceName(serverUrl) != null;

    /// <summary>
    /// The ids carried by a deployed name of the form "name#workspaceId#modelId"; null otherwise.
    /// </summary>
    private static (Guid workspaceId, Guid semanticModelId)? ParseFabricModelName(string? deployedModelName)
    {
        var parts = (deployedModelName ?? "").Split('#');
        return parts.Length >= 3 && Guid.TryParse(parts[^2], out var workspaceId) && Guid.TryParse(parts[^1], out var modelId)
            ? (workspaceId, modelId)
            : null;
    }

    internal static string Truncate(string? text, int maxLength) =>
        text is null ? "" : text.Length <= maxLength ? text : text[..maxLength] + "…";

    private static string GetFriendlyFabricError(Exception ex) => ex switch
    {
        HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden } =>
            "Access was refused. Sign in again, or check that your account can use this workspace.",
        HttpRequestException => $"The Fabric service could not be reached: {ex.Message}",
        _ => ex.Message
    };

    /// <summary>
    /// A message for the user on an XMLA failure. A connection that could not be made names the
    /// server and what to check, with the exception chain; any other failure keeps the server's own
    /// message.
    /// </summary>
    private static string TranslateXmlaError(Exception ex, string serverUrl, WorkspaceType workspaceType)
    {
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is AuthenticationException || e.Message.Contains("AADSTS", StringComparison.Ordinal))
                return $"Sign-in to '{serverUrl}' was refused: {e.Message}";
            if (e is Microsoft.AnalysisServices.ConnectionException or AdomdConnectionException or SocketException or NotSupportedException)
                return workspaceType == WorkspaceType.Fabric
                    ? $"Couldn't connect to the workspace '{serverUrl}'. Check its name, that it runs on a Premium or Fabric capacity and that its XMLA endpoint allows read-write. ({DeploymentService.DescribeException(ex)})"
                    : $"Couldn't connect to '{serverUrl}'. Check that the server is running and that the address is right. ({DeploymentService.DescribeException(ex)})";
        }
        return ex.Message;
    }

    /// <summary>
    /// The readable part of a refresh's service exception JSON (errorDescription, else errorCode),
    /// or the text as it came when it is not JSON.
    /// </summary>
    internal static string ParseRefreshErrorMessage(string? serviceExceptionJson)
    {
        if (string.IsNullOrWhiteSpace(serviceExceptionJson))
            return "The refresh failed without an error message.";
        try
        {
            using var doc = JsonDocument.Parse(serviceExceptionJson);
            var root = doc.RootElement;
            foreach (var name in new[] { "errorDescription", "errorCode" })
                if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value)
                    && value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } text)
                    return text;
        }
        catch (JsonException)
        {
        }
        return serviceExceptionJson;
    }

    /// <summary>
    /// Any mode not listed falls back to an automatic refresh.
    /// </summary>
    private static RefreshType MapRefreshType(ProcessingMode mode) => mode switch
    {
        ProcessingMode.Full => RefreshType.Full,
        ProcessingMode.Clear => RefreshType.ClearValues,
        ProcessingMode.Calculate => RefreshType.Calculate,
        ProcessingMode.DataOnly => RefreshType.DataOnly,
        _ => RefreshType.Automatic
    };

    private static ProcessingProgress CreateProgress(string operation, int percent, List<ProcessingStep> steps, string? error = null) =>
        new(operation, steps.ToList(), percent, error);

    /// <summary>
    /// A row count left out keeps the one the step had.
    /// </summary>
    private static void UpdateStep(List<ProcessingStep> steps, int index, ProcessingStepStatus status, string? error = null, long? rows = null) =>
        steps[index] = steps[index] with { Status = status, ErrorMessage = error, RowCount = rows ?? steps[index].RowCount };

    /// <summary>
    /// Replaces the step named after the table, or adds one when there is none yet.
    /// </summary>
    private static void UpdateTableProcessingStep(string tableName, List<ProcessingStep> steps, string operation, ProcessingStepStatus status, string? error)
    {
        var step = new ProcessingStep(tableName, $"{operation}: {tableName}", status, error);
        var index = steps.FindIndex(s => string.Equals(s.Name, tableName, StringComparison.OrdinalIgnoreCase));
        if (index >= 0) steps[index] = step;
        else steps.Add(step);
    }

    /// <summary>
    /// SHA-256 of the model's TMSL as hex, so an unchanged model gives the same hash.
    /// </summary>
    private static string ComputeModelHash(Database database) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            Microsoft.AnalysisServices.Tabular.JsonSerializer.SerializeDatabase(database, new SerializeOptions()))));

    /// <summary>
    /// A copy of the model under the deployed name, annotated with its source, the time and the
    /// content hash.
    /// </summary>
    private static Database CloneModelForDeployment(Database deployModel, string deployedName, string contentHash, string sourceModelName)
    {
        var database = new Database
        {
            Name = deployedName,
            ID = deployedName,
            CompatibilityLevel = deployModel.CompatibilityLevel,
            Model = new Model()
        };
        deployModel.Model.CopyTo(database.Model);
        foreach (var (name, value) in new[]
                 {
                     (SourceModelAnnotation, sourceModelName),
                     (DeployedAtAnnotation, DateTimeOffset.UtcNow.ToString("o")),
                     (ContentHashAnnotation, contentHash)
                 })
        {
            if (database.Model.Annotations.Find(name) is { } annotation) annotation.Value = value;
            else database.Model.Annotations.Add(new Annotation { Name = name, Value = value });
        }
        return database;
    }

    /// <summary>
    /// Deploys over XMLA. Returns null on success, or a message when the server can't take the
    /// model; connection failures are thrown.
    /// </summary>
    private static string? TryPublish(Database deployModel, string deployedName, string connectionString, PublishTargetConfig target, string contentHash) =>
        new DeployContext
        {
            connectionString = connectionString,
            contentHash = contentHash,
            request = (deployModel, deployedName, target)
        }.Deploy();

    private sealed partial class DeployContext
    {
        public string connectionString = "";
        public string contentHash = "";
        public (Database deployModel, string deployedName, PublishTargetConfig target) request;
    }

    /// <summary>
    /// Follows a Power BI refresh (the Location of its 202, else the latest refresh of the dataset)
    /// until it ends, setting the steps it covers. A failed refresh throws with the service's
    /// message; one still running after 20 minutes throws a TimeoutException.
    /// </summary>
    private async Task PollPowerBiRefreshAsync(
        HttpResponseMessage refreshResponse, Guid workspaceId, Guid datasetId,
        List<ProcessingStep> steps, IProgress<ProcessingProgress>? progress, CancellationToken ct)
    {
        var url = refreshResponse.Headers.Location?.ToString()
            ?? $"{PowerBiApiBase}/groups/{workspaceId}/datasets/{datasetId}/refreshes?$top=1";
        var client = _httpClientFactory.CreateClient();
        for (var attempt = 0; attempt < 400; attempt++)
        {
            await Task.Delay(TimeSpan.FromSeconds(3), ct);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _cachedAccessToken);
            using var response = await client.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
                continue;

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var refresh = doc.RootElement.TryGetProperty("value", out var history)
                ? history.EnumerateArray().FirstOrDefault()
                : doc.RootElement;
            var status = refresh.ValueKind == JsonValueKind.Object && refresh.TryGetProperty("status", out var s) ? s.GetString() : null;
            if (status == "Completed")
            {
                for (var i = 0; i < steps.Count; i++)
                    UpdateStep(steps, i, ProcessingStepStatus.Completed);
                return;
            }

            if (status is "Failed" or "Cancelled" or "Disabled")
            {
                var error = refresh.TryGetProperty("messages", out var messages) && messages.ValueKind == JsonValueKind.Array
                        && messages.EnumerateArray().Select(m => m.TryGetProperty("message", out var text) ? text.GetString() : null).FirstOrDefault(t => t != null) is { } message
                    ? message
                    : ParseRefreshErrorMessage(refresh.TryGetProperty("serviceExceptionJson", out var json) ? json.GetString() : $"Refresh {status?.ToLowerInvariant()}.");
                for (var i = 0; i < steps.Count; i++)
                    UpdateStep(steps, i, ProcessingStepStatus.Failed, error: error);
                progress?.Report(CreateProgress("Processing failed", 0, steps, error: error));
                throw new InvalidOperationException(error);
            }

            progress?.Report(CreateProgress("Waiting for refresh to complete...", 20 + Math.Min(attempt, 60), steps));
        }

        throw new TimeoutException("The refresh did not finish within 20 minutes. It may still be running in the workspace.");
    }

    private Task<DaxQueryResult> ExecuteDaxFabricAsync(
        string deployedModelName, string daxExpression, ProcessWorkspaceConfig config, string? effectiveUserName, CancellationToken ct) =>
        ExecuteDaxQueryAsync(config, deployedModelName, daxExpression, effectiveUserName, ct);

    /// <summary>
    /// The first table of the first query's result; the error of either is reported instead.
    /// </summary>
    private static DaxQueryResult ParseFabricQueryResult(FabricExecuteQueriesResponse? response, TimeSpan elapsed)
    {
        var result = response?.Results?.FirstOrDefault();
        var table = result?.Tables?.FirstOrDefault();
        if ((response?.Error ?? result?.Error ?? table?.Error) is { } error)
            return DaxQueryResult.Error(error.Message ?? error.Code ?? "The query failed.", elapsed);

        var rows = table?.Rows ?? [];
        var names = rows.FirstOrDefault()?.Keys.ToList() ?? [];
        return ToDaxResult(
            names,
            rows.Select(row => names.Select(n => row.TryGetValue(n, out var v) ? ToValue(v) : null).ToArray()).ToList(),
            null,
            elapsed);
    }

    private static object? ToValue(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number => value.TryGetInt64(out var whole) ? (object)whole : value.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null
    };

    /// <summary>
    /// A query result. One row of one column also counts as a scalar, with its rows and columns
    /// kept. "[Name]" column names lose their brackets; a missing type is taken from the first value.
    /// </summary>
    private static DaxQueryResult ToDaxResult(IReadOnlyList<string> names, List<object?[]> rows, IReadOnlyList<string>? types, TimeSpan elapsed)
    {
        var columns = names.Select((name, i) => new ColumnSchema(
            name.StartsWith('[') && name.EndsWith(']') ? name[1..^1] : name,
            types?[i] ?? rows.Select(r => r[i]).FirstOrDefault(v => v != null)?.GetType().Name ?? nameof(String))).ToList();
        var isScalar = columns.Count == 1 && rows.Count == 1;
        return new DaxQueryResult(true, isScalar, isScalar ? rows[0][0] : null, columns, rows, null, elapsed);
    }

    /// <summary>
    /// Runs a DAX query over ADOMD.NET against the deployed database; a failure becomes an error
    /// result with the translated message.
    /// </summary>
    private async Task<DaxQueryResult> ExecuteDaxXmlaAsync(
        string deployedModelName, string daxExpression, ProcessWorkspaceConfig config, string? effectiveUserName, CancellationToken ct)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            return await RunXmlaAsync(config, connectionString =>
            {
                using var connection = new AdomdConnection(connectionString + $"Catalog={deployedModelName};"
                    + (string.IsNullOrEmpty(effectiveUserName) ? "" : $"EffectiveUserName={effectiveUserName};"));
                connection.Open();
                using var command = new AdomdCommand(daxExpression, connection);
                using var reader = command.ExecuteReader();
                var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
                var types = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetFieldType(i).Name).ToList();
                var rows = new List<object?[]>();
                while (reader.Read())
                    rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : reader.GetValue(i)).ToArray());
                return ToDaxResult(names, rows, types, stopwatch.Elapsed);
            }, ct);
        }
        catch (InvalidOperationException ex)
        {
            return DaxQueryResult.Error(ex.Message, stopwatch.Elapsed);
        }
    }

    internal sealed record FabricModelsResponseDto(List<FabricModelDto> Value);

    internal sealed record FabricModelDto(Guid Id, string? DisplayName, string? Description, string? Type, DateTimeOffset? ModifiedDateTime);

    private sealed record FabricExecuteQueriesResponse(List<ExecuteQueriesResultDto>? Results, ExecuteQueriesErrorDto? Error);

    private sealed record ExecuteQueriesResultDto(List<ExecuteQueriesTableDto>? Tables, ExecuteQueriesErrorDto? Error);

    private sealed record ExecuteQueriesTableDto(List<Dictionary<string, JsonElement>>? Rows, ExecuteQueriesErrorDto? Error);

    private sealed record ExecuteQueriesErrorDto(string? Code, string? Message);

    /// <summary>
    /// Success false with no ErrorInfo means the refresh is still running.
    /// </summary>
    private sealed record RefreshJobStatus(bool Success, string? ErrorInfo);
}
