namespace AldaNo.Core.Services;

/// <summary>
/// Lightweight holder for the active project's captured tenant so non-async code paths (Power BI
/// resolution, TestConnection) can read it without a DB round-trip. Refreshed by
/// <c>ShellViewModel.RefreshProjectTenantContextAsync</c> whenever the active project changes,
/// and via <c>ProjectService.ActiveProjectTenantChanged</c> when a capture lands.
/// Tenant comparison is case-insensitive per fabric's pattern (<c>IsProjectTenantMatch</c>).
/// </summary>
public class ProjectTenantContext
{
    /// <summary>Tenant domain string ("contoso.com"). Null if never captured.</summary>
    public string? TenantDomain { get; private set; }

    /// <summary>Tenant ID (Entra object id). Null if never captured.</summary>
    public string? TenantId { get; private set; }

    /// <summary>
    /// Both fields are replaced together, so a null argument clears that field rather than keeping
    /// the previous value.
    /// </summary>
    public void Set(string? tenantDomain, string? tenantId)
    {
        TenantDomain = tenantDomain;
        TenantId = tenantId;
    }

    /// <summary>
    /// Resets both values to the never-captured state, as when no project is active.
    /// </summary>
    public void Clear()
    {
        TenantDomain = null;
        TenantId = null;
    }
}
