/*
 * Lists the OneLake items in a workspace, and resolves one item, given by workspace id, item id
 * and type string, to its SQL endpoint.
 */
namespace AldaNo.Core.Services;

public interface IOneLakeItemService
{
    Task<IReadOnlyList<OneLakeItem>> ListItemsAsync(Guid workspaceId, CancellationToken ct = default);
    Task<OneLakeSqlEndpoint> ResolveSqlEndpointAsync(Guid workspaceId, Guid itemId, string itemType, CancellationToken ct = default);
}
