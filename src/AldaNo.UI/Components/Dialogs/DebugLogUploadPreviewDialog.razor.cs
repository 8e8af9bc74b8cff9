/*
 * Backs a preview dialog whose Cancel and Upload buttons only close the dialog instance, with
 * Upload returning an Ok(true) result for the opener to act on. SaveNameList turns the name list
 * that DebugLogAnonymizer formats from Log into UTF-8 bytes and hands them to the native save
 * picker under a timestamped default file name.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using AldaNo.Core.Helpers;
using AldaNo.Core.Services;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components.Dialogs;

/// <summary>
/// Shows the exact anonymized text the Desktop will send, before anything leaves the machine. Opening
/// this dialog uploads nothing -- the user has to click Upload. The original log is never sent.
/// </summary>
public partial class DebugLogUploadPreviewDialog
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; }

    /// <summary>
    /// Defaults to an empty log, so Log is never null when the opener passes none.
    /// </summary>
    [Parameter, EditorRequired] public AnonymizedLog Log { get; set; } = new("", Array.Empty<System.Collections.Generic.KeyValuePair<string, string>>());

    [Inject] private INativeDialogService NativeDialog { get; set; } = null!;
    [Inject] private DebugLogService DebugLogService { get; set; } = null!;
    [Inject] private NotificationService Notifications { get; set; } = null!;

    private void Cancel() => MudDialog?.Cancel();

    private void Upload() => MudDialog?.Close(DialogResult.Ok(true));

    private async Task SaveNameList()
    {
        try
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(DebugLogAnonymizer.FormatNameList(Log));
            var savedPath = await NativeDialog.ShowSaveFilePickerAsync(
                bytes,
                $"debug-log-names-{DateTime.Now:yyyyMMdd-HHmmss}.txt",
                "Save Name List",
                "*.txt");
            // A null or empty path is treated as a cancelled picker and shows no message.
            if (!string.IsNullOrEmpty(savedPath))
                Notifications.Add($"Name list saved to {savedPath}", Severity.Success);
        }
        catch (Exception ex)
        {
            // A failure is logged with the full exception and shown to the user, and the dialog
            // stays open.
            DebugLogService.LogError("DebugLogUploadPreview", $"Save name list failed: {ex.Message}", ex.ToString());
            Notifications.Add($"Couldn't save the name list: {ex.Message}", Severity.Error);
        }
    }
}
