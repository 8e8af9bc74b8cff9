using Microsoft.AspNetCore.Components;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.UI.Components;

/// <summary>
/// The first-launch welcome, shown instead of the workspace while
/// <see cref="ILicensingService.IsFirstLaunch"/> holds. Both buttons hand the choice back to the
/// layout, which completes the first launch.
/// </summary>
public partial class WelcomeTrialOverlay : ComponentBase
{
    [Inject] private ILicensingService LicensingService { get; set; } = null!;

    /// <summary>Raised by "Get Started": go on to the workspace.</summary>
    [Parameter] public EventCallback OnContinue { get; set; }

    /// <summary>Raised by "I have a license key": go to the License settings.</summary>
    [Parameter] public EventCallback OnOpenLicense { get; set; }
}
