using AldaNo.Core.Models;

namespace AldaNo.Core.Services.Interfaces;

/// <summary>
/// License state plus activation; StatusChanged fires when Status changes.
/// </summary>
public interface ILicensingService
{
    /// <summary>
    /// Unknown until the first check runs.
    /// </summary>
    LicenseStatus Status { get; }
    /// <summary>
    /// Status shown as text for the UI.
    /// </summary>
    string StatusDisplay { get; }
    /// <summary>
    /// False means features are locked in the current status.
    /// </summary>
    bool IsAppUsable { get; }

    /// <summary>True on the first-ever app open.</summary>
    bool IsFirstLaunch { get; }

    /// <summary>
    /// True once a sign-in has been completed.
    /// </summary>
    bool IsSignedIn { get; }
    /// <summary>
    /// Hash of the machine fingerprint; null until it has been computed.
    /// </summary>
    string? FingerprintHash { get; }
    /// <summary>
    /// Raised whenever Status changes.
    /// </summary>
    event Action StatusChanged;
    /// <summary>
    /// Loads the stored license state before any network call.
    /// </summary>
    void InitializeFromCache();

    /// <summary>Best-effort status refresh.</summary>
    Task RefreshAsync(CancellationToken cancellationToken = default);

    /// <summary>Runs the startup status check.</summary>
    Task InitializeAsync();

    /// <summary>
    /// Activates with a license key and reports success or failure in the result.
    /// </summary>
    Task<LicenseActivationResult> ActivateLicenseAsync(string licenseKey);
    /// <summary>
    /// clerkJwt is the token returned by IClerkAuthService.ShowSignInAsync.
    /// </summary>
    Task<LicenseActivationResult> SignInAndActivateAsync(string clerkJwt);
    /// <summary>
    /// Returns true if the license was refreshed.
    /// </summary>
    Task<bool> RefreshLicenseAsync();
    /// <summary>
    /// Releases this machine's activation.
    /// </summary>
    Task DeactivateLicenseAsync();
    /// <summary>
    /// Used after TrialRegistrationFailed to try again.
    /// </summary>
    Task RetryTrialRegistrationAsync();

    /// <summary>Records that the first-launch step is complete.</summary>
    void CompleteFirstLaunch();
}
