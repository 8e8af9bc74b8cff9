/*
 * Shows one profiler event's columns in a dialog, listing every column except a fixed set of
 * long-text keys as sorted key/value pairs, and copies text to the browser clipboard through
 * JavaScript interop, reporting each outcome as a notification.
 */
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components;

public partial class ProfilerEventDetailDialog : Microsoft.AspNetCore.Components.ComponentBase
{
    [Inject] private NotificationService Notifications { get; set; } = default!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Parameter, EditorRequired] public AldaNo.Core.Models.ProfilerEvent Event { get; set; } = default!;

    /// <summary>
    /// Columns with these keys are left out of ShortValues; matching is exact and case-sensitive.
    /// </summary>
    private static readonly string[] LongValueKeys =
        ["TextData", "RequestProperties", "RequestParameters", "Error", "CalculationExpression", "ApplicationContext"];

    /// <summary>
    /// Rebuilt on every access; ordinal sorting puts "Zeta" before "alpha".
    /// </summary>
    private List<KeyValuePair<string, string>> ShortValues =>
        [.. Event.Columns.Where(kv => !LongValueKeys.Contains(kv.Key)).OrderBy(kv => kv.Key, StringComparer.Ordinal)];

    private async Task CopyAsync(string text)
    {
        try
        {
            // Any exception from this call is caught below and becomes a warning instead of
            // propagating.
            await JSRuntime.InvokeVoidAsync("navigator.clipboard.writeText", text);
            Notifications.Add("Copied to clipboard", Severity.Success);
        }
        catch (Exception)
        {
            Notifications.Add("Couldn't copy to the clipboard", Severity.Warning);
        }
    }

    /// <summary>
    /// Unlike ShortValues, includes every column, one "Key: Value" line each, joined with the
    /// platform newline.
    /// </summary>
    private Task CopyAllAsync() => CopyAsync(string.Join(Environment.NewLine,
        Event.Columns.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => $"{kv.Key}: {kv.Value}")));

    private void Close() => MudDialog.Close();
}
