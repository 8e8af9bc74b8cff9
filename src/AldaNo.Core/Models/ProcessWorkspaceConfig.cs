using System.Text.Json.Serialization;
using AldaNo.Core.Services;

namespace AldaNo.Core.Models;

/// <summary>
/// Configuration for a DAX Studio-style processing workspace.
/// Stores connection details and authentication mode.
/// </summary>
public class ProcessWorkspaceConfig
{
    /// <summary>
    /// Unique identifier for this workspace configuration.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Display name for this workspace (e.g., "Production", "Development").
    /// </summary>
    public string Name { get; set; } = "Default";

    /// <summary>
    /// Type of workspace target.
    /// </summary>
    public WorkspaceType WorkspaceType { get; set; } = WorkspaceType.Fabric;

    /// <summary>
    /// Full XMLA URL
    /// </summary>
    public string ServerUrl { get; set; } = "";

    /// <summary>
    /// Authentication mode for connecting to the workspace.
    /// </summary>
    public ProcessWorkspaceAuthType AuthType { get; set; }

    /// <summary>
    /// Entra tenant ID (for ServicePrincipal and InteractiveMsal modes).
    /// </summary>
    public string? TenantId { get; set; }

    /// <summary>
    /// Service principal client ID (for ServicePrincipal and InteractiveMsal modes).
    /// </summary>
    public string? ClientId { get; set; }

    /// <summary>
    /// Key for stored credentials.
    /// </summary>
    public string? CredentialKey { get; set; }

    /// <summary>
    /// Whether to automatically clean up deployed preview models when the workspace is closed.
    /// </summary>
    public bool AutoCleanupOnClose { get; set; } = true;

    /// <summary>
    /// Suffix for deployed preview models.
    /// Uses a sanitized username, or a short machine fingerprint as fallback.
    /// </summary>
    [JsonIgnore] // Computed at runtime
    public string DeployedModelSuffix => GetUserSuffix();

    /// <summary>
    /// Gets a user-safe suffix for deployed model names.
    /// </summary>
    private static string GetUserSuffix()
    {
        // This is read on every access to DeployedModelSuffix and never stored, so the suffix
        // follows whoever runs the process, not the saved configuration.
        var system = Environment.UserName;
        if (!string.IsNullOrEmpty(system))
        {
            // Sanitize username: only alphanumeric and underscore
            var sanitized = new string(system.Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
            // Without this check a name of only symbols would give a bare "_" suffix. For example,
            // "j.doe" becomes "_jdoe". IsLetterOrDigit also keeps non-ASCII letters, so accented
            // names keep those characters.
            if (sanitized.Length > 0)
                return $"_{sanitized}";
        }
        
        // Fallback to machine fingerprint if username is empty or just symbols
        var fingerprint = MachineFingerprint.GetFingerprintHash();
        // The range needs a fingerprint of at least 8 characters, or slicing throws. The suffix is
        // then an underscore plus those first 8 characters.
        return $"_{fingerprint[..8]}";
    }
}
