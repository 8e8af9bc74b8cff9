namespace AldaNo.Core.Services.Interfaces;

/// <summary>
/// Where task failures are reported for telemetry; the UI forwards them to its feature tracker.
/// </summary>
public interface IErrorTelemetrySink
{
    void TrackError(string feature, string message);
}
