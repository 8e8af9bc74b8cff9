/*
 * Code-behind for a dialog that shows a progress message, defaulting to "Working…", inside a
 * MudBlazor dialog.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace AldaNo.UI.Components.Dialogs;

public partial class RefreshSchemaProgressDialog : ComponentBase
{
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; } = default!;

    [Parameter]
    public string Message { get; set; } = "Working…";
}
