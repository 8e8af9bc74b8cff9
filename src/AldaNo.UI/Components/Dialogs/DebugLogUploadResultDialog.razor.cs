/*
 * Shows a reference code in a MudBlazor dialog and lets the user copy it to the browser clipboard
 * through JavaScript interop, reporting the outcome as a notification.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components.Dialogs;

public partial class DebugLogUploadResultDialog
{
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }

    [Inject] private NotificationService Notifications { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    [Parameter, EditorRequired] public string ReferenceCode { get; set; } = "";

    private async Task CopyCode()
    {
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", ReferenceCode);
            Notifications.Add("Reference code copied", Severity.Success);
        }
        catch
        {
            // Any exception from the interop call lands here, so a failed copy produces a warning
            // instead of an error.
            Notifications.Add("Couldn't copy automatically — select and copy the code manually", Severity.Warning);
        }
    }

    private void Close() => MudDialog?.Close();
}
