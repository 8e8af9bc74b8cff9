/*
 * Lets the user proceed with or cancel a publish after validation, or save the validation result
 * as a text report. Saving builds the report and a file name from one timestamp, hands the UTF-8
 * bytes to a native save picker, and reports success or failure through notifications.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using AldaNo.Core.Services;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components.Dialogs
{
    public partial class PublishValidationDialog
    {
        [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
        /// <summary>
        /// Defaults to an empty issue list so the dialog can render even when the parent passes no
        /// result.
        /// </summary>
        [Parameter] public PublishValidationResult Result { get; set; }
            = new PublishValidationResult(Array.Empty<SchemaIssue>(), 0, 0);
        [Parameter] public string? ModelName { get; set; }
        [Inject] private INativeDialogService NativeDialog { get; set; } = null!;
        [Inject] private DebugLogService DebugLogService { get; set; } = null!;
        [Inject] private NotificationService Notifications { get; set; } = null!;

        private void Cancel() => MudDialog?.Cancel();
        /// <summary>
        /// Closing with Ok(true), unlike Cancel, lets the caller tell proceeding apart from
        /// dismissal.
        /// </summary>
        private void Proceed() => MudDialog?.Close(DialogResult.Ok(true));

        private async Task SaveReport()
        {
            try
            {
                // One timestamp feeds both the report body and its file name, so the two always
                // match.
                var ts = DateTime.Now;
                var content = Encoding.UTF8.GetBytes(PublishValidationReport.Build(Result, ts));
                var path = await NativeDialog.ShowSaveFilePickerAsync(
                    content,
                    PublishValidationReport.FileName(ModelName, ts),
                    "Save Validation Report",
                    "*.txt");
                // A null or empty path produces no notification.
                if (!string.IsNullOrEmpty(path))
                    Notifications.Add($"Report saved to {path}", Severity.Success);
            }
            catch (Exception ex)
            {
                // The log keeps the full exception text, while the user sees only the message, and
                // the dialog stays open.
                DebugLogService.LogError("PublishValidationDialog",
                    $"Save validation report failed: {ex.Message}", ex.ToString());
                Notifications.Add($"Couldn't save the report: {ex.Message}", Severity.Error);
            }
        }
    }
}
