namespace AldaNo.Core.Models;

/// <summary>
/// Status values reported by the licensing service; Unknown is the first member and so the default
/// before any check has run.
/// </summary>
public enum LicenseStatus
{
    Unknown,
    Trial,
    Licensed,
    TrialExpired,
    TrialRegistrationFailed,
    LicenseInvalid,
    OfflineGrace,
    Beta,
    /// <summary>The licence server refuses this app version until it is updated.</summary>
    UpgradeNeeded,
    Checking = Unknown,
    RegistrationFailed = TrialRegistrationFailed
}
