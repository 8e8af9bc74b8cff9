/*
 * Reads SharePoint lists through Microsoft Graph. Each public operation first turns SiteUrl into a
 * Graph site id with GetSiteIdAsync, then asks Graph for lists, column definitions and items,
 * sending a bearer token from IAuthService with every request. GetTablesAsync makes one
 * TableSchema per list, with columns from GetListColumnsAsync. PreviewTableAsync finds one list by
 * display name, reuses the same column lookup, and reads each item's fields by column name.
 * TestConnectionAsync and PreviewTableAsync log failures and return them as results, while
 * GetTablesAsync lets exceptions reach its caller.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Connectors;

/// <summary>
/// SharePoint list connector using Microsoft Graph API
/// </summary>
public class SharePointConnector : IConnector
{
    private readonly ILogger<SharePointConnector> _logger;
    private readonly HttpClient _httpClient;
    private readonly IAuthService _authService;

    public SharePointConnector(
        ILogger<SharePointConnector> logger,
        HttpClient httpClient,
        IAuthService authService)
    {
        _logger = logger;
        _httpClient = httpClient;
        _authService = authService;
    }

    public string ConnectorType => "SharePoint";
    public string DisplayName => "SharePoint";
    public string Icon => "Share";
    public bool IsImplemented => true;

    /// <summary>
    /// The ".default" scope asks for the Graph permissions already granted to the app; every token
    /// request in this class uses it.
    /// </summary>
    private static readonly string[] GraphScopes = ["https://graph.microsoft.com/.default"];

    /// <summary>
    /// Sends a GET request with the access token in a Bearer Authorization header.
    /// </summary>
    private async Task<HttpResponseMessage> GetAuthorizedAsync(string url, string accessToken)
    {
        // The request is disposed once the send completes, and the response is handed back to the
        // caller.
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        return await _httpClient.SendAsync(request);
    }

    /// <summary>
    /// Only SiteUrl is required. ListName narrows GetTablesAsync to lists with that display name,
    /// and leaving it empty returns every list on the site.
    /// </summary>
    public IEnumerable<ConnectorProperty> GetProperties() =>
    [
        new ConnectorProperty("SiteUrl", "SharePoint Site URL", ConnectorPropertyType.Text, true, HelpText: "Full URL to the SharePoint site (e.g., https://contoso.sharepoint.com/sites/MySite)"),
        new ConnectorProperty("ListName", "List Name", ConnectorPropertyType.Text, false, HelpText: "Optional: specific list to connect to (leave empty to see all lists)"),
    ];

    public async Task<ConnectorTestResult> TestConnectionAsync(ConnectorConfig config)
    {
        try
        {
            // A null id comes from an empty SiteUrl or a non-success Graph reply and becomes a
            // failed result. Exceptions, such as a malformed URL or a token failure, fall to the
            // catch below.
            var siteId = await GetSiteIdAsync(config);
            if (string.IsNullOrEmpty(siteId))
                return new ConnectorTestResult(false, "Could not find SharePoint site");

            return new ConnectorTestResult(true, "Connection successful");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "SharePoint connection test failed");
            return new ConnectorTestResult(false, ex.Message, ex);
        }
    }

    public async Task<IEnumerable<TableSchema>> GetTablesAsync(ConnectorConfig config)
    {
        var tables = new List<TableSchema>();
        var siteId = await GetSiteIdAsync(config);

        // Unlike the connection test, a missing site here is thrown rather than returned as a
        // result.
        if (string.IsNullOrEmpty(siteId))
            throw new Exception("Could not find SharePoint site");

        var specificList = config.GetProperty("ListName");

        // Get lists via Graph API
        var graphToken = await _authService.GetTokenAsync(GraphScopes);
        var listsUrl = $"https://graph.microsoft.com/v1.0/sites/{siteId}/lists";
        if (!string.IsNullOrEmpty(specificList))
        {
            // Apostrophes are doubled as an OData string literal needs, and the value is then
            // percent-encoded for the query string. For example, O'Brien becomes O''Brien before
            // encoding, and "Team Tasks" becomes Team%20Tasks.
            listsUrl += $"?$filter=displayName eq '{Uri.EscapeDataString(specificList.Replace("'", "''"))}'";
        }

        var listsResponse = await GetAuthorizedAsync(listsUrl, graphToken.AccessToken);
        listsResponse.EnsureSuccessStatusCode();

        var listsJson = await listsResponse.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(listsJson);
        // The "value" array holds every list that matched, which may be none, one or several, and
        // each match becomes its own table.
        var lists = doc.RootElement.GetProperty("value");

        foreach (var list in lists.EnumerateArray())
        {
            var listName = list.GetProperty("displayName").GetString() ?? "";
            var listId = list.GetProperty("id").GetString() ?? "";

            // Get columns for this list
            var columns = await GetListColumnsAsync(siteId, listId);

            tables.Add(new TableSchema(listName, siteId, columns));
        }

        return tables;
    }

    private async Task<IEnumerable<ColumnSchema>> GetListColumnsAsync(string siteId, string listId)
    {
        var columns = new List<ColumnSchema>();
        var graphToken = await _authService.GetTokenAsync(GraphScopes);
        var columnsUrl = $"https://graph.microsoft.com/v1.0/sites/{siteId}/lists/{listId}/columns";

        var response = await GetAuthorizedAsync(columnsUrl, graphToken.AccessToken);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(json);
        var cols = doc.RootElement.GetProperty("value");

        foreach (var col in cols.EnumerateArray())
        {
            var name = col.GetProperty("name").GetString() ?? "";

            // Skip system columns
            if (name.StartsWith("_") || name == "ContentType" || name == "Attachments")
                continue;

            // Determine type based on column properties
            var dataType = "String";
            // The type comes from the facet property that the column definition carries, and the
            // first match in this order wins. A column with none of these facets, such as plain
            // text, stays String.
            if (col.TryGetProperty("number", out _))
                dataType = "Double";
            else if (col.TryGetProperty("dateTime", out _))
                dataType = "DateTime";
            else if (col.TryGetProperty("boolean", out _))
                dataType = "Boolean";
            else if (col.TryGetProperty("lookup", out _))
                dataType = "Lookup";
            else if (col.TryGetProperty("personOrGroup", out _))
                dataType = "Person";

            // The column is named by its internal name, the key that items use for their fields.
            columns.Add(new ColumnSchema(name, dataType, true));
        }

        return columns;
    }

    public async Task<DataPreviewResult> PreviewTableAsync(ConnectorConfig config, string tableName, int rowLimit)
    {
        try
        {
            var columns = new List<ColumnSchema>();
            var rows = new List<List<object?>>();
            var siteId = await GetSiteIdAsync(config);

            if (string.IsNullOrEmpty(siteId))
                return DataPreviewResult.Error("Could not find SharePoint site");

            // Get list by name
            var token = await _authService.GetTokenAsync(GraphScopes);
            // The list name is escaped the same way as in GetTablesAsync, and a null table name
            // becomes an empty filter value.
            var listUrl = $"https://graph.microsoft.com/v1.0/sites/{siteId}/lists?$filter=displayName eq '{Uri.EscapeDataString((tableName ?? "").Replace("'", "''"))}'";
            var response = await GetAuthorizedAsync(listUrl, token.AccessToken);
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync();
            using var listsDoc = JsonDocument.Parse(json);
            var lists = listsDoc.RootElement.GetProperty("value");

            // No match gives an error result. If several lists share the name, the first one
            // returned is used.
            if (lists.GetArrayLength() == 0)
                return DataPreviewResult.Error($"List '{tableName}' not found");

            var list = lists[0];
            var listId = list.GetProperty("id").GetString() ?? "";

            // Get columns
            var tableColumns = await GetListColumnsAsync(siteId, listId);
            columns.AddRange(tableColumns);

            // Get items
            var itemsUrl = $"https://graph.microsoft.com/v1.0/sites/{siteId}/lists/{listId}/items?$expand=fields&$top={rowLimit}";
            var itemsResponse = await GetAuthorizedAsync(itemsUrl, token.AccessToken);
            itemsResponse.EnsureSuccessStatusCode();

            var itemsJson = await itemsResponse.Content.ReadAsStringAsync();
            using var itemsDoc = JsonDocument.Parse(itemsJson);
            var items = itemsDoc.RootElement.GetProperty("value");

            foreach (var item in items.EnumerateArray())
            {
                var row = new List<object?>();
                var fields = item.GetProperty("fields");

                foreach (var col in columns)
                {
                    object? value = null;
                    // A field the item lacks stays null, so every row keeps the same length and
                    // order as the columns.
                    if (fields.TryGetProperty(col.Name, out var fieldValue))
                    {
                        // Every number becomes a double here, with no integer case. Nested objects
                        // and arrays come through as their JSON text.
                        value = fieldValue.ValueKind switch
                        {
                            JsonValueKind.String => fieldValue.GetString(),
                            JsonValueKind.Number => fieldValue.GetDouble(),
                            JsonValueKind.True => true,
                            JsonValueKind.False => false,
                            JsonValueKind.Null => null,
                            _ => fieldValue.ToString()
                        };
                    }
                    row.Add(value);
                }
                rows.Add(row);
            }

            return new DataPreviewResult(columns, rows);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to preview SharePoint list {ListName}", tableName);
            return DataPreviewResult.Error(ex.Message);
        }
    }

    private async Task<string?> GetSiteIdAsync(ConnectorConfig config)
    {
        var siteUrl = config.GetProperty("SiteUrl") ?? "";
        // An empty SiteUrl returns null before any token is requested.
        if (string.IsNullOrEmpty(siteUrl))
            return null;

        var graphToken = await _authService.GetTokenAsync(GraphScopes);

        // Parse site URL to get site ID
        // URL format: https://contoso.sharepoint.com/sites/siteName
        var uri = new Uri(siteUrl);
        var host = uri.Host;
        var sitePath = uri.AbsolutePath.TrimEnd('/');

        var siteInfoUrl = $"https://graph.microsoft.com/v1.0/sites/{host}:{sitePath}";
        var response = await GetAuthorizedAsync(siteInfoUrl, graphToken.AccessToken);

        // A non-success reply is not thrown. It returns null, which callers report as a site that
        // could not be found.
        if (!response.IsSuccessStatusCode)
            return null;

        var json = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(json);

        return doc.RootElement.GetProperty("id").GetString();
    }
}
