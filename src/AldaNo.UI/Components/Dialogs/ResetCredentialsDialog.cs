/*
 * Builds the reset confirmation directly in a render tree: a warning text, a check box bound to
 * _deleteBackups, and Cancel and Reset buttons. Each render reads the damaged backup count from
 * the credential service. That count sets the check box label and decides whether the box is
 * disabled. The check box callback writes the field, and Reset closes the cascaded dialog instance
 * with that field's value, so the caller learns the choice only through the result.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using AldaNo.Core.Connectors;

namespace AldaNo.UI.Components.Dialogs;

/// <summary>
/// Confirms a reset of every stored credential. The check box, offered only when damaged key
/// backups exist, adds their removal. Reset closes with Ok(deleteDamagedBackups); the caller
/// performs the reset.
/// </summary>
public class ResetCredentialsDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
    [Inject] private ICredentialService Credentials { get; set; } = null!;

    /// <summary>
    /// Starts false and changes only through the check box callback. It is the value Reset returns.
    /// </summary>
    private bool _deleteBackups;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With 0 backups the check box is disabled. With 1 the label reads "Also delete 1 damaged
        // key backup", and with 3 it reads "Also delete 3 damaged key backups".
        var backups = Credentials.DamagedBackups.Count;
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudText>(2);
            content.AddComponentParameter(3, "Typo", Typo.body2);
            content.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddContent(5,
                "Every saved password, key and token is forgotten, and the encryption key is replaced. " +
                "You will have to enter them again. This cannot be undone.")));
            content.CloseComponent();
            // The check box goes through the type-inference helper kept with this dialog.
            __Blazor.AldaNo.UI.Components.Dialogs.ResetCredentialsDialog.TypeInference.CreateMudCheckBox_0(
                content, 6, 7, true, 8, Color.Error, 9, backups == 0, 10, "mt-3",
                11, $"Also delete {backups} damaged key backup{(backups == 1 ? "" : "s")}",
                12, _deleteBackups, 13, EventCallback.Factory.Create<bool>(this, value => _deleteBackups = value));
        }));
        builder.AddAttribute(14, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(15);
            actions.AddComponentParameter(16, "Variant", Variant.Outlined);
            // Cancel closes with a canceled result, so the caller does no reset. The
            // null-conditional skips the call when no dialog instance cascades.
            actions.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog?.Cancel()));
            actions.AddAttribute(18, "ChildContent", (RenderFragment)(label => label.AddContent(19, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(20);
            actions.AddComponentParameter(21, "Variant", Variant.Filled);
            actions.AddComponentParameter(22, "Color", Color.Error);
            actions.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => MudDialog?.Close(DialogResult.Ok(_deleteBackups))));
            actions.AddAttribute(24, "ChildContent", (RenderFragment)(label => label.AddContent(25, "Reset")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
