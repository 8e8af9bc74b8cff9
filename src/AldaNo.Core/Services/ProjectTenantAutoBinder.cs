using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

/// <summary>
/// Keeps a project's tenant capture fresh across sign-in / sign-out / account switch. Subscribes to
/// <see cref="IAuthService.AuthStateChanged"/> and, if the active project has no captured tenant yet,
/// binds the current account's tenant. Opt-in by first use — nothing happens pre-auth, so pre-auth
/// projects keep their Default binding unchanged. Never overwrites an existing capture.
/// </summary>
public class ProjectTenantAutoBinder
{
    private readonly IAuthService _auth;
    private readonly ProjectService _projects;
    private readonly DebugLogService _debugLog;

    public ProjectTenantAutoBinder(IAuthService auth, ProjectService projects, DebugLogService debugLog)
    {
        _auth = auth;
        _projects = projects;
        _debugLog = debugLog;
        _auth.AuthStateChanged += OnAuthChanged;
    }

    /// <summary>
    /// Exceptions are caught here because an async void handler has no caller to observe them; an
    /// escaping exception would reach the synchronization context instead of the debug log.
    /// </summary>
    private async void OnAuthChanged()
    {
        try { await CaptureAsync(); }
        catch (Exception ex) { _debugLog.LogError(nameof(ProjectTenantAutoBinder), $"Tenant capture failed: {ex.Message}", ex.ToString()); }
    }

    /// <summary>Capture the current account's tenant onto the active project iff it has none yet. No-op when
    /// signed out, no active project, no tenant id, or the project already has a capture.</summary>
    internal async Task CaptureAsync()
    {
        if (!_auth.IsAuthenticated) return;
        var account = _auth.CurrentAccount;
        if (account is null || string.IsNullOrEmpty(account.TenantId)) return;

        var project = _projects.ActiveProject;
        if (project is null) return;

        var (tenantDomain, tenantId) = await _projects.GetProjectTenantAsync(project.Id);
        // An empty or null stored tenant id counts as "not captured", so only a blank project gets
        // bound on sign-in.
        if (!string.IsNullOrEmpty(tenantId)) return; // already captured — never overwrite

        // The domain may be null, and the tenant id is still stored with it.
        var domain = DomainFromUpn(account.Username);
        await _projects.SetProjectTenantAsync(project.Id, domain, account.TenantId);
        _debugLog.Log(nameof(ProjectTenantAutoBinder),
            $"Captured tenant {account.TenantId} ({domain ?? "no domain"}) for project {project.Id} on sign-in", null, LogLevel.Debug);
    }

    /// <summary>Derive a display domain from a UPN: "adele@contoso.com" → "contoso.com". Null when it can't.</summary>
    internal static string? DomainFromUpn(string? upn)
    {
        if (string.IsNullOrWhiteSpace(upn)) return null;
        var at = upn.LastIndexOf('@');
        return at >= 0 && at < upn.Length - 1 && upn[(at + 1)..].Trim() is { Length: > 0 } domain ? domain : null;
    }
}
