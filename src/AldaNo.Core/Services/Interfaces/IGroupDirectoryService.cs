/*
 * Looks up groups by a search term, with the results in one GroupSearchResponse.
 */
namespace AldaNo.Core.Services.Interfaces;

public interface IGroupDirectoryService
{
    Task<GroupSearchResponse> SearchGroupsAsync(string term, CancellationToken ct = default);
}
