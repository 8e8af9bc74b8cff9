/*
 * Renders a progress panel for a multi-step processing job as a hand-built Blazor render tree. It
 * shows a header with the current operation, a percentage bar, and one row per step with a status
 * icon, description, row count and error. An error alert and a cancel button follow when enabled.
 * BuildRenderTree emits the frames in document order, calling RenderHeader, RenderStep (which uses
 * GetStepClass and RenderIcon) and RenderCancelButton. Sequence numbers are hard-coded across
 * these helpers so each frame keeps the same number on every render, which Blazor's diffing relies
 * on to match frames.
 */
#pragma warning disable MUD0002 // Type could not be found for MudBlazor component parameter
#pragma warning disable BL9985
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using AldaNo.Core.Models;

#pragma warning restore BL9985
#pragma warning restore MUD0002

namespace AldaNo.UI.Components
{
    /// <summary>
    /// Displays processing progress with step-by-step status indicators.
    /// </summary>
    public class ProcessingProgressIndicator : ComponentBase
    {
        /// <summary>
        /// SVG path markup passed as the MudIcon Icon parameter, one string per step status, chosen
        /// in RenderStep's switch.
        /// </summary>
        private const string CompletedIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";
        private const string FailedIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z\"/>";
        private const string SkippedIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M7 11v2h10v-2H7zm5-9C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8z\"/>";
        private const string PendingIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z\"/>";

        /// <summary>
        /// Stylesheet for the panel's CSS classes, emitted as raw markup on every render. Only the
        /// pending and skipped step states get extra rules here: pending content is dimmed and
        /// skipped content is dimmed and struck through.
        /// </summary>
        private const string Styles = @"<style>
    .processing-progress {
        display: flex;
        flex-direction: column;
        padding: 16px;
        background-color: var(--mud-palette-surface);
        border-radius: 8px;
        border: 1px solid var(--mud-palette-lines-default);
    }

    .progress-header {
        display: flex;
        align-items: center;
        justify-content: space-between;
        margin-bottom: 8px;
    }

    .progress-steps {
        display: flex;
        flex-direction: column;
        gap: 8px;
    }

    .progress-step {
        display: flex;
        align-items: flex-start;
        gap: 12px;
        padding: 4px 0;
    }

    .step-icon {
        flex-shrink: 0;
        width: 20px;
        height: 20px;
        display: flex;
        align-items: center;
        justify-content: center;
    }

    .step-content {
        flex: 1;
        min-width: 0;
    }

    .progress-step.pending .step-content {
        opacity: 0.6;
    }

    .progress-step.skipped .step-content {
        opacity: 0.5;
        text-decoration: line-through;
    }

    .progress-actions {
        display: flex;
        justify-content: flex-end;
        margin-top: 16px;
        padding-top: 16px;
        border-top: 1px solid var(--mud-palette-lines-default);
    }
</style>";

        /// <summary>
        /// Progress information to display.
        /// </summary>
        [Parameter]
        public ProcessingProgress Progress { get; set; } = new("Initializing...", Array.Empty<ProcessingStep>());

        /// <summary>
        /// Whether to show the cancel button.
        /// </summary>
        [Parameter]
        public bool ShowCancelButton { get; set; } = true;

        /// <summary>
        /// Whether processing can be cancelled.
        /// </summary>
        [Parameter]
        public bool CanCancel { get; set; } = true;

        /// <summary>
        /// Callback when cancel is clicked.
        /// </summary>
        [Parameter]
        public EventCallback OnCancel { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The percentage is shown only strictly between 0 and 100. For example, 45 gives a
            // "45%" caption and a bar at 45, while 0 or 100 hides both the caption and the bar.
            var showPercent = Progress.PercentComplete > 0 && Progress.PercentComplete < 100;

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "processing-progress");

            // The header uses sequences 2 to 13, which sit between the outer div's 0 to 1 and the
            // bar's 14, keeping the numbers rising in source order.
            RenderHeader(builder, showPercent);

            if (showPercent)
            {
                builder.OpenComponent<MudProgressLinear>(14);
                // Cast because the bar's Value parameter is a double.
                builder.AddComponentParameter(15, "Value", (double)Progress.PercentComplete);
                builder.AddComponentParameter(16, "Color", Color.Primary);
                builder.AddComponentParameter(17, "Class", "my-2");
                builder.CloseComponent();
            }

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "progress-steps");
            // Every step reuses sequences 20 to 60. No key is set, so steps are matched to earlier
            // frames by position between renders.
            foreach (var step in Progress.Steps)
            {
                RenderStep(builder, step);
            }
            builder.CloseElement();

            // The alert appears only when the overall error message is non-null and non-empty.
            if (!string.IsNullOrEmpty(Progress.ErrorMessage))
            {
                builder.OpenComponent<MudAlert>(61);
                builder.AddComponentParameter(62, "Severity", Severity.Error);
                builder.AddComponentParameter(63, "Dense", true);
                builder.AddComponentParameter(64, "Class", "mt-2");
                // The fragment reads Progress.ErrorMessage when it renders, not when it is built.
                builder.AddAttribute(65, "ChildContent", (RenderFragment)(content => content.AddContent(66, Progress.ErrorMessage)));
                builder.CloseComponent();
            }

            if (ShowCancelButton)
            {
                RenderCancelButton(builder);
            }

            builder.CloseElement();
            // Added after the outer div closes, so the style block is a sibling of the panel
            // rather than a child.
            builder.AddMarkupContent(77, Styles);
        }

        private void RenderHeader(RenderTreeBuilder builder, bool showPercent)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "progress-header");

            builder.OpenComponent<MudText>(4);
            builder.AddComponentParameter(5, "Typo", Typo.subtitle2);
            // With the default Progress parameter this shows "Initializing..." until a caller
            // supplies its own value.
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(content => content.AddContent(7, Progress.CurrentOperation)));
            builder.CloseComponent();

            if (showPercent)
            {
                builder.OpenComponent<MudText>(8);
                builder.AddComponentParameter(9, "Typo", Typo.caption);
                builder.AddComponentParameter(10, "Color", Color.Secondary);
                builder.AddAttribute(11, "ChildContent", (RenderFragment)(content =>
                {
                    // The number is converted to text with default formatting, and the percent
                    // sign is added as a separate frame.
                    content.AddContent(12, Progress.PercentComplete);
                    content.AddContent(13, "%");
                }));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        private static void RenderStep(RenderTreeBuilder builder, ProcessingStep step)
        {
            builder.OpenElement(20, "div");
            // Produces values such as "progress-step skipped", which the selectors in Styles match
            // to dim or strike through the content.
            builder.AddAttribute(21, "class", "progress-step " + GetStepClass(step.Status));

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "step-icon");
            // Any status not listed falls to the pending icon, matching the default arm of
            // GetStepClass.
            switch (step.Status)
            {
                case ProcessingStepStatus.Completed:
                    // Each branch passes its own base sequence (24, 31, 35, 39) to RenderIcon, so
                    // switching a step's status changes the frame identity instead of reusing the
                    // old icon frame.
                    RenderIcon(builder, 24, CompletedIcon, Color.Success);
                    break;
                case ProcessingStepStatus.InProgress:
                    // An in-progress step shows an indeterminate spinner in place of an icon.
                    builder.OpenComponent<MudProgressCircular>(28);
                    builder.AddComponentParameter(29, "Size", Size.Small);
                    builder.AddComponentParameter(30, "Indeterminate", true);
                    builder.CloseComponent();
                    break;
                case ProcessingStepStatus.Failed:
                    RenderIcon(builder, 31, FailedIcon, Color.Error);
                    break;
                case ProcessingStepStatus.Skipped:
                    RenderIcon(builder, 35, SkippedIcon, Color.Default);
                    break;
                default:
                    RenderIcon(builder, 39, PendingIcon, Color.Default);
                    break;
            }
            builder.CloseElement();

            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "step-content");

            builder.OpenComponent<MudText>(46);
            builder.AddComponentParameter(47, "Typo", Typo.body2);
            builder.AddAttribute(48, "ChildContent", (RenderFragment)(content => content.AddContent(49, step.Description)));
            builder.CloseComponent();

            // The row count is shown only for completed steps that have a value. For example,
            // 1234567 becomes "1,234,567 rows" under an en-US culture.
            if (step.RowCount.HasValue && step.Status == ProcessingStepStatus.Completed)
            {
                builder.OpenComponent<MudText>(50);
                builder.AddComponentParameter(51, "Typo", Typo.caption);
                builder.AddComponentParameter(52, "Color", Color.Secondary);
                builder.AddAttribute(53, "ChildContent", (RenderFragment)(content =>
                {
                    content.AddContent(54, FormatRowCount(step.RowCount.Value));
                    content.AddContent(55, " rows");
                }));
                builder.CloseComponent();
            }

            // A step's error text is shown whatever its status.
            if (!string.IsNullOrEmpty(step.ErrorMessage))
            {
                builder.OpenComponent<MudText>(56);
                builder.AddComponentParameter(57, "Typo", Typo.caption);
                builder.AddComponentParameter(58, "Color", Color.Error);
                builder.AddAttribute(59, "ChildContent", (RenderFragment)(content => content.AddContent(60, step.ErrorMessage)));
                builder.CloseComponent();
            }

            builder.CloseElement();
            // The first call closes step-content and the second closes the progress-step row
            // opened at the start.
            builder.CloseElement();
        }

        private static void RenderIcon(RenderTreeBuilder builder, int sequence, string icon, Color color)
        {
            // The region gives the icon's frames their own sequence scope starting at 0, so they
            // cannot collide with the caller's numbers.
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudIcon>(0);
            builder.AddComponentParameter(1, "Icon", icon);
            builder.AddComponentParameter(2, "Size", Size.Small);
            builder.AddComponentParameter(3, "Color", color);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        private void RenderCancelButton(RenderTreeBuilder builder)
        {
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "progress-actions");

            builder.OpenComponent<MudButton>(69);
            builder.AddComponentParameter(70, "Variant", Variant.Outlined);
            builder.AddComponentParameter(71, "Size", Size.Small);
            // Wraps OnCancel as a mouse-event callback with this component as the receiver, so the
            // component re-renders after the handler runs. The button stays present but disabled
            // when CanCancel is false, while ShowCancelButton decides whether it is rendered at
            // all.
            builder.AddComponentParameter(72, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
            builder.AddComponentParameter(73, "Disabled", !CanCancel);
            builder.AddAttribute(74, "ChildContent", (RenderFragment)(content => content.AddContent(75, "Cancel")));
            builder.CloseComponent();

            builder.CloseElement();
        }

        /// <summary>
        /// Returns the CSS class for a step's status, and any unlisted status maps to "pending".
        /// </summary>
        private static string GetStepClass(ProcessingStepStatus status) => status switch
        {
            ProcessingStepStatus.Completed => "completed",
            ProcessingStepStatus.InProgress => "in-progress",
            ProcessingStepStatus.Failed => "failed",
            ProcessingStepStatus.Skipped => "skipped",
            _ => "pending"
        };

        /// <summary>
        /// "N0" adds group separators and no decimals, using the current culture.
        /// </summary>
        private static string FormatRowCount(long count) => count.ToString("N0");
    }
}
