using BelveFen.TelemetryForge.Desktop;
using Microsoft.Extensions.DependencyInjection;

namespace AldaNo.UI.Services;

/// <summary>
/// The host's telemetry calls at start and close. Both go through the registered
/// <see cref="IFeatureTracker"/>, so the telemetry gate decides what passes.
/// </summary>
public static class TelemetryStartup
{
    /// <summary>Records one app start.</summary>
    public static void SendStartupBeacon(IServiceProvider services)
        => services.GetService<IFeatureTracker>()?.TrackFeature("app-start");

    /// <summary>
    /// The tracker in use keeps no queue (it sends nothing), so there is nothing to write out on close.
    /// </summary>
    public static Task FlushOnCloseAsync(IServiceProvider services) => Task.CompletedTask;
}
