/*
 * Shows a tall MudBlazor dialog for editing the filter expression of one table, with the table
 * name in the title. The incoming FilterExpression is copied into _filterExpression when the
 * component initialises, and the 30-line text field edits that copy. Save closes the dialog with
 * the text as an Ok result, and Cancel closes it as cancelled. MudDialog is declared nullable, so
 * both actions do nothing when no dialog host has cascaded an instance.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using AldaNo.Core.Services;

namespace AldaNo.UI.Components.Dialogs
{
    public class DaxFilterEditorDialog : ComponentBase
    {
        /// <summary>
        /// Nullable, unlike in the other dialogs here; Cancel and Submit check it before use
        /// instead of assuming a dialog host.
        /// </summary>
        [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
        [Inject] private DebugLogService DebugLogService { get; set; } = null!;

        [Parameter] public string TableName { get; set; } = "";
        /// <summary>
        /// Read only in OnInitialized, where a null value is turned into an empty string.
        /// </summary>
        [Parameter] public string FilterExpression { get; set; } = "";

        /// <summary>
        /// Working copy bound to the text field; FilterExpression itself is never written, so
        /// cancelling leaves the caller's value unchanged.
        /// </summary>
        private string _filterExpression = "";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);
            builder.AddComponentParameter(1, "Class", "code-editor-dialog");
            builder.AddAttribute(2, "TitleContent", (RenderFragment)(title =>
            {
                title.OpenComponent<MudText>(3);
                title.AddComponentParameter(4, "Typo", Typo.h6);
                title.AddAttribute(5, "ChildContent", (RenderFragment)(text =>
                {
                    // The title is built from two text nodes, e.g. "Edit DAX Filter - Sales" when
                    // TableName is "Sales".
                    text.AddContent(6, "Edit DAX Filter - ");
                    text.AddContent(7, TableName);
                }));
                title.CloseComponent();
            }));
            builder.AddAttribute(8, "DialogContent", (RenderFragment)(content =>
            {
                content.OpenElement(9, "div");
                content.AddAttribute(10, "class", "code-editor-content");
                content.OpenComponent<MudTextField<string>>(11);
                // Setting Lines to 30 renders a multi-line text area sized for long expressions.
                content.AddComponentParameter(12, "Lines", 30);
                content.AddComponentParameter(13, "Variant", Variant.Outlined);
                content.AddComponentParameter(14, "Label", "Filter Expression");
                content.AddComponentParameter(15, "HelperText", "The filter must evaluate to TRUE or FALSE. Rows where it evaluates to FALSE or BLANK will be hidden from this role.");
                content.AddComponentParameter(16, "Class", "dax-input");
                content.AddComponentParameter(17, "Value", _filterExpression);
                // Immediate is not set here, unlike the branch name field, so _filterExpression
                // updates when the field reports a change rather than on each keystroke.
                content.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _filterExpression = value));
                content.CloseComponent();
                content.CloseElement();
            }));
            builder.AddAttribute(19, "DialogActions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(20);
                actions.AddComponentParameter(21, "Variant", Variant.Outlined);
                actions.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                actions.AddAttribute(23, "ChildContent", (RenderFragment)(text => text.AddContent(24, "Cancel")));
                actions.CloseComponent();

                actions.OpenComponent<MudButton>(25);
                actions.AddComponentParameter(26, "Color", Color.Primary);
                actions.AddComponentParameter(27, "Variant", Variant.Filled);
                actions.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
                actions.AddAttribute(29, "ChildContent", (RenderFragment)(text => text.AddContent(30, "Save")));
                actions.CloseComponent();
            }));
            builder.CloseComponent();

            // Uses the same flex layout as the expression editor dialog, plus a monospace font and
            // a fixed size for the text area under .dax-input.
            builder.AddMarkupContent(31, "<style>\r\n    .code-editor-dialog {\r\n        height: 85vh;\r\n        display: flex;\r\n        flex-direction: column;\r\n    }\r\n\r\n    .code-editor-dialog .mud-dialog-content {\r\n        flex: 1;\r\n        overflow: hidden;\r\n    }\r\n\r\n    .code-editor-content {\r\n        height: 100%;\r\n    }\r\n\r\n    .dax-input ::deep textarea {\r\n        font-family: 'Cascadia Code', 'Consolas', 'Courier New', monospace;\r\n        font-size: 13px;\r\n    }\r\n</style>");
        }

        protected override void OnInitialized()
        {
            // The ?? covers a parent that passes null explicitly, so _filterExpression is never
            // null.
            _filterExpression = FilterExpression ?? "";
        }

        private void Cancel()
        {
            MudDialog?.Cancel();
        }

        private void Submit()
        {
            // Without a cascaded dialog instance there is nothing to close, and Save returns
            // silently.
            if (MudDialog == null) return;

            // Returns the text exactly as typed; an empty or whitespace-only filter is accepted.
            MudDialog.Close(DialogResult.Ok(_filterExpression));
        }
    }
}
