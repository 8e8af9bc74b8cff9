using BelveFen.TelemetryForge.Desktop;
using AldaNo.Core.Helpers;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.UI.Services;

/// <summary>
/// Forwards task-failure messages into the
/// <see cref="IFeatureTracker.TrackError(string, string)"/> pipeline.
/// </summary>
public sealed class FeatureTrackerErrorSink : IErrorTelemetrySink
{
    private readonly IFeatureTracker _tracker;
    private readonly ISettingsService _settings;

    public FeatureTrackerErrorSink(IFeatureTracker tracker, ISettingsService settings)
    {
        _tracker = tracker;
        _settings = settings;
    }

    /// <summary>
    /// Only the message is scrubbed; the feature name reaches the tracker unchanged.
    /// </summary>
    public void TrackError(string feature, string message)
        // User-supplied values can land in the message — keep free text off the telemetry wire.
        => _tracker.TrackError(feature, TelemetrySanitizer.Scrub(message));
}
