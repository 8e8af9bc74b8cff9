/*
 * Shows a MudBlazor dialog that asks for a new branch name, with the whole render tree built in
 * code. The text field and the optional checkbox write into the private fields _name and
 * _bringChanges through callbacks, and each callback re-renders the component, so the Create
 * button's disabled state and the hint under the checkbox follow the input. Create closes the
 * dialog with a CreateBranchResult holding the trimmed name and the effective checkbox choice, and
 * Cancel closes it as cancelled. The component must be shown inside a MudBlazor dialog host, which
 * cascades MudDialog to it.
 */
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace AldaNo.UI.Components.Dialogs
{
    public class CreateBranchDialog : ComponentBase
    {
        [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

        /// <summary>
        /// When this is false the checkbox and its hint are not rendered, and the result's
        /// BringChanges is false whatever _bringChanges holds.
        /// </summary>
        [Parameter] public bool ShowBringChanges { get; set; }
        /// <summary>
        /// Shown in bold after "From" as context only; it is not copied into the result.
        /// </summary>
        [Parameter] public string BaseBranch { get; set; } = "";

        private string _name = "";
        /// <summary>
        /// Defaults to true, so the checkbox starts ticked whenever it is shown.
        /// </summary>
        private bool _bringChanges = true;

        /// <summary>
        /// Sequence numbers are fixed literals, including those inside the ShowBringChanges branch,
        /// so Blazor's diffing can match frames between renders; numbering them from a counter
        /// would make it mismatch or rebuild parts of the tree.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);
            builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
            {
                title.OpenComponent<MudText>(2);
                title.AddComponentParameter(3, "Typo", Typo.h6);
                title.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddContent(5, "Create Branch")));
                title.CloseComponent();
            }));
            builder.AddAttribute(6, "DialogContent", (RenderFragment)(content =>
            {
                content.OpenElement(7, "div");
                content.AddAttribute(8, "class", "create-branch-form");

                content.OpenComponent<MudText>(9);
                content.AddComponentParameter(10, "Typo", Typo.caption);
                content.AddComponentParameter(11, "Color", Color.Secondary);
                content.AddComponentParameter(12, "Class", "mb-2");
                content.AddAttribute(13, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(14, "From ");
                    text.OpenElement(15, "strong");
                    text.AddContent(16, BaseBranch);
                    text.CloseElement();
                }));
                content.CloseComponent();

                content.OpenComponent<MudTextField<string>>(17);
                content.AddComponentParameter(18, "Label", "New branch name");
                content.AddComponentParameter(19, "Variant", Variant.Outlined);
                content.AddComponentParameter(20, "Margin", Margin.Dense);
                // Immediate makes ValueChanged fire on each keystroke instead of on blur, so the
                // Create button enables as soon as a non-blank character is typed.
                content.AddComponentParameter(21, "Immediate", true);
                content.AddComponentParameter(22, "AutoFocus", true);
                content.AddComponentParameter(23, "HelperText", "Becomes a remote branch when you first push it");
                content.AddComponentParameter(24, "Value", _name);
                // Creating the callback with this as receiver re-renders this component after
                // _name is set, and that re-render is what recomputes Disabled on the Create
                // button.
                content.AddComponentParameter(25, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _name = value));
                content.CloseComponent();

                if (ShowBringChanges)
                {
                    content.OpenElement(26, "div");
                    content.AddAttribute(27, "class", "mt-3");

                    content.OpenComponent<MudCheckBox<bool>>(28);
                    content.AddComponentParameter(29, "Color", Color.Primary);
                    content.AddComponentParameter(30, "Dense", true);
                    content.AddComponentParameter(31, "Value", _bringChanges);
                    content.AddComponentParameter(32, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _bringChanges = value));
                    content.AddAttribute(33, "ChildContent", (RenderFragment)(text =>
                        text.AddContent(34, "Bring my current changes to the new branch")));
                    content.CloseComponent();

                    content.OpenComponent<MudText>(35);
                    content.AddComponentParameter(36, "Typo", Typo.caption);
                    content.AddComponentParameter(37, "Color", Color.Secondary);
                    content.AddComponentParameter(38, "Class", "bring-hint");
                    content.AddAttribute(39, "ChildContent", (RenderFragment)(text =>
                        text.AddContent(40, _bringChanges
                            ? "Switches to the new branch and takes your uncommitted changes with you."
                            : "Creates the branch but keeps you on the current branch with your changes.")));
                    content.CloseComponent();

                    content.CloseElement();
                }

                content.CloseElement();
            }));
            builder.AddAttribute(41, "DialogActions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(42);
                actions.AddComponentParameter(43, "Variant", Variant.Outlined);
                actions.AddComponentParameter(44, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                actions.AddAttribute(45, "ChildContent", (RenderFragment)(text => text.AddContent(46, "Cancel")));
                actions.CloseComponent();

                actions.OpenComponent<MudButton>(47);
                actions.AddComponentParameter(48, "Color", Color.Primary);
                actions.AddComponentParameter(49, "Variant", Variant.Filled);
                actions.AddComponentParameter(50, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Create));
                // Whitespace counts as empty, e.g. a name of "   " keeps the button disabled.
                actions.AddComponentParameter(51, "Disabled", string.IsNullOrWhiteSpace(_name));
                actions.AddAttribute(52, "ChildContent", (RenderFragment)(text => text.AddContent(53, "Create")));
                actions.CloseComponent();
            }));
            builder.CloseComponent();

            // Emitted after the dialog as a plain style block; its class names match the form div
            // and the hint text above.
            builder.AddMarkupContent(54, "<style>\r\n    .create-branch-form { min-width: 380px; padding: 4px 0; }\r\n    .bring-hint { display: block; margin-left: 32px; margin-top: -4px; }\r\n</style>");
        }

        private void Cancel() => MudDialog.Cancel();

        private void Create()
        {
            // Repeats the button's Disabled rule so a blank name never produces a result.
            if (string.IsNullOrWhiteSpace(_name)) return;
            // Example: with "  feature-x " typed and the checkbox hidden, the result is Name
            // "feature-x" and BringChanges false, even though _bringChanges is still true.
            MudDialog.Close(DialogResult.Ok(new CreateBranchResult(_name.Trim(), ShowBringChanges && _bringChanges)));
        }

        /// <summary>
        /// Carried as the data of the Ok DialogResult built in Create.
        /// </summary>
        public record CreateBranchResult(string Name, bool BringChanges);
    }
}
