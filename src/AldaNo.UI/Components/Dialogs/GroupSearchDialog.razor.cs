/*
 * Shows a modal search over a group directory and hands the chosen group back to whoever opened
 * the dialog. The user types a name into a text field, then presses Enter or clicks Search to call
 * SearchAsync, which asks the injected IGroupDirectoryService for matches and stores the groups
 * and any error message in fields. BuildRenderTree reads those fields on each render to show a
 * spinner, a warning, an empty-result note or the clickable result list. Clicking a result closes
 * the dialog through the cascaded dialog instance with that group as an Ok result, and Cancel
 * closes it with a cancelled result.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using AldaNo.Core.Services.Interfaces;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AldaNo.UI.Components.Dialogs
{
    public class GroupSearchDialog : ComponentBase
    {
        /// <summary>
        /// SVG path markup handed to the Search button as its StartIcon.
        /// </summary>
        private const string SearchIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";

        [Inject] private IGroupDirectoryService GroupDirectory { get; set; } = null!;

        /// <summary>
        /// Supplied by the MudBlazor dialog host when this component is opened as a dialog; Select
        /// and Cancel close through it.
        /// </summary>
        [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

        /// <summary>
        /// Updated on every keystroke because the field is Immediate, so the Search button's
        /// Disabled state and an Enter-triggered search both see the current text.
        /// </summary>
        private string _term = "";
        private List<GroupSearchResult> _results = new();
        private bool _searching;
        /// <summary>
        /// Set after the first completed search and never reset, so the "No groups matched." note
        /// appears only once a search has actually run, not on a fresh dialog.
        /// </summary>
        private bool _searched;
        /// <summary>
        /// Error text from the last search response; when non-empty it replaces the result list in
        /// the content area even if Groups also returned items.
        /// </summary>
        private string? _error;

        /// <summary>
        /// Sequence numbers are fixed literals that the renderer's diff uses to match frames
        /// between renders, so each must stay constant for its source position; the foreach reuses
        /// 56 for every result, which is how repeated content is numbered.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);
            builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
            {
                title.OpenComponent<MudText>(2);
                title.AddComponentParameter(3, "Typo", Typo.h6);
                title.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddContent(5, "Find a group")));
                title.CloseComponent();
            }));
            builder.AddAttribute(6, "DialogContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudText>(7);
                content.AddComponentParameter(8, "Typo", Typo.body2);
                content.AddComponentParameter(9, "Class", "mb-3");
                content.AddAttribute(10, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(11, "Search Entra by group name, then pick one — we'll fill in its object ID.")));
                content.CloseComponent();

                content.OpenElement(13, "div");
                content.AddAttribute(14, "class", "d-flex gap-2 align-center mb-2");
                content.OpenComponent<MudTextField<string>>(15);
                content.AddComponentParameter(16, "Label", "Group name");
                content.AddComponentParameter(17, "Immediate", true);
                content.AddComponentParameter(18, "Variant", Variant.Outlined);
                content.AddComponentParameter(19, "Margin", Margin.Dense);
                content.AddComponentParameter(20, "Style", "min-width: 260px;");
                // Enter in the field runs the same search as the button, but this path ignores the
                // button's Disabled state, which is why SearchAsync checks the term itself.
                content.AddComponentParameter(21, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnSearchKey));
                content.AddComponentParameter(22, "Value", _term);
                content.AddComponentParameter(23, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { _term = value; }));
                content.CloseComponent();
                content.OpenComponent<MudButton>(25);
                content.AddComponentParameter(26, "Variant", Variant.Filled);
                content.AddComponentParameter(27, "Color", Color.Primary);
                content.AddComponentParameter(28, "StartIcon", SearchIcon);
                content.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SearchAsync));
                // A blank or whitespace-only term, or a search already in flight, disables the
                // button; a term of three spaces keeps it disabled.
                content.AddComponentParameter(30, "Disabled", _searching || string.IsNullOrWhiteSpace(_term));
                content.AddAttribute(31, "ChildContent", (RenderFragment)(text => text.AddContent(32, "Search")));
                content.CloseComponent();
                content.CloseElement();

                // The branches are exclusive and checked in this order: spinner while searching,
                // then a warning for an error, then the no-match note after a search with zero
                // results, then the list; before any search and with no error, nothing is shown
                // here.
                if (_searching)
                {
                    content.OpenElement(33, "div");
                    content.AddAttribute(34, "class", "d-flex align-center gap-2 pa-2");
                    content.OpenComponent<MudProgressCircular>(35);
                    content.AddComponentParameter(36, "Size", Size.Small);
                    content.AddComponentParameter(37, "Indeterminate", true);
                    content.CloseComponent();
                    content.OpenComponent<MudText>(39);
                    content.AddComponentParameter(40, "Typo", Typo.body2);
                    content.AddComponentParameter(41, "Color", Color.Secondary);
                    content.AddAttribute(42, "ChildContent", (RenderFragment)(text => text.AddContent(43, "Searching…")));
                    content.CloseComponent();
                    content.CloseElement();
                }
                else if (!string.IsNullOrEmpty(_error))
                {
                    content.OpenComponent<MudAlert>(44);
                    content.AddComponentParameter(45, "Severity", Severity.Warning);
                    content.AddComponentParameter(46, "Dense", true);
                    content.AddAttribute(47, "ChildContent", (RenderFragment)(text => text.AddContent(48, _error)));
                    content.CloseComponent();
                }
                else if (_searched && _results.Count == 0)
                {
                    content.OpenComponent<MudText>(49);
                    content.AddComponentParameter(50, "Typo", Typo.body2);
                    content.AddComponentParameter(51, "Color", Color.Secondary);
                    content.AddAttribute(52, "ChildContent", (RenderFragment)(text => text.AddContent(53, "No groups matched.")));
                    content.CloseComponent();
                }
                else if (_results.Count > 0)
                {
                    content.OpenElement(54, "div");
                    content.AddAttribute(55, "style", "max-height: 280px; overflow-y: auto;");
                    foreach (var group in _results)
                    {
                        content.OpenComponent<MudPaper>(56);
                        content.AddComponentParameter(57, "Class", "pa-2 mb-1 group-result");
                        content.AddComponentParameter(58, "Elevation", 0);
                        content.AddComponentParameter(59, "Outlined", true);
                        content.AddComponentParameter(60, "Style", "cursor: pointer;");
                        // Clicking a card closes the dialog with this group; the lambda captures
                        // the foreach variable, which C# makes fresh per iteration, so each card
                        // selects its own group.
                        content.AddComponentParameter(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(group)));
                        content.AddAttribute(62, "ChildContent", (RenderFragment)(paper =>
                        {
                            paper.OpenComponent<MudText>(63);
                            paper.AddComponentParameter(64, "Typo", Typo.subtitle2);
                            paper.AddAttribute(65, "ChildContent", (RenderFragment)(text => text.AddContent(66, group.DisplayName)));
                            paper.CloseComponent();
                            paper.OpenComponent<MudText>(68);
                            paper.AddComponentParameter(69, "Typo", Typo.caption);
                            paper.AddComponentParameter(70, "Color", Color.Secondary);
                            paper.AddAttribute(71, "ChildContent", (RenderFragment)(text =>
                                text.AddContent(72, string.IsNullOrEmpty(group.Mail) ? group.Id : group.Mail + " · " + group.Id)));
                            paper.CloseComponent();
                        }));
                        content.CloseComponent();
                    }
                    content.CloseElement();
                }
            }));
            builder.AddAttribute(73, "DialogActions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(74);
                actions.AddComponentParameter(75, "Variant", Variant.Outlined);
                actions.AddComponentParameter(76, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                actions.AddAttribute(77, "ChildContent", (RenderFragment)(text => text.AddContent(78, "Cancel")));
                actions.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Returns early for a blank term, then marks the search as running and calls
        /// StateHasChanged before awaiting so the spinner renders while the service call is
        /// outstanding. The results list is replaced, not appended to, and the re-render after
        /// completion comes from the event callback that invoked this method.
        /// </summary>
        private async Task SearchAsync()
        {
            if (string.IsNullOrWhiteSpace(_term))
                return;
            _searching = true;
            _error = null;
            StateHasChanged();

            var response = await GroupDirectory.SearchGroupsAsync(_term);
            _results = response.Groups.ToList();
            _error = response.Error;
            _searched = true;
            _searching = false;
        }

        private async Task OnSearchKey(KeyboardEventArgs e)
        {
            if (e.Key == "Enter")
                await SearchAsync();
        }

        /// <summary>
        /// Ok(group) gives the opener the full GroupSearchResult; the null-conditional call does
        /// nothing when no dialog instance was cascaded.
        /// </summary>
        private void Select(GroupSearchResult group)
        {
            MudDialog?.Close(DialogResult.Ok(group));
        }

        /// <summary>
        /// Closes with a cancelled result, so the opener receives no group.
        /// </summary>
        private void Cancel() => MudDialog?.Cancel();
    }
}
