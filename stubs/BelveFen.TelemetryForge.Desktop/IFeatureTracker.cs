// Stands in for IFeatureTracker of the maker's telemetry library BelveFen.TelemetryForge.Desktop, which
// can't be had: only the members AldaNo calls.
namespace BelveFen.TelemetryForge.Desktop;

/// <summary>
/// Records which features are used and which fail. Feature names are short fixed keys such as
/// "project-open"; error messages are scrubbed by the caller before they get here.
/// </summary>
public interface IFeatureTracker
{
    void TrackFeature(string featureName);

    void TrackError(string featureName, string message);
}
