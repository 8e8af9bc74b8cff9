using MudBlazor;
using AldaNo.Core.Helpers;
using AldaNo.UI.Components.Dialogs;

namespace AldaNo.UI.Services
{
    /// <summary>
    /// Opens the "Update references?" review for a DAX-renamable object's rename.
    /// Object-type-agnostic.
    /// </summary>
    public static class RenameReferencesPrompt
    {
        // oldName/newName: the old and new names; analysis: the propagation analysis for that rename.
        // Returns the user's choice, or null if the dialog was cancelled/dismissed.
        public static async Task<RenameReferencesDialog.Choice?> ShowAsync(
            IDialogService dialogService, string oldName, string newName,
            DaxRenamePropagator.PropagationResult analysis)
        {
            var parameters = new DialogParameters<RenameReferencesDialog>
            {
                { x => x.OldName, oldName },
                { x => x.NewName, newName },
                { x => x.Analysis, analysis }
            };
            var options = new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true };
            var dialog = await dialogService.ShowAsync<RenameReferencesDialog>("Update References?", parameters, options);
            var result = await dialog.Result;
            // A result that is not cancelled but carries no Choice is also returned as null, same
            // as a dismissal.
            return result is { Canceled: false } && result.Data is RenameReferencesDialog.Choice c ? c : null;
        }

        public static string Summary(DaxRenamePropagator.PropagationResult result)
        {
            // Example: 5 rewritten in 2 objects with 1 ambiguous gives "Updated 5 reference(s) in
            // 2 expression(s). 1 ambiguous reference(s) left unchanged."
            return $"Updated {result.TotalRewritten} reference(s) in {result.UpdatedObjects.Count} expression(s)."
                + (result.TotalSkippedAmbiguous > 0
                    ? $" {result.TotalSkippedAmbiguous} ambiguous reference(s) left unchanged."
                    : "");
        }
    }
}
