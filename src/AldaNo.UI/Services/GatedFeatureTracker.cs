using BelveFen.TelemetryForge.Desktop;
using AldaNo.Core.Helpers;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.UI.Services;

/// <summary>
/// Telemetry gate consulted on every tracked event rather than at registration time: the
/// telemetry opt-out and consent settings are read when the event fires, so an opt-out
/// mid-session stops telemetry immediately — nothing queues in between.
/// </summary>
public sealed class GatedFeatureTracker : IFeatureTracker
{
    private readonly IFeatureTracker _inner;
    private readonly ISettingsService _settings;
    private readonly ILicensingService _licensing;

    public GatedFeatureTracker(IFeatureTracker inner, ISettingsService settings, ILicensingService licensing)
    {
        _inner = inner;
        _settings = settings;
        _licensing = licensing;
    }

    /// <summary>
    /// The gate is re-read on every call and never cached, so a change to either setting applies
    /// from the very next event.
    /// </summary>
    private bool Enabled => TelemetryGate.IsEnabled(_settings.Settings);

    public void TrackFeature(string featureName)
    {
        // Events raised while disabled are dropped, not buffered, so re-enabling never replays
        // them.
        if (Enabled) _inner.TrackFeature(featureName);
    }

    public void TrackError(string featureName, string message)
    {
        // Errors pass through the same gate as feature events.
        if (Enabled) _inner.TrackError(featureName, message);
    }
}
