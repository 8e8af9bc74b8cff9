namespace AldaNo.Core.Helpers;

/// <summary>
/// Helpers for building <see cref="AldaNo.Core.Services.Interfaces.AuthAccountRef"/> values.
/// </summary>
public static class AuthScope
{
    /// <summary>
    /// Build an <c>AuthAccountRef</c> scoped by tenant, optionally narrowed by home account
    /// id and UPN. Returns <c>null</c> when <paramref name="tenantId"/>,
    /// <paramref name="homeAccountId"/> and <paramref name="upn"/> are all missing.
    /// </summary>
    public static AldaNo.Core.Services.Interfaces.AuthAccountRef? ForTenant(
        string? tenantId,
        string? homeAccountId = null,
        string? upn = null)
    {
        // Whitespace-only strings count as present, because only null or empty is tested.
        if (string.IsNullOrEmpty(tenantId) && string.IsNullOrEmpty(homeAccountId) && string.IsNullOrEmpty(upn))
            return null;
        // Values pass through as given, so a reference may lack a tenant when only homeAccountId
        // or upn is supplied.
        return new AldaNo.Core.Services.Interfaces.AuthAccountRef(
            HomeAccountId: homeAccountId,
            TenantId: tenantId,
            Upn: upn);
    }
}
