/*
 * Shows one object's TMDL text in a SemanticEditor that fills most of an 85vh-high dialog, and
 * hands the edited text back on Save. OnInitialized copies the Value parameter into _value once.
 * After that, the editor's ValueChanged callback keeps _value current, Save closes the cascaded
 * dialog with Ok(_value), and Cancel closes it canceled. The theme flag and the injected editor
 * context pass straight through to the editor. An inline style block sizes the dialog so the
 * editor can take the remaining height.
 */
using AldaNo.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using SemanticScript.Blazor.Components;
using SemanticScript.Core;
using SemanticScript.Core.Completion;

namespace AldaNo.UI.Components.Dialogs
{
    /// <summary>
    /// Large TMDL editor for one model object. Save returns the edited text as the dialog result,
    /// which the caller applies to the object; Cancel returns nothing.
    /// </summary>
    public class TmdlViewerDialog : ComponentBase
    {
        /// <summary>
        /// Both buttons call this without a null check, so the component expects a cascaded dialog
        /// instance and has to be opened as a MudBlazor dialog.
        /// </summary>
        [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

        [Inject] private ThemeService ThemeService { get; set; } = null!;
        [Inject] private IEditorContext EditorContext { get; set; } = null!;

        [Parameter] public string Title { get; set; } = "TMDL";

        [Parameter] public string Value { get; set; } = string.Empty;

        /// <summary>Working copy of Value; the caller's text changes only through the Save result.</summary>
        private string _value = string.Empty;

        /// <summary>
        /// Runs once, and OnParametersSet is not overridden. A later change to Value from the
        /// parent therefore never replaces text already typed into the editor.
        /// </summary>
        protected override void OnInitialized()
        {
            _value = Value;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);
            builder.AddComponentParameter(1, "Class", "code-editor-dialog");
            builder.AddAttribute(2, "TitleContent", (RenderFragment)(title =>
            {
                title.OpenComponent<MudText>(3);
                title.AddComponentParameter(4, "Typo", Typo.h6);
                title.AddAttribute(5, "ChildContent", (RenderFragment)(text => text.AddContent(6, Title)));
                title.CloseComponent();
            }));
            builder.AddAttribute(7, "DialogContent", (RenderFragment)(content =>
            {
                content.OpenElement(8, "div");
                content.AddAttribute(9, "class", "code-editor-content");
                content.OpenComponent<SemanticEditor>(10);
                content.AddComponentParameter(11, "Mode", EditorMode.Tmdl);
                content.AddComponentParameter(12, "Value", _value);
                // Storing each edit in _value means the next render hands the same text back to
                // the editor as Value. It is also the text Save returns.
                content.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _value = value));
                // Leaves about 140px of the 85vh dialog for the title bar and the action buttons.
                content.AddComponentParameter(14, "Height", "calc(85vh - 140px)");
                content.AddComponentParameter(15, "Dark", ThemeService.IsDarkTheme);
                content.AddComponentParameter(16, "EditorContext", EditorContext);
                content.AddComponentParameter(17, "ShowModeIndicator", false);
                content.CloseComponent();
                content.CloseElement();
            }));
            builder.AddAttribute(18, "DialogActions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(19);
                actions.AddComponentParameter(20, "Variant", Variant.Outlined);
                actions.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
                actions.AddAttribute(22, "ChildContent", (RenderFragment)(text => text.AddContent(23, "Cancel")));
                actions.CloseComponent();

                actions.OpenComponent<MudButton>(24);
                actions.AddComponentParameter(25, "Color", Color.Primary);
                actions.AddComponentParameter(26, "Variant", Variant.Filled);
                actions.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Close(DialogResult.Ok(_value))));
                actions.AddAttribute(28, "ChildContent", (RenderFragment)(text => text.AddContent(29, "Save")));
                actions.CloseComponent();
            }));
            builder.CloseComponent();

            // The code-editor-dialog class set above gets an 85vh height and a column layout. The
            // content area takes the leftover space with overflow hidden, and code-editor-content
            // fills that area so the editor's own height applies.
            builder.AddMarkupContent(30, "<style>\r\n    .code-editor-dialog {\r\n        height: 85vh;\r\n        display: flex;\r\n        flex-direction: column;\r\n    }\r\n\r\n    .code-editor-dialog .mud-dialog-content {\r\n        flex: 1;\r\n        overflow: hidden;\r\n    }\r\n\r\n    .code-editor-content {\r\n        height: 100%;\r\n    }\r\n</style>");
        }
    }
}
