using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.UI.Components.Dialogs;

/// <summary>
/// The one-time telemetry question. Either answer records that the user was asked
/// (<c>TelemetryConsentPrompted</c>) together with the choice (<c>TelemetryEnabled</c>), saves the
/// settings and closes with the choice.
/// </summary>
public partial class TelemetryConsentDialog
{
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }

    [Inject] private ISettingsService SettingsService { get; set; } = null!;

    private async Task AnswerAsync(bool allow)
    {
        SettingsService.Settings.TelemetryEnabled = allow;
        SettingsService.Settings.TelemetryConsentPrompted = true;
        await SettingsService.SaveAsync();
        MudDialog?.Close(DialogResult.Ok(allow));
    }
}
