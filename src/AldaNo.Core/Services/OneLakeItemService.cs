/*
 * Lists the Lakehouse and Warehouse items of a Fabric workspace and resolves one item's SQL
 * endpoint connection string, calling the Fabric REST API through the shared FabricRestClient.
 * ListItemsAsync reads each type's paged collection in turn and merges them into OneLakeItem
 * records. ResolveSqlEndpointAsync sends a GET for the item under one or both type collections,
 * and hands the returned JSON to ToEndpoint. ToEndpoint reads the connection string from the
 * property path for that type. The nested records map only the JSON fields this code reads.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace AldaNo.Core.Services;

public class OneLakeItemService : IOneLakeItemService
{
    private const string FabricBase = "https://api.fabric.microsoft.com/v1";

    private readonly FabricRestClient _rest;
    private readonly DebugLogService _debugLog;

    public OneLakeItemService(FabricRestClient rest, DebugLogService debugLog)
    {
        _rest = rest;
        _debugLog = debugLog;
    }

    public async Task<IReadOnlyList<OneLakeItem>> ListItemsAsync(Guid workspaceId, CancellationToken ct = default)
    {
        // Fabric has one endpoint per item type, so list each and merge.
        List<ItemDto> lakehouses = await _rest.GetPagedAsync<ItemsPage, ItemDto>(
            $"{FabricBase}/workspaces/{workspaceId}/lakehouses",
            "list lakehouses",
            p => p.Value,
            p => p.ContinuationUri,
            ct);
        List<ItemDto> warehouses = await _rest.GetPagedAsync<ItemsPage, ItemDto>(
            $"{FabricBase}/workspaces/{workspaceId}/warehouses",
            "list warehouses",
            p => p.Value,
            p => p.ContinuationUri,
            ct);

        // Each type is sorted on its own before the two are joined, so every lakehouse comes
        // before every warehouse rather than the names being interleaved.
        return ToItems(lakehouses, "Lakehouse")
            .Concat(ToItems(warehouses, "Warehouse"))
            .ToList();
    }

    public async Task<OneLakeSqlEndpoint> ResolveSqlEndpointAsync(
        Guid workspaceId, Guid itemId, string? itemType, CancellationToken ct = default)
    {
        // A known itemType is probed alone; a null or unknown itemType probes both types.
        string[] types = itemType switch
        {
            "Lakehouse" => ["Lakehouse"],
            "Warehouse" => ["Warehouse"],
            _ => ["Lakehouse", "Warehouse"]
        };

        foreach (string type in types)
        {
            // The types array only ever holds these two names, so anything other than "Lakehouse"
            // maps to the warehouses collection.
            string collection = type == "Lakehouse" ? "lakehouses" : "warehouses";
            using HttpResponseMessage response = await _rest.SendAsync(
                HttpMethod.Get,
                $"{FabricBase}/workspaces/{workspaceId}/{collection}/{itemId}",
                ct);

            // A 404 is skipped only while guessing between both types. Example: itemType is null
            // and the ID belongs to a warehouse, so the lakehouses GET returns 404 and is logged,
            // and the warehouses GET succeeds. With a single known type, the 404 goes on to
            // EnsureSuccessAsync instead. If both guesses return 404, the loop ends at the throw
            // below.
            if (response.StatusCode == HttpStatusCode.NotFound && types.Length > 1)
            {
                _debugLog.Log("OneLake", $"Item {itemId} is not a {type}; trying the next item type",
                    level: LogLevel.Debug);
                continue;
            }

            await _rest.EnsureSuccessAsync(response, $"get {type.ToLowerInvariant()}", ct);
            ItemDto item = await response.Content.ReadFromJsonAsync<ItemDto>(FabricRestClient.Json, ct)
                ?? throw new FabricRestException($"Fabric returned no details for the {type.ToLowerInvariant()}.");
            return ToEndpoint(item, type);
        }

        throw new FabricRestException(
            "No Lakehouse or Warehouse with that ID was found in the workspace. It may have been deleted, or you may not have access to it.");
    }

    /// <summary>
    /// The connection string is checked before the name. An item that lacks both gets the
    /// provisioning message, with an empty name shown in quotes.
    /// </summary>
    internal static OneLakeSqlEndpoint ToEndpoint(ItemDto item, string type)
    {
        // The SQL endpoint lives under a different property in each item type.
        string? connectionString = type == "Lakehouse"
            ? item.Properties?.SqlEndpointProperties?.ConnectionString
            : item.Properties?.ConnectionString;

        if (string.IsNullOrEmpty(connectionString))
        {
            throw new FabricRestException(
                $"The {type.ToLowerInvariant()} '{item.DisplayName}' has no SQL endpoint yet (it may still be provisioning). Try again in a few minutes.");
        }
        if (string.IsNullOrEmpty(item.DisplayName))
        {
            throw new FabricRestException($"Fabric returned the {type.ToLowerInvariant()} without a name.");
        }
        return new OneLakeSqlEndpoint(connectionString, item.DisplayName, type);
    }

    /// <summary>
    /// Items without an Id are dropped. A missing name becomes an empty string, which sorts first
    /// under the case-insensitive ordinal comparer.
    /// </summary>
    private static IEnumerable<OneLakeItem> ToItems(IEnumerable<ItemDto> items, string type) =>
        items
            .Where(i => i.Id.HasValue)
            .Select(i => new OneLakeItem(i.Id!.Value, i.DisplayName ?? "", type))
            .OrderBy(i => i.DisplayName, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// ListItemsAsync passes Value and ContinuationUri to GetPagedAsync as each page's items and
    /// its continuation link.
    /// </summary>
    internal record ItemsPage(List<ItemDto> Value, string? ContinuationUri);
    internal record ItemDto(
        [property: JsonPropertyName("id")] Guid? Id,
        [property: JsonPropertyName("displayName")] string? DisplayName,
        [property: JsonPropertyName("properties")] ItemPropertiesDto? Properties);
    internal record ItemPropertiesDto(
        [property: JsonPropertyName("connectionString")] string? ConnectionString,
        [property: JsonPropertyName("sqlEndpointProperties")] SqlEndpointDto? SqlEndpointProperties);
    internal record SqlEndpointDto(
        [property: JsonPropertyName("connectionString")] string? ConnectionString);
}
