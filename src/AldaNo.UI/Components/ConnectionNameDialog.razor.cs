/*
 * A MudBlazor dialog body that lets the user edit a name prefilled from SuggestedName, then closes
 * with the trimmed name or cancels.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace AldaNo.UI.Components;

public partial class ConnectionNameDialog : ComponentBase
{
    [CascadingParameter] IMudDialogInstance MudDialog { get; set; } = null!;
    [Parameter] public string SuggestedName { get; set; } = "";

    private string _name = "";

    protected override void OnInitialized()
    {
        _name = SuggestedName;
    }

    private void OnKeyDown(KeyboardEventArgs e)
    {
        // Enter submits only when the name has non-whitespace text, so a blank entry like "  " is
        // ignored.
        if (e.Key == "Enter" && !string.IsNullOrWhiteSpace(_name))
        {
            Submit();
        }
    }

    private void Submit() => MudDialog.Close(DialogResult.Ok(_name.Trim()));
    private void Cancel() => MudDialog.Cancel();
}
