/*
 * Builds a modal that asks how to handle uncommitted changes before switching to another branch,
 * and closes with a result code that tells the caller what to do. BuildRenderTree fills the title,
 * content and action slots of a MudDialog, each through its own render method. RenderContent shows
 * two clickable options, each built by RenderOption, whose click runs SelectAction. Both the
 * options and the footer buttons end in one of three closing methods: Ok(1) means stash, Ok(2)
 * means discard, and Cancel means stay on the current branch. The closing methods use the cascaded
 * dialog instance, so they only work when the component is opened through the MudBlazor dialog
 * service.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components
{
    public class BranchSwitchDialog : ComponentBase
    {
        /// <summary>
        /// SVG path markup handed to MudIcon's Icon parameter; the warning icon goes in the title
        /// and the other two go in the option rows.
        /// </summary>
        private const string WarningIconSvg = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M1 21h22L12 2 1 21zm12-3h-2v-2h2v2zm0-4h-2v-4h2v4z\"/>";
        private const string StashIconSvg = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20.54 5.23l-1.39-1.68C18.88 3.21 18.47 3 18 3H6c-.47 0-.88.21-1.16.55L3.46 5.23C3.17 5.57 3 6.02 3 6.5V19c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V6.5c0-.48-.17-.93-.46-1.27zM12 17.5L6.5 12H10v-2h4v2h3.5L12 17.5zM5.12 5l.81-1h12l.94 1H5.12z\"/>";
        private const string DiscardIconSvg = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z\"/>";

        /// <summary>
        /// Style block written as raw markup after the dialog, so the options-list and option-*
        /// classes set by RenderContent and RenderOption get borders, padding and a hover colour.
        /// </summary>
        private const string OptionsStyle = "<style>\r\n    .options-list {\r\n        border: 1px solid var(--mud-palette-lines-default);\r\n        border-radius: 4px;\r\n        overflow: hidden;\r\n    }\r\n\r\n    .option-item {\r\n        border-bottom: 1px solid var(--mud-palette-lines-default);\r\n    }\r\n\r\n    .option-item:last-child {\r\n        border-bottom: none;\r\n    }\r\n\r\n    .option-content {\r\n        padding: 8px;\r\n        cursor: pointer;\r\n        width: 100%;\r\n    }\r\n\r\n    .option-content:hover {\r\n        background-color: var(--mud-palette-action-default-hover);\r\n    }\r\n\r\n    .option-header {\r\n        display: flex;\r\n        align-items: center;\r\n        margin-bottom: 4px;\r\n    }\r\n</style>";

        /// <summary>
        /// Supplied by the dialog host; when it is null, every closing method does nothing and the
        /// dialog stays open.
        /// </summary>
        [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
        [Parameter] public string TargetBranch { get; set; } = "";
        [Parameter] public int ChangedFileCount { get; set; }
        [Inject] private NotificationService Notifications { get; set; } = default!;

        /// <summary>
        /// Each slot is passed as a RenderFragment delegate, so MudDialog calls these methods when
        /// it renders its own layout; sequence numbers restart at 0 inside each fragment.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);
            builder.AddAttribute(1, "TitleContent", (RenderFragment)RenderTitle);
            builder.AddAttribute(2, "DialogContent", (RenderFragment)RenderContent);
            builder.AddAttribute(3, "DialogActions", (RenderFragment)RenderActions);
            builder.CloseComponent();
            builder.AddMarkupContent(4, "\r\n\r\n\r\n");
            builder.AddMarkupContent(5, OptionsStyle);
        }

        private void RenderTitle(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex align-center");
            builder.OpenComponent<MudIcon>(2);
            builder.AddComponentParameter(3, "Icon", WarningIconSvg);
            builder.AddComponentParameter(4, "Color", Color.Warning);
            builder.AddComponentParameter(5, "Class", "mr-2");
            builder.CloseComponent();
            builder.AddMarkupContent(6, "\r\n            Uncommitted Changes\r\n        ");
            builder.CloseElement();
        }

        /// <summary>
        /// ChangedFileCount and TargetBranch go through AddContent, so they are rendered as encoded
        /// text, while the fixed sentences around them are added as literal markup.
        /// </summary>
        private void RenderContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudText>(0);
            builder.AddComponentParameter(1, "Typo", Typo.body1);
            builder.AddComponentParameter(2, "Class", "mb-4");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(text =>
            {
                text.AddMarkupContent(0, "\r\n            You have ");
                text.OpenElement(1, "strong");
                text.AddContent(2, ChangedFileCount);
                text.CloseElement();
                text.AddMarkupContent(3, " uncommitted file(s).\r\n            What would you like to do before switching to ");
                text.OpenElement(4, "strong");
                text.AddContent(5, TargetBranch);
                text.CloseElement();
                text.AddMarkupContent(6, "?\r\n        ");
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(4, "\r\n\r\n        ");

            builder.OpenComponent<MudList<string>>(5);
            builder.AddComponentParameter(6, "Dense", true);
            builder.AddComponentParameter(7, "Class", "options-list");
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(list =>
            {
                // The region gives each RenderOption call its own sequence-number scope, because
                // both calls emit the same numbers 0 to 18; without it the diffing could not tell
                // the two items apart.
                list.OpenRegion(0);
                // The value 0 is the action index captured for the click handler; it is separate
                // from the dialog result code, which for stash is 1.
                RenderOption(list, "stash", 0, StashIconSvg, null,
                    "<strong>Stash Changes</strong>",
                    "\r\n                        Save your changes to stash and switch. You can restore them later.\r\n                    ");
                list.CloseRegion();

                list.AddMarkupContent(1, "\r\n\r\n            ");

                list.OpenRegion(2);
                // Action index 1 is the only index SelectAction treats as discard, and Color.Error
                // tints this option's icon.
                RenderOption(list, "discard", 1, DiscardIconSvg, Color.Error,
                    "<strong>Discard Changes</strong>",
                    "\r\n                        Permanently discard all uncommitted changes. This cannot be undone.\r\n                    ");
                list.CloseRegion();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The value becomes the MudListItem Value, but the choice is made by the onclick on the
        /// inner div, which calls SelectAction with the captured action; titleMarkup and
        /// descriptionMarkup are inserted as raw HTML, not as encoded text.
        /// </summary>
        private void RenderOption(RenderTreeBuilder builder, string value, int action, string icon, Color? iconColor, string titleMarkup, string descriptionMarkup)
        {
            builder.OpenComponent<MudListItem<string>>(0);
            builder.AddComponentParameter(1, "Value", value);
            builder.AddComponentParameter(2, "Class", "option-item");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenElement(0, "div");
                item.AddAttribute(1, "class", "option-content");
                // The lambda captures this call's action parameter, so each option row keeps its
                // own index, for example 1 for the discard row.
                item.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAction(action)));

                item.OpenElement(3, "div");
                item.AddAttribute(4, "class", "option-header");
                item.OpenComponent<MudIcon>(5);
                item.AddComponentParameter(6, "Icon", icon);
                item.AddComponentParameter(7, "Size", Size.Small);
                // When iconColor is null, as for the stash option, the Color parameter is left out
                // and MudIcon uses its default colour; skipping sequence 8 is fine because
                // sequence numbers belong to code positions, not to rendered output.
                if (iconColor.HasValue)
                {
                    item.AddComponentParameter(8, "Color", iconColor.Value);
                }
                item.AddComponentParameter(9, "Class", "mr-2");
                item.CloseComponent();
                item.AddMarkupContent(10, "\r\n                        ");
                item.OpenComponent<MudText>(11);
                item.AddComponentParameter(12, "Typo", Typo.body2);
                item.AddAttribute(13, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(0, titleMarkup)));
                item.CloseComponent();
                item.CloseElement();

                item.AddMarkupContent(14, "\r\n                    ");
                item.OpenComponent<MudText>(15);
                item.AddComponentParameter(16, "Typo", Typo.caption);
                item.AddComponentParameter(17, "Color", Color.Secondary);
                item.AddAttribute(18, "ChildContent", (RenderFragment)(description => description.AddMarkupContent(0, descriptionMarkup)));
                item.CloseComponent();
                item.CloseElement();
            }));
            builder.CloseComponent();
        }

        private void RenderActions(RenderTreeBuilder builder)
        {
            // The outlined Cancel button closes the dialog with a cancelled result.
            builder.OpenComponent<MudButton>(0);
            builder.AddComponentParameter(1, "Variant", Variant.Outlined);
            builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Cancel")));
            builder.CloseComponent();
            builder.AddMarkupContent(4, "\r\n        ");
            // The filled primary button is a shortcut for the stash option and calls the same
            // StashAndSwitch as the stash row.
            builder.OpenComponent<MudButton>(5);
            builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StashAndSwitch));
            builder.AddComponentParameter(7, "Color", Color.Primary);
            builder.AddComponentParameter(8, "Variant", Variant.Filled);
            builder.AddAttribute(9, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(0, "\r\n            Stash & Switch\r\n        ")));
            builder.CloseComponent();
        }

        private void Cancel() => MudDialog?.Close(DialogResult.Cancel());

        /// <summary>
        /// Turns an option index into a result: 1 goes to DiscardAndSwitch, which gives Ok(2), and
        /// every other value, including 0, goes to StashAndSwitch, which gives Ok(1).
        /// </summary>
        private void SelectAction(int action)
        {
            if (action == 1) // Discard
            {
                DiscardAndSwitch();
            }
            else // Stash (default)
            {
                StashAndSwitch();
            }
        }

        /// <summary>
        /// Result data 1 means stash and then switch, and 2 means discard and then switch; callers
        /// read these integers from the dialog result.
        /// </summary>
        private void StashAndSwitch() => MudDialog?.Close(DialogResult.Ok(1));
        private void DiscardAndSwitch() => MudDialog?.Close(DialogResult.Ok(2));
    }
}
