/*
 * Code-behind for a MudBlazor dialog that lets the user pick a ProcessingMode, starting at Full,
 * then closes the cascaded dialog with that mode as an Ok result, or cancels it with no result.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Models;

namespace AldaNo.UI.Components;

public partial class ProcessingModeDialog
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter] public string Title { get; set; } = "Process Tables";
    [Parameter] public string Description { get; set; } = "Select the processing mode for the tables.";

    private ProcessingMode _selectedMode = ProcessingMode.Full;

    private void Cancel()
    {
        MudDialog.Cancel();
    }

    private void Submit()
    {
        MudDialog.Close(DialogResult.Ok(_selectedMode));
    }

    /// <summary>
    /// Adds the "selected" class only for the option matching the current choice, so exactly one
    /// option is highlighted.
    /// </summary>
    private string GetModeOptionClass(ProcessingMode mode)
    {
        if (_selectedMode != mode)
        {
            return "mode-option";
        }

        return "mode-option selected";
    }
}
