using AldaNo.Core.Models;

namespace AldaNo.Core.Helpers;

public static class TelemetryGate
{
    /// <summary>True once the user has turned telemetry on AND been asked for consent (either the
    /// first-launch prompt or Settings). A toggle default of on alone isn't consent.</summary>
    public static bool IsEnabled(AppSettings settings)
    {
        // The toggle alone is not enough, because being switched on with no prompt yet doesn't
        // count as consent.
        return settings.TelemetryEnabled && settings.TelemetryConsentPrompted;
    }
}
