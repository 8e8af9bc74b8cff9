namespace AldaNo.Core.Models;

/// <summary>
/// Result of a lightweight model reachability probe.
/// </summary>
/// <param name="IsReachable">True if the model can be found using the configured credentials.</param>
/// <param name="DurationMs">Elapsed time of the probe in milliseconds.</param>
/// <param name="Error">Error message if unreachable (null on success).</param>
public record ModelPingResult(
    bool IsReachable,
    long DurationMs,
    string? Error);
