// Stands in for the telemetry library's sending tracker (BelveFen.TelemetryForge.Desktop): the tracker the
// program registers, which sends nothing anywhere.
namespace BelveFen.TelemetryForge.Desktop;

/// <summary>
/// An <see cref="IFeatureTracker"/> that drops every event: nothing is queued, stored or sent.
/// </summary>
public sealed class NoOpFeatureTracker : IFeatureTracker
{
    public void TrackFeature(string featureName) { }

    public void TrackError(string featureName, string message) { }
}
