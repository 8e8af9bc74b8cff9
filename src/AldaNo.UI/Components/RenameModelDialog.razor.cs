/*
 * Shows a MudBlazor rename dialog built directly in code. It has a help line, a name field bound
 * to `_name`, and Cancel and Rename buttons. The field starts with the current name. Every
 * keystroke updates `_name` and re-renders, which recomputes the validation message and whether
 * Rename is enabled. Confirming closes the dialog with the trimmed name as its result, and
 * cancelling closes it with no result.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using AldaNo.Core.Services;

namespace AldaNo.UI.Components;

/// <summary>
/// Dialog for renaming an open model — its folder on disk (and the project
/// file inside), not the Model.bim itself. Returns the new name when confirmed.
/// </summary>
public class RenameModelDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the hosting dialog. Submit and Cancel dereference it with `!`, so they assume it
    /// is present.
    /// </summary>
    [CascadingParameter]
    private IMudDialogInstance? MudDialog { get; set; }

    /// <summary>The model's current name, used to pre-fill and to detect "unchanged".</summary>
    [Parameter]
    public string CurrentName { get; set; } = "";

    /// <summary>
    /// Holds the text exactly as typed, untrimmed. It is trimmed only when compared with
    /// `CurrentName` and when submitted.
    /// </summary>
    private string _name = "";

    /// <summary>Validation message for the current name, or null when it's usable.</summary>
    private string? _error => string.IsNullOrWhiteSpace(_name)
        ? null
        : ModelRenameService.ValidateName(_name);

    /// <summary>
    /// Blank input gets no error message from `_error`, so it is rejected here instead. The
    /// comparison trims only `_name` and ignores case. For example, if `CurrentName` is "Sales",
    /// typing " sales " trims to "sales", counts as unchanged, and keeps Rename disabled.
    /// </summary>
    private bool CanSubmit => !string.IsNullOrWhiteSpace(_name)
                              && _error == null
                              && !string.Equals(_name.Trim(), CurrentName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The sequence numbers are literal constants, so the renderer can match each frame across
    /// re-renders and diff them in place.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(2);
            title.AddComponentParameter(3, "Typo", Typo.h6);
            title.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddContent(5, "Rename Model")));
            title.CloseComponent();
        }));
        builder.AddAttribute(6, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudText>(7);
            content.AddComponentParameter(8, "Typo", Typo.body2);
            content.AddComponentParameter(9, "Color", Color.Secondary);
            content.AddComponentParameter(10, "Class", "mb-3");
            content.AddAttribute(11, "ChildContent", (RenderFragment)(text =>
            {
                text.AddMarkupContent(12, "Renames the model's folder (and its project file) — the ");
                text.AddMarkupContent(13, "<code>Model.bim</code> file itself is left alone.");
            }));
            content.CloseComponent();

            content.OpenComponent<MudTextField<string>>(15);
            content.AddComponentParameter(16, "Label", "Name");
            content.AddComponentParameter(17, "Variant", Variant.Outlined);
            content.AddComponentParameter(18, "Margin", Margin.Dense);
            content.AddComponentParameter(19, "AutoFocus", true);
            // Raises `ValueChanged` on every keystroke rather than on blur. This lets the error
            // text and the Rename button's state follow the typing.
            content.AddComponentParameter(20, "Immediate", true);
            // An empty field shows no error, even though Rename stays disabled for it.
            content.AddComponentParameter(21, "Error", _error != null);
            content.AddComponentParameter(22, "ErrorText", _error);
            content.AddComponentParameter(23, "OnKeyDown",
                EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
            content.AddComponentParameter(24, "Value", _name);
            content.AddComponentParameter(25, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => _name = value));
            content.CloseComponent();
        }));
        builder.AddAttribute(26, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(27);
            actions.AddComponentParameter(28, "Variant", Variant.Outlined);
            actions.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(30, "ChildContent", (RenderFragment)(text => text.AddContent(31, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(33);
            actions.AddComponentParameter(34, "Color", Color.Primary);
            actions.AddComponentParameter(35, "Variant", Variant.Filled);
            actions.AddComponentParameter(36, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
            // Recomputed on each render from the latest `_name`.
            actions.AddComponentParameter(37, "Disabled", !CanSubmit);
            actions.AddAttribute(38, "ChildContent", (RenderFragment)(text => text.AddContent(39, "Rename")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // `OnInitialized` runs once, so the pre-filled name is not overwritten by later parameter
        // updates while the user types.
        _name = CurrentName;
    }

    private void OnKeyDown(KeyboardEventArgs e)
    {
        // Repeats the `CanSubmit` check because the Enter key bypasses the disabled Rename button.
        if (e.Key == "Enter" && CanSubmit) Submit();
    }

    private void Submit()
    {
        MudDialog!.Close(DialogResult.Ok(_name.Trim()));
    }

    private void Cancel()
    {
        MudDialog!.Cancel();
    }
}
