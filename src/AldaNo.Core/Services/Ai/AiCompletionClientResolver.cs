using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services.Ai;

/// <summary>
/// Picks the AI completion client for the provider the user chose in Settings (<see cref="AppSettings.AiProvider"/>).
/// </summary>
public class AiCompletionClientResolver
{
    private readonly IEnumerable<IAiCompletionClient> _clients;
    private readonly ISettingsService _settingsService;
    private readonly AiActivityLogService _activityLog;

    public AiCompletionClientResolver(IEnumerable<IAiCompletionClient> clients, ISettingsService settingsService, AiActivityLogService activityLog)
    {
        _clients = clients;
        _settingsService = settingsService;
        _activityLog = activityLog;
    }

    /// <summary>
    /// Base provider from settings.
    /// Role overrides may point at another configured provider.
    /// </summary>
    public AiProvider ActiveProvider => _settingsService.Settings.AiProvider;

    /// <summary>Effective provider for a task role — DAX optionally uses <see cref="AppSettings.AiDaxProvider"/>.</summary>
    public AiProvider ProviderFor(AiTaskRole role) =>
        role == AiTaskRole.Dax
            ? _settingsService.Settings.AiDaxProvider ?? _settingsService.Settings.AiProvider
            : _settingsService.Settings.AiProvider;

    /// <summary>
    /// Resolves the completion client for a task role, wrapped in <see cref="LoggingAiCompletionClient"/>
    /// so every AI call is also recorded in the AI activity log (Settings → AI Activity).
    /// </summary>
    public IAiCompletionClient? Resolve(AiTaskRole role = AiTaskRole.AnalysisDocs)
    {
        var provider = ProviderFor(role);
        // If several clients report the same provider, the first registered wins. If none matches,
        // the result is null.
        var inner = _clients.FirstOrDefault(c => c.Provider == provider);
        // Each call builds a new logging wrapper around the same inner client.
        return inner == null ? null : new LoggingAiCompletionClient(inner, _activityLog);
    }

    /// <summary>Resolves a specific provider's client (not necessarily the user's currently-selected <see cref="ActiveProvider"/>).</summary>
    public IAiCompletionClient? ResolveProvider(AiProvider provider)
    {
        var inner = _clients.FirstOrDefault(c => c.Provider == provider);
        return inner == null ? null : new LoggingAiCompletionClient(inner, _activityLog);
    }

    /// <summary>
    /// A missing client counts as not configured.
    /// </summary>
    public bool IsConfiguredFor(AiTaskRole role) => Resolve(role)?.IsConfigured == true;

    public string? NotConfiguredReasonFor(AiTaskRole role)
    {
        var client = Resolve(role);
        // The client's own reason comes first. The Settings hint is used only when no client
        // exists for the provider. A configured client yields null.
        return client?.NotConfiguredReason
               ?? (client == null ? "Choose an AI provider in Settings → AI." : null);
    }

    /// <summary>
    /// "Active" means the AnalysisDocs role. Only Dax has an override, so this always follows
    /// AiProvider.
    /// </summary>
    public bool IsActiveProviderConfigured => IsConfiguredFor(AiTaskRole.AnalysisDocs);

    public string? ActiveProviderNotConfiguredReason => NotConfiguredReasonFor(AiTaskRole.AnalysisDocs);
}
