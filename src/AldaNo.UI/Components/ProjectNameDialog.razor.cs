/*
 * Dialog for entering a name: it starts with the suggested name, and on confirm it closes with the
 * trimmed name as its Ok result.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace AldaNo.UI.Components
{
    public partial class ProjectNameDialog : ComponentBase
    {
        [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

        [Parameter] public string Folder { get; set; } = "";
        [Parameter] public string SuggestedName { get; set; } = "";

        private string _name = "";

        /// <summary>
        /// Copied only once, so a later change to SuggestedName won't overwrite what the user
        /// typed.
        /// </summary>
        protected override void OnInitialized() => _name = SuggestedName;

        private void Cancel() => MudDialog?.Cancel();

        private void Confirm()
        {
            // Empty or whitespace-only input leaves the dialog open.
            if (string.IsNullOrWhiteSpace(_name)) return;
            MudDialog?.Close(DialogResult.Ok(_name.Trim()));
        }
    }
}
