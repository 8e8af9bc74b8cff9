/*
 * Resolves a domain name to a tenant discovery result, with cancellation support.
 */
namespace AldaNo.Core.Services.Interfaces;

public interface ITenantDiscoveryService
{
    Task<TenantDiscoveryResult> ResolveAsync(
        string domain,
        CancellationToken ct = default);
}
