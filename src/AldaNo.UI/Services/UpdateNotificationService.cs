using System.Net.Http.Json;
using AldaNo.Core.Services;

namespace AldaNo.UI.Services;

/// <summary>
/// Checks the latest-version endpoint once at startup. If a newer release is
/// available, exposes LatestVersion and raises Changed so the title bar can show a Download link.
/// </summary>
public sealed class UpdateNotificationService
{
    private const string LatestVersionUrl = "https://www.updates.example/api/latest-version";
    public const string DownloadsUrl = "https://www.updates.example/downloads";

    private readonly DebugLogService _log;
    private bool _checkStarted;

    public UpdateNotificationService(DebugLogService log)
    {
        _log = log;
    }

    /// <summary>True once a newer release has been detected than the running version.</summary>
    public bool UpdateAvailable { get; private set; }

    /// <summary>Detected latest version (e.g. "1.0.671"), or null when no update was found.</summary>
    public string? LatestVersion { get; private set; }

    /// <summary>Raised when the update status flips so components can re-render.</summary>
    public event Action? Changed;

    /// <summary>
    /// Fire-and-forget startup probe. Safe to call multiple times — only runs once. Never throws:
    /// any network/parse failure is logged and silently swallowed.
    /// </summary>
    public async Task CheckAsync()
    {
        if (_checkStarted) return;
        // This is set before the first await, so a call made while the probe is running returns at
        // once. A failed check is never retried.
        _checkStarted = true;

        try
        {
            // The ten-second timeout bounds how long a stalled endpoint can keep the probe alive.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var response = await http.GetFromJsonAsync<LatestVersionResponse>(LatestVersionUrl);
            var latest = response?.Version;
            // A missing or blank version leaves UpdateAvailable false and raises no event.
            if (string.IsNullOrWhiteSpace(latest)) return;

            if (IsNewerVersion(latest, AppVersion.Get()))
            {
                UpdateAvailable = true;
                LatestVersion = latest;
                _log.Log("Update", $"Update available: {latest} (current {AppVersion.Get()})", null, LogLevel.Debug);
                Changed?.Invoke();
            }
        }
        catch (Exception ex)
        {
            _log.Log("Update", "Update check failed: " + ex.Message, ex.ToString(), LogLevel.Debug);
        }
    }

    /// <summary>
    /// Returns true when <paramref name="latest"/> is a higher version than <paramref name="current"/>.
    /// Prerelease suffixes (e.g. "1.0.672-beta.1") are stripped before comparison; if the numeric
    /// portion is not higher, no update is reported so beta-channel users keep their build unless
    /// latest truly supersedes it.
    /// </summary>
    public static bool IsNewerVersion(string latest, string current)
    {
        // If either string fails to parse, for example "latest" or a lone "1", no update is
        // reported. Equal numbers also give false: "1.0.672" against "1.0.672-beta.1" compares
        // 1.0.672 with 1.0.672.
        if (!Version.TryParse(StripPrerelease(latest), out var latestV)) return false;
        if (!Version.TryParse(StripPrerelease(current), out var currentV)) return false;
        return latestV > currentV;
    }

    private static string StripPrerelease(string v)
    {
        // A null or blank value is returned unchanged, so the TryParse calls fail and no update is
        // reported.
        if (string.IsNullOrWhiteSpace(v)) return v;
        // Build metadata after '+' is dropped too, so "2.1.0+abc" becomes "2.1.0".
        var idx = v.IndexOfAny(new[] { '-', '+' });
        return idx < 0 ? v : v[..idx];
    }

    private sealed class LatestVersionResponse
    {
        public string? Version { get; set; }
    }
}
