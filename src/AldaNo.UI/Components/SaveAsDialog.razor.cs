/*
 * Shows a dialog where the user picks a save path and a model format, then closes it with a
 * SaveAsResult that holds both. OnInitialized seeds the private _path and _format fields from the
 * parameters. After that, the text field, the format select and the Browse button write into those
 * fields. Each render reads them back to choose the placeholder, the hint text, the Browse icon
 * and whether Save is enabled. Cancel and Save both act through the cascaded dialog instance.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using AldaNo.Core.Models;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components;

public class SaveAsDialog : ComponentBase
{
    /// <summary>
    /// SVG path markup passed to MudButton's StartIcon: the file shape is used for BIM and the
    /// folder shape for TMDL.
    /// </summary>
    private const string FileIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 2c-1.1 0-1.99.9-1.99 2L4 20c0 1.1.89 2 1.99 2H18c1.1 0 2-.9 2-2V8l-6-6H6zm7 7V3.5L18.5 9H13z\"/>";
    private const string FolderIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M10 4H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2h-8l-2-2z\"/>";

    /// <summary>
    /// Working state for the dialog, replaced in OnInitialized; later changes to the parameters are
    /// not copied into these fields.
    /// </summary>
    private string _path = "";
    private ModelFormat _format = ModelFormat.Tmdl;
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
    [Parameter] public string CurrentName { get; set; } = "";
    [Parameter] public ModelFormat CurrentFormat { get; set; } = ModelFormat.Tmdl;
    [Parameter] public string? DefaultPath { get; set; }
    [Inject] private INativeDialogService NativeDialogs { get; set; } = null!;

    /// <summary>
    /// The literal sequence numbers let Blazor match frames between renders, so each must stay tied
    /// to its own source position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content => {
            content.OpenElement(2, "div");
            content.AddAttribute(3, "class", "d-flex align-center gap-2 mb-4");

            content.OpenComponent<MudTextField<string>>(4);
            content.AddComponentParameter(5, "Label", "Save Path");
            content.AddComponentParameter(6, "Placeholder", GetPlaceholder());
            content.AddComponentParameter(7, "AutoFocus", true);
            content.AddComponentParameter(8, "Immediate", true);
            content.AddComponentParameter(9, "Class", "flex-1");
            content.AddComponentParameter(10, "Value", _path);
            // With Immediate set, each keystroke writes _path and triggers a re-render, which
            // re-evaluates the Save button's Disabled state while the user types.
            content.AddComponentParameter(11, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => _path = value));
            content.CloseComponent();

            // The Browse button is only rendered when the injected native dialog service is
            // non-null.
            if (NativeDialogs != null) {
                content.OpenComponent<MudButton>(12);
                content.AddComponentParameter(13, "Variant", Variant.Outlined);
                content.AddComponentParameter(14, "Size", Size.Small);
                // The icon follows the current format, so switching the select re-renders the
                // button with the other icon.
                content.AddComponentParameter(15, "StartIcon", _format == ModelFormat.Bim ? FileIcon : FolderIcon);
                content.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, BrowseAsync));
                content.AddComponentParameter(17, "Class", "flex-shrink-0");
                content.AddComponentParameter(18, "Style", "height:40px;margin-top:4px;");
                content.AddAttribute(19, "ChildContent", (RenderFragment)(button => {
                    button.AddContent(20, "Browse…");
                }));
                content.CloseComponent();
            }

            content.CloseElement();

            content.OpenComponent<MudSelect<ModelFormat>>(22);
            content.AddComponentParameter(23, "Label", "Format");
            content.AddComponentParameter(24, "Class", "mb-2");
            content.AddComponentParameter(25, "Value", _format);
            content.AddComponentParameter(26, "ValueChanged",
                EventCallback.Factory.Create<ModelFormat>(this, value => _format = value));
            content.AddAttribute(27, "ChildContent", (RenderFragment)(items => {
                items.OpenComponent<MudSelectItem<ModelFormat>>(28);
                items.AddComponentParameter(29, "Value", ModelFormat.Tmdl);
                items.AddAttribute(30, "ChildContent", (RenderFragment)(item => {
                    item.AddContent(31, "TMDL (Folder)");
                }));
                items.CloseComponent();

                items.OpenComponent<MudSelectItem<ModelFormat>>(33);
                items.AddComponentParameter(34, "Value", ModelFormat.Bim);
                items.AddAttribute(35, "ChildContent", (RenderFragment)(item => {
                    item.AddContent(36, "BIM (Single File)");
                }));
                items.CloseComponent();
            }));
            content.CloseComponent();

            content.OpenComponent<MudText>(38);
            content.AddComponentParameter(39, "Typo", Typo.caption);
            content.AddComponentParameter(40, "Color", Color.Secondary);
            content.AddComponentParameter(41, "Class", "mt-2");
            content.AddAttribute(42, "ChildContent", (RenderFragment)(text => {
                text.AddContent(43, GetFormatHint());
            }));
            content.CloseComponent();
        }));
        builder.AddAttribute(44, "DialogActions", (RenderFragment)(actions => {
            actions.OpenComponent<MudButton>(45);
            actions.AddComponentParameter(46, "Variant", Variant.Outlined);
            actions.AddComponentParameter(47, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(48, "ChildContent", (RenderFragment)(button => {
                button.AddContent(49, "Cancel");
            }));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(51);
            actions.AddComponentParameter(52, "Color", Color.Primary);
            actions.AddComponentParameter(53, "Variant", Variant.Filled);
            actions.AddComponentParameter(54, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            // A path that is empty or only whitespace, such as "  ", keeps Save disabled; Save
            // itself does not check the path again.
            actions.AddComponentParameter(55, "Disabled", string.IsNullOrWhiteSpace(_path));
            actions.AddAttribute(56, "ChildContent", (RenderFragment)(button => {
                button.AddContent(57, "Save");
            }));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// A non-blank DefaultPath wins and is used as given. Otherwise the name is used, and BIM adds
    /// an extension. Example: CurrentName "Sales" with Bim gives "Sales.bim", and with Tmdl gives
    /// "Sales".
    /// </summary>
    protected override void OnInitialized() {
        _format = CurrentFormat;
        _path = !string.IsNullOrWhiteSpace(DefaultPath)
            ? DefaultPath
            : CurrentFormat == ModelFormat.Bim
                ? CurrentName + ".bim"
                : CurrentName;
    }

    private string GetPlaceholder() {
        return _format == ModelFormat.Bim
            ? "/path/to/model.bim"
            : "/path/to/model-folder";
    }

    private string GetFormatHint() {
        return _format == ModelFormat.Bim
            ? "BIM format saves the model as a single JSON file."
            : "TMDL format saves the model as a folder with separate files for each object.";
    }

    /// <summary>
    /// For BIM a file picker filtered to *.bim is opened, and for TMDL a folder picker. A null or
    /// empty result leaves _path unchanged.
    /// </summary>
    private async Task BrowseAsync() {
        string? result;
        if (_format == ModelFormat.Bim) {
            result = await NativeDialogs.ShowFilePickerAsync("Select Save Location", "*.bim");
        }
        else {
            result = await NativeDialogs.ShowFolderPickerAsync("Select Save Folder");
        }

        if (!string.IsNullOrEmpty(result)) {
            _path = result;
            // Requests a re-render so the text field and the Save button reflect the picked path.
            StateHasChanged();
        }
    }

    /// <summary>
    /// MudDialog is cascaded and nullable; without a dialog instance, Cancel and Save do nothing.
    /// </summary>
    private void Cancel() => MudDialog?.Cancel();

    /// <summary>
    /// The path is passed exactly as typed, without trimming, together with the selected format.
    /// The extension is not adjusted when the format changes, so "Sales" stays "Sales" after
    /// switching to BIM.
    /// </summary>
    private void Save() {
        var result = new SaveAsResult
        {
            Path = _path,
            Format = _format
        };
        MudDialog?.Close(DialogResult.Ok(result));
    }
}
