namespace AldaNo.UI.Services;

/// <summary>
/// The result of an update check: <see cref="UpdateCheckResult.LatestVersion"/> is set when an update is
/// available, <see cref="UpdateCheckResult.Error"/> when the check failed.
/// </summary>
public enum UpdateCheckOutcome
{
    UpToDate,
    UpdateAvailable,
    Failed
}
