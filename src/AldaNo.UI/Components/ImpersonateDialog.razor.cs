/*
 * Lets the user type a UPN, pre-filled from CurrentUpn, and closes the cascaded MudBlazor dialog
 * with the trimmed value, an empty string to clear, or a cancellation.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace AldaNo.UI.Components;

public partial class ImpersonateDialog
{
    private const string PersonIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 12c2.21 0 4-1.79 4-4s-1.79-4-4-4-4 1.79-4 4 1.79 4 4 4zm0 2c-2.67 0-8 1.34-8 4v2h16v-2c0-2.66-5.33-4-8-4z\"/>";

    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
    [Parameter] public string? CurrentUpn { get; set; }

    private string _upn = "";

    /// <summary>
    /// A blank CurrentUpn leaves _upn unchanged rather than wiping what was typed.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (!string.IsNullOrWhiteSpace(CurrentUpn))
            _upn = CurrentUpn!;
    }

    private void OnKeyDown(KeyboardEventArgs e)
    {
        // Enter with only whitespace typed does nothing.
        if (e.Key == "Enter" && !string.IsNullOrWhiteSpace(_upn))
            Apply();
    }

    private void Apply()
    {
        // Trimmed so stray spaces around a pasted UPN are not returned.
        MudDialog?.Close(DialogResult.Ok(_upn.Trim()));
    }

    private void Clear()
    {
        // Return an empty string so the caller can tell "stop impersonating" apart from a
        // cancelled dialog.
        MudDialog?.Close(DialogResult.Ok(""));
    }

    private void Cancel() => MudDialog?.Cancel();
}
