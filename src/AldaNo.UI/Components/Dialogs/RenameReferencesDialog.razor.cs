/*
 * Code-behind for a rename confirmation dialog. The caller passes the old name, the new name and a
 * preview of the propagation plan. The dialog closes with one of two choices, or is cancelled.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Helpers;

namespace AldaNo.UI.Components.Dialogs;

public partial class RenameReferencesDialog : ComponentBase
{
    /// <summary>
    /// Sent back as the dialog's Ok data, so the caller can tell the two rename paths apart.
    /// </summary>
    public enum Choice
    {
        UpdateReferences,
        RenameOnly
    }

    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; } = default!;

    /// <summary>Object renamed in the project.</summary>
    [Parameter]
    public string OldName { get; set; } = "";

    /// <summary>The new name chosen by the author.</summary>
    [Parameter]
    public string NewName { get; set; } = "";

    /// <summary>Propagation plan, from <see cref="DaxRenamePropagator.GlobalRename"/> (preview mode).</summary>
    [Parameter]
    public DaxRenamePropagator.PropagationResult Analysis { get; set; }
        = new([], 0, 0);

    private void Cancel()
    {
        // Cancelling returns no Choice, which sets it apart from both Ok results.
        MudDialog?.Cancel();
    }

    private void RenameOnly()
    {
        MudDialog?.Close(DialogResult.Ok(Choice.RenameOnly));
    }

    private void UpdateReferences()
    {
        MudDialog?.Close(DialogResult.Ok(Choice.UpdateReferences));
    }
}
