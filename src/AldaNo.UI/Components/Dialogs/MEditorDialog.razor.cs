/*
 * Displays M query text in a tall dialog and lets the user dismiss it; the caller supplies the
 * text through Value and the heading through Title, which defaults to "M Editor". OnInitialized
 * records a feature-usage event through the injected tracker, BuildRenderTree lays out an info
 * alert above an MEditor sized against the dialog height, and Close cancels the dialog so nothing
 * from the editor is returned.
 */
using BelveFen.TelemetryForge.Desktop;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace AldaNo.UI.Components.Dialogs
{
    public class MEditorDialog : ComponentBase
    {
        /// <summary>
        /// Appended after the dialog as raw markup; the .code-editor-dialog rule targets the Class
        /// set on the MudDialog and fixes it at 85vh as a flex column, so the content area fills
        /// the remaining height with overflow hidden.
        /// </summary>
        private const string DialogStyles = "<style>\r\n    .code-editor-dialog {\r\n        height: 85vh;\r\n        display: flex;\r\n        flex-direction: column;\r\n    }\r\n\r\n    .code-editor-dialog .mud-dialog-content {\r\n        flex: 1;\r\n        overflow: hidden;\r\n    }\r\n\r\n    .code-editor-content {\r\n        height: 100%;\r\n    }\r\n</style>";

        [Inject] private IFeatureTracker FeatureTracker { get; set; } = null!;

        [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

        [Parameter] public string Title { get; set; } = "M Editor";
        [Parameter] public string Value { get; set; } = string.Empty;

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
                content.OpenComponent<MudAlert>(8);
                content.AddComponentParameter(9, "Severity", Severity.Info);
                content.AddComponentParameter(10, "Dense", true);
                content.AddComponentParameter(11, "Class", "mb-2");
                content.AddAttribute(12, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(13, "This editor is read-only. Editing M queries directly will be available in a future version.")));
                content.CloseComponent();
                content.OpenElement(15, "div");
                content.AddAttribute(16, "class", "code-editor-content");
                content.OpenComponent<MEditor>(17);
                content.AddComponentParameter(18, "Value", Value);
                // Tied to the 85vh dialog height in DialogStyles, less 170px, so change both
                // together; on a 1000px-tall viewport the editor gets 850 - 170 = 680px.
                content.AddComponentParameter(19, "Height", "calc(85vh - 170px)");
                content.CloseComponent();
                content.CloseElement();
            }));
            builder.AddAttribute(20, "DialogActions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(21);
                actions.AddComponentParameter(22, "Variant", Variant.Outlined);
                actions.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
                actions.AddAttribute(24, "ChildContent", (RenderFragment)(text => text.AddContent(25, "Close")));
                actions.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(27, DialogStyles);
        }

        protected override void OnInitialized()
        {
            // Runs once per dialog instance, so each opening of the dialog records one usage event
            // under this fixed key.
            FeatureTracker.TrackFeature("m-editor-fullscreen");
        }

        private void Close()
        {
            // Uses Cancel rather than Close, so the opener gets a cancelled result and no value.
            MudDialog.Cancel();
        }
    }
}
