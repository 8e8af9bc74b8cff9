/*
 * Plain data holders for licensing: trial dates and usage flags, a cached result of a licence
 * validation, and the outcome of an activation attempt. On a failed activation the outcome carries
 * both a readable error message and a machine-readable code.
 */
namespace AldaNo.Core.Models;

// ── Trial State ──────────────────────────────────────────────────────────────

public class TrialInfo
{
    public string? TrialId { get; set; }
    public DateTime? TrialStart { get; set; }
    public DateTime? TrialExpiry { get; set; }
    public bool TrialUsed { get; set; }
    public bool IsOfflineTrial { get; set; }
}

// ── Cached Validation Response ───────────────────────────────────────────────

public class CachedLicenseValidation
{
    public bool Valid { get; set; }
    public string? LicenseType { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public string? SeatStatus { get; set; }
    /// <summary>
    /// Non-nullable, so an unset value is DateTime.MinValue rather than null.
    /// </summary>
    public DateTime LastChecked { get; set; }
}

// ── Activation Result ────────────────────────────────────────────────────────

public class LicenseActivationResult
{
    public bool Success { get; set; }
    public string? LicenseType { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public string? Error { get; set; }               // Human-readable message for UI
    public string? ErrorCode { get; set; }           // Machine-readable key
}
