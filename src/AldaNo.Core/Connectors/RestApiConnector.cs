using System.Net.Http;
using System.Text.Json;
using AldaNo.Core.Helpers;
using AldaNo.Core.Services;

namespace AldaNo.Core.Connectors;

/// <summary>
/// A REST API at a fixed base URL that answers with JSON. The table is inferred from the JSON:
/// Power Query's <c>Json.Document</c> can read any JSON response, so the import works for any
/// endpoint the user can reach — public, internal, or one that takes a key or token.
///
/// <para>
/// Requests are always sent with GET.
/// </para>
/// </summary>
public class RestApiConnector : IConnector
{
    private readonly DebugLogService _debugLog;
    private readonly HttpClient _httpClient;

    public RestApiConnector(DebugLogService debugLog, HttpClient httpClient)
    {
        _debugLog = debugLog;
        _httpClient = httpClient;
    }

    public string ConnectorType => "RestApi";
    public string DisplayName => "Web API (JSON)";
    public string Icon => "Http";
    public bool IsImplemented => true;

    public const string RelativePathProperty = "RelativePath";
    public const string ResponsePathProperty = "ResponsePath";
    public const string TableNameProperty = "TableName";

    /// <summary>
    /// How many array elements are read to work out the columns and their types — the whole
    /// response is still downloaded, but walking it type by type is not.
    /// </summary>
    private const int InferenceSampleSize = 200;

    /// <summary>
    /// Connection fields. BaseUrl is always visible — it is the part that differs per environment
    /// and so the part a semantic model needs as a parameter. Everything else builds the request.
    /// </summary>
    public IEnumerable<ConnectorProperty> GetProperties() =>
    [
        new ConnectorProperty("BaseUrl", "Base URL", ConnectorPropertyType.Text, Required: true,
            HelpText: "The API's root URL — the part that differs per environment, e.g. https://api.example.com. Each table adds its own path."),
        new ConnectorProperty("Headers", "Request Headers", ConnectorPropertyType.Text, Required: false,
            HelpText: "Non-secret headers as Name=value; Name2=value2 (e.g. an index or version selector). Values can differ per environment. Never put keys or tokens here — they'd be saved in the model."),

        new ConnectorProperty("AuthType", "Authentication", ConnectorPropertyType.Select, Required: false,
            DefaultValue: "Anonymous",
            Options: ["Anonymous", "Basic", "ApiKey", "Bearer"],
            HelpText: "Anonymous and Basic can be imported and refreshed in Fabric. API key and bearer token are for previewing only — Fabric can't refresh them without storing the secret in the model."),
        new ConnectorProperty("ApiKeyHeader", "API Key Header", ConnectorPropertyType.Text, Required: false,
            DefaultValue: "X-API-Key", ShowWhenProperty: "AuthType", ShowWhenValue: "ApiKey"),
        new ConnectorProperty("ApiKey", "API Key", ConnectorPropertyType.Password, Required: false,
            ShowWhenProperty: "AuthType", ShowWhenValue: "ApiKey"),
        new ConnectorProperty("BearerToken", "Bearer Token", ConnectorPropertyType.Password, Required: false,
            ShowWhenProperty: "AuthType", ShowWhenValue: "Bearer"),
        new ConnectorProperty("Username", "Username", ConnectorPropertyType.Text, Required: false,
            ShowWhenProperty: "AuthType", ShowWhenValue: "Basic"),
        new ConnectorProperty("Password", "Password", ConnectorPropertyType.Password, Required: false,
            ShowWhenProperty: "AuthType", ShowWhenValue: "Basic"),
    ];

    public async Task<ConnectorTestResult> TestConnectionAsync(ConnectorConfig config)
    {
        try
        {
            using var request = CreateRequest(config);
            using var response = await _httpClient.SendAsync(request);

            return response.IsSuccessStatusCode
                ? new ConnectorTestResult(true, "Connection successful")
                : new ConnectorTestResult(false, $"API returned {(int)response.StatusCode} {response.StatusCode}");
        }
        catch (Exception ex)
        {
            _debugLog.LogError("RestApiConnector", $"Connection test failed: {ex.Message}", ex.ToString());
            return new ConnectorTestResult(false, ex.Message, ex);
        }
    }

    /// <summary>
    /// One table — the API is treated as a single queryable resource. Its columns are read from
    /// the response itself (nested objects and arrays come back as JSON-encoded text), and the
    /// table is named for the endpoint path.
    /// </summary>
    public async Task<IEnumerable<TableSchema>> GetTablesAsync(ConnectorConfig config)
    {
        var inspection = await InspectAsync(config);
        return [new TableSchema(TableNameFor(config), null, inspection.Columns)];
    }

    /// <summary>
    /// Fetches the endpoint once, navigates the configured response path and reports the shape
    /// found there.
    /// </summary>
    public async Task<WebJsonInspection> InspectAsync(ConnectorConfig config)
    {
        using var document = await FetchAsync(config);
        var data = JsonResponsePath.Navigate(document.RootElement, config.GetProperty(ResponsePathProperty));
        return Inspect(data);
    }

    /// <summary>
    /// Walks the sampled records and records each field once — the union of keys in the order
    /// they are first seen, with the type that actually shows up in this response.
    /// </summary>
    public static WebJsonInspection Inspect(JsonElement data)
    {
        // A single object becomes the only record, and array elements that are not objects
        // (numbers, strings, nested arrays) are skipped, so an array holding no objects yields no
        // columns rather than an error.
        List<JsonElement> records = data.ValueKind switch
        {
            JsonValueKind.Object => [data],
            JsonValueKind.Array => data.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.Object)
                .Take(InferenceSampleSize)
                .ToList(),
            _ => throw new InvalidOperationException(
                $"The response path points at a {data.ValueKind.ToString().ToLowerInvariant()}, not a list of records or a record — adjust the response path."),
        };

        var kinds = new Dictionary<string, string?>(StringComparer.Ordinal);
        var names = new List<string>();
        foreach (var record in records)
        {
            foreach (var property in record.EnumerateObject())
            {
                // The first sighting of a key fixes its column position; seen is reset to null so
                // the first non-null kind taken there becomes the column's type.
                if (!kinds.TryGetValue(property.Name, out var seen)) { names.Add(property.Name); seen = null; }
                // Kinds fold left across records: a field that reads 1, 2.5, "x" goes Int64, then
                // Double, then String.
                kinds[property.Name] = CombineKinds(seen, KindOf(property.Value));
            }
        }

        // A field that was null in every sampled record has no kind of its own and falls back to
        // String.
        var columns = names.Select(name => new ColumnSchema(name, kinds[name] ?? "String")).ToList();
        // IsSingleObject is true only when the navigated value is one object, not an array holding
        // one.
        return new WebJsonInspection(columns, data.ValueKind == JsonValueKind.Object);
    }

    /// <summary>
    /// Fetches the endpoint and returns up to <paramref name="rowLimit"/> records as rows, under
    /// the columns inferred from the response.
    /// </summary>
    public async Task<DataPreviewResult> PreviewTableAsync(ConnectorConfig config, string tableName, int rowLimit)
    {
        try
        {
            using var document = await FetchAsync(config);
            var data = JsonResponsePath.Navigate(document.RootElement, config.GetProperty(ResponsePathProperty));
            var inspection = Inspect(data);
            // Inspect samples at most InferenceSampleSize records, but the preview takes up to
            // rowLimit; when rowLimit is larger, rows past the sample can hold keys that have no
            // column and are dropped.
            var records = data.ValueKind == JsonValueKind.Array
                ? data.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object).Take(rowLimit).ToList()
                : [data];

            var rows = records
                .Select(record => inspection.Columns
                    .Select(col => record.TryGetProperty(col.Name, out var v) ? ExtractValue(v) : null)
                    .ToList())
                .ToList();

            return new DataPreviewResult(inspection.Columns.ToList(), rows);
        }
        catch (Exception ex)
        {
            _debugLog.LogError("RestApiConnector", $"Preview failed: {ex.Message}", ex.ToString());
            return DataPreviewResult.Error(ex.Message);
        }
    }

    /// <summary>The full URL a config points at — the base plus the relative path, if any.</summary>
    public static string RequestUrl(ConnectorConfig config)
    {
        // With no BaseUrl the URL is empty or the bare relative path, and building the request
        // from it fails; callers that catch turn that into an error result.
        var baseUrl = config.GetProperty("BaseUrl") ?? "";
        var relativePath = config.GetProperty(RelativePathProperty);
        return string.IsNullOrWhiteSpace(relativePath)
            ? baseUrl
            : $"{baseUrl.TrimEnd('/')}/{relativePath.Trim().TrimStart('/')}";
    }

    /// <summary>GET <c>BaseUrl + RelativePath</c>, parsed as JSON — the shape the M expression reads.</summary>
    private async Task<JsonDocument> FetchAsync(ConnectorConfig config)
    {
        using var request = CreateRequest(config);
        using var response = await _httpClient.SendAsync(request);

        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"API returned {(int)response.StatusCode} {response.StatusCode} for {request.RequestUri}");

        // The response body is read whole into a string before parsing; the document returned is
        // disposed by the caller.
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>GET request with this endpoint's headers and authentication applied.</summary>
    private static HttpRequestMessage CreateRequest(ConnectorConfig config)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, RequestUrl(config));

        // TryAddWithoutValidation lets values through that the typed header parser would reject; a
        // header it still cannot add is dropped without an error.
        foreach (var (name, value) in WebSourceParameters.ParseHeaders(config.GetProperty("Headers")))
            request.Headers.TryAddWithoutValidation(name, value);

        // An unrecognised AuthType falls through every case, so the request goes out with no
        // authentication, the same as Anonymous.
        switch (config.GetProperty("AuthType") ?? "Anonymous")
        {
            case "ApiKey":
                request.Headers.TryAddWithoutValidation(
                    config.GetProperty("ApiKeyHeader") ?? "X-API-Key",
                    config.GetProperty("ApiKey") ?? "");
                break;

            case "Bearer":
                request.Headers.Authorization = new("Bearer", config.GetProperty("BearerToken") ?? "");
                break;

            case "Basic":
                // A missing username or password formats as empty text, so a missing password
                // gives "user:".
                var raw = $"{config.GetProperty("Username")}:{config.GetProperty("Password")}";
                // Basic credentials are UTF-8 encoded before Base64, so non-ASCII usernames and
                // passwords are kept intact.
                request.Headers.Authorization = new("Basic", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(raw)));
                break;
        }

        return request;
    }

    /// <summary>The M type a JSON value maps to — the same vocabulary as the other connectors' columns.</summary>
    private static string? KindOf(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => "String",
        JsonValueKind.Number => element.TryGetInt64(out _) ? "Int64" : "Double",
        JsonValueKind.True or JsonValueKind.False => "Boolean",
        JsonValueKind.Array => "Array",
        JsonValueKind.Object => "Object",
        _ => null, // null gives no type of its own
    };

    /// <summary>
    /// The one type a field reports across the records sampled. Widening (integer to decimal)
    /// keeps the numbers; a complex value against anything else is reported as an object, and
    /// any other conflict — text against number, for instance — is read as text.
    /// </summary>
    private static string? CombineKinds(string? a, string? b)
    {
        // null means "no type yet", so a null on either side never changes a type already seen.
        if (a is null) return b;
        if (b is null || a == b) return a;
        // Int64 and Double widen to Double rather than conflicting, so whole and fractional
        // numbers in one field stay numeric.
        if ((a == "Int64" && b == "Double") || (a == "Double" && b == "Int64")) return "Double";
        // Array against Object, or either against a scalar, is reported as Object.
        if ((a is "Array" or "Object") || (b is "Array" or "Object")) return "Object";
        return "String";
    }

    /// <summary>Row value kept as the CLR type the preview grid differentiates</summary>
    private static object? ExtractValue(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Number => element.TryGetInt64(out var n) ? (object)n : element.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Null => null,
        // nested objects and arrays are text, as Power Query types them
        _ => element.ToString(),
    };

    /// <summary>
    /// The named table if the connection sets one, else the last segment of the endpoint's path
    /// (GitHub <c>/repos/{owner}/{repo}/commits</c> reads as a commits table).
    /// </summary>
    private static string TableNameFor(ConnectorConfig config)
    {
        var name = config.GetProperty(TableNameProperty);
        // A configured name is trimmed, so "  Orders " becomes "Orders".
        if (!string.IsNullOrWhiteSpace(name)) return name.Trim();

        // A URL that does not parse as absolute, such as an empty BaseUrl, names the table
        // "response".
        if (!Uri.TryCreate(RequestUrl(config), UriKind.Absolute, out var uri))
            return "response";

        var path = uri.AbsolutePath.Trim('/');
        return string.IsNullOrEmpty(path) ? "response" : path.Split('/').Last();
    }
}

/// <summary>
/// The response shape found once the chosen path has been navigated: its columns — in the
/// order first seen, each with the type that shows up in the rows sampled — and whether a single
/// record comes back rather than a list.
/// </summary>
public record WebJsonInspection(IReadOnlyList<ColumnSchema> Columns, bool IsSingleObject);
