/*
 * Shows a large MudBlazor dialog that wraps a DaxEditor component so an expression can be edited
 * with more room. The incoming Value is copied once into _value at initialisation, and the editor
 * writes back into _value. Only Save hands that text out as the dialog's Ok result; Cancel closes
 * the dialog as cancelled and drops the edits. Each time the dialog opens, it also records a fixed
 * feature name through the injected tracker.
 */
using BelveFen.TelemetryForge.Desktop;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace AldaNo.UI.Components.Dialogs
{
    public class DaxEditorDialog : ComponentBase
    {
        [CascadingParameter]
        private IMudDialogInstance MudDialog { get; set; } = null!;

        [Inject]
        private IFeatureTracker FeatureTracker { get; set; } = null!;

        [Parameter]
        public string Title { get; set; } = "Expression";

        /// <summary>
        /// Read only in OnInitialized, so later changes from the parent do not reach the editor.
        /// </summary>
        [Parameter]
        public string Value { get; set; } = string.Empty;

        /// <summary>
        /// Working copy edited by the DaxEditor and kept apart from Value, so cancelling leaves the
        /// caller's text as it was.
        /// </summary>
        private string _value = string.Empty;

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
                content.OpenComponent<DaxEditor>(10);
                // The height is taken from the same 85vh used as the dialog's CSS height, minus a
                // fixed 140px, so the editor fits inside the dialog with room left for the rest of
                // it.
                content.AddComponentParameter(11, "Height", "calc(85vh - 140px)");
                content.AddComponentParameter(12, "Value", _value);
                content.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _value = value));
                content.CloseComponent();
                content.CloseElement();
            }));
            builder.AddAttribute(14, "DialogActions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(15);
                actions.AddComponentParameter(16, "Variant", Variant.Outlined);
                actions.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                actions.AddAttribute(18, "ChildContent", (RenderFragment)(text => text.AddContent(19, "Cancel")));
                actions.CloseComponent();

                actions.OpenComponent<MudButton>(20);
                actions.AddComponentParameter(21, "Color", Color.Primary);
                actions.AddComponentParameter(22, "Variant", Variant.Filled);
                actions.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
                actions.AddAttribute(24, "ChildContent", (RenderFragment)(text => text.AddContent(25, "Save")));
                actions.CloseComponent();
            }));
            builder.CloseComponent();

            // The flex column layout lets the content area take whatever height the title and
            // actions leave, and overflow is hidden so that area does not scroll itself.
            builder.AddMarkupContent(26, "<style>\r\n    .code-editor-dialog {\r\n        height: 85vh;\r\n        display: flex;\r\n        flex-direction: column;\r\n    }\r\n\r\n    .code-editor-dialog .mud-dialog-content {\r\n        flex: 1;\r\n        overflow: hidden;\r\n    }\r\n\r\n    .code-editor-content {\r\n        height: 100%;\r\n    }\r\n</style>");
        }

        protected override void OnInitialized()
        {
            _value = Value;
            // OnInitialized runs once per component instance, so the feature is recorded once each
            // time the dialog is opened.
            FeatureTracker.TrackFeature("dax-editor-fullscreen");
        }

        private void Save()
        {
            // The edited text is returned unchanged, with no trimming or validation, and may be an
            // empty string.
            MudDialog.Close(DialogResult.Ok(_value));
        }

        private void Cancel()
        {
            MudDialog.Cancel();
        }
    }
}
