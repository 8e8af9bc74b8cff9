/*
 * Renders a MudBlazor dialog that asks whether to save unsaved changes to the model named by
 * ModelName, building its render tree by hand instead of from markup. Each of the three buttons
 * calls a handler that acts on the cascaded dialog instance. Cancel cancels the dialog, while
 * Discard and Save close it with an Ok result whose data is the string "Discard" or "Save".
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace AldaNo.UI.Components;

/// <summary>
/// "Unsaved changes in <name>. Save before closing?"
/// with Save / Discard / Cancel.
/// Result string: "Save" | "Discard"; Cancel cancels the dialog.
/// </summary>
public class CloseModelDialog : ComponentBase
{
    [Parameter] public string ModelName { get; set; } = "";
    /// <summary>
    /// MudBlazor cascades this instance only when the component is shown as a dialog. Outside a
    /// dialog it is null, and the handlers then do nothing because of the null-conditional calls.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are literals fixed per source position so Blazor's diff can match
        // frames between renders. Computing them or giving two calls the same number would break
        // that matching.
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudText>(2);
            content.AddAttribute(3, "ChildContent", (RenderFragment)(text =>
            {
                text.AddMarkupContent(4, "\r\n            Unsaved changes in ");
                text.OpenElement(5, "strong");
                // AddContent writes ModelName as encoded text, unlike the neighbouring
                // AddMarkupContent calls, so a name containing tags shows literally.
                text.AddContent(6, ModelName);
                text.CloseElement();
                text.AddMarkupContent(7, ". Save before closing?\r\n        ");
            }));
            content.CloseComponent();
        }));
        // Buttons render in the order Cancel, Discard, Save, and Save is the only Filled one.
        builder.AddAttribute(8, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(9);
            actions.AddComponentParameter(10, "Variant", Variant.Outlined);
            actions.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(12, "ChildContent", (RenderFragment)(label => label.AddContent(13, "Cancel")));
            actions.CloseComponent();
            actions.AddMarkupContent(14, "\r\n        ");

            actions.OpenComponent<MudButton>(15);
            actions.AddComponentParameter(16, "Variant", Variant.Outlined);
            actions.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Discard));
            actions.AddComponentParameter(18, "Color", Color.Warning);
            actions.AddAttribute(19, "ChildContent", (RenderFragment)(label => label.AddContent(20, "Discard")));
            actions.CloseComponent();
            actions.AddMarkupContent(21, "\r\n        ");

            actions.OpenComponent<MudButton>(22);
            actions.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            actions.AddComponentParameter(24, "Color", Color.Primary);
            actions.AddComponentParameter(25, "Variant", Variant.Filled);
            actions.AddAttribute(26, "ChildContent", (RenderFragment)(label => label.AddContent(27, "Save")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// This gives a canceled result with no string, so callers must check for cancellation before
    /// reading the data.
    /// </summary>
    private void Cancel() => MudDialog?.Cancel();

    /// <summary>
    /// Discard and Save both give Ok results, and only the data string tells them apart.
    /// </summary>
    private void Discard() => MudDialog?.Close(MudBlazor.DialogResult.Ok("Discard"));

    private void Save() => MudDialog?.Close(MudBlazor.DialogResult.Ok("Save"));
}
