/*
 * Builds, in C# rather than Razor markup, a MudBlazor dialog that shows the local and target model
 * cultures side by side and offers Cancel or Proceed Anyway. BuildRenderTree fills the MudDialog's
 * title, content and action slots with three render-fragment methods, then appends the style block
 * after the dialog. Every MudText goes through AddText, which gives each one its own region. The
 * dialog's outcome goes through the cascaded dialog instance: Cancel cancels it and Proceed closes
 * it with Ok(true).
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace AldaNo.UI.Components;

public class CultureMismatchDialog : ComponentBase
{
    /// <summary>
    /// Emitted as raw markup beside the dialog, and it defines the class names that RenderContent
    /// and AddText assign.
    /// </summary>
    private const string Styles = @"<style>
    .culture-mismatch-content {
        min-width: 400px;
    }

    .culture-comparison {
        display: flex;
        align-items: center;
        justify-content: center;
        gap: 24px;
        padding: 16px;
        background-color: var(--mud-palette-background-grey);
        border-radius: 8px;
    }

    .culture-item {
        display: flex;
        flex-direction: column;
        align-items: center;
        text-align: center;
    }

    .culture-value {
        font-family: monospace;
        padding: 8px 16px;
        background-color: var(--mud-palette-background);
        border-radius: 4px;
        margin-top: 4px;
    }

    .culture-arrow {
        color: var(--mud-palette-text-secondary);
    }

    .options-list {
        margin: 8px 0 0 24px;
        padding: 0;
    }

    .options-list li {
        margin-bottom: 8px;
    }
</style>";

    /// <summary>
    /// Supplied by the enclosing dialog host as a cascading value; the null! initializer only
    /// silences nullability warnings, so Cancel and Proceed depend on that value being present.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>
    /// Rendered through Text, so an unset parameter shows as an empty culture box rather than
    /// failing.
    /// </summary>
    [Parameter] public string LocalCulture { get; set; } = "";
    [Parameter] public string TargetCulture { get; set; } = "";
    [Parameter] public string TargetModelName { get; set; } = "";

    private void Cancel() => MudDialog.Cancel();
    /// <summary>
    /// Ok(true) is the only result that signals going ahead; Cancel gives a canceled result
    /// instead.
    /// </summary>
    private void Proceed() => MudDialog.Close(DialogResult.Ok(true));

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match frames between renders; the
    /// style markup sits at 4, after the dialog component closes.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        // The casts turn the private methods into RenderFragment delegates, which MudDialog
        // invokes inside its own layout.
        builder.AddComponentParameter(1, "TitleContent", (RenderFragment)RenderTitle);
        builder.AddComponentParameter(2, "DialogContent", (RenderFragment)RenderContent);
        builder.AddComponentParameter(3, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
        builder.AddMarkupContent(4, Styles);
    }

    private void RenderTitle(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex align-center gap-2");
        builder.OpenComponent<MudIcon>(2);
        builder.AddComponentParameter(3, "Icon", Icons.Material.Filled.Warning);
        builder.AddComponentParameter(4, "Color", Color.Warning);
        builder.CloseComponent();
        // Text adds plain content, which the renderer HTML-encodes, unlike Markup.
        AddText(builder, 5, Typo.h6, Color.Default, null, Text("Culture Mismatch Detected"));
        builder.CloseElement();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "culture-mismatch-content");

        builder.OpenComponent<MudAlert>(2);
        builder.AddComponentParameter(3, "Severity", Severity.Warning);
        builder.AddComponentParameter(4, "Class", "mb-4");
        builder.AddComponentParameter(5, "ChildContent", Markup(
            "The culture (language) setting of your local model does not match the target model on Fabric. " +
            "Microsoft Fabric does not support changing the culture of an existing semantic model."));
        builder.CloseComponent();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "culture-comparison");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "culture-item");
        AddText(builder, 10, Typo.caption, Color.Secondary, null, Text("Local Model Culture"));
        // The culture value goes through Text, so whatever the caller passes is displayed
        // literally and never parsed as HTML.
        AddText(builder, 11, Typo.body1, Color.Default, "culture-value", Text(LocalCulture));
        builder.CloseElement();

        builder.OpenComponent<MudIcon>(12);
        builder.AddComponentParameter(13, "Icon", Icons.Material.Filled.ArrowForward);
        builder.AddComponentParameter(14, "Class", "culture-arrow");
        builder.CloseComponent();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "culture-item");
        // An inline fragment builds the caption from three content frames, so TargetModelName is
        // encoded as text without string concatenation.
        AddText(builder, 17, Typo.caption, Color.Secondary, null, target =>
        {
            target.AddContent(0, "Target Model Culture (");
            target.AddContent(1, TargetModelName);
            target.AddContent(2, ")");
        });
        AddText(builder, 18, Typo.body1, Color.Default, "culture-value", Text(TargetCulture));
        builder.CloseElement();

        builder.CloseElement();

        // Markup is used here only because this fixed string contains strong tags.
        AddText(builder, 19, Typo.body2, Color.Default, "mt-4", Markup("<strong>Options to resolve this:</strong>"));

        builder.OpenElement(20, "ul");
        builder.AddAttribute(21, "class", "options-list");
        builder.OpenElement(22, "li");
        AddText(builder, 23, Typo.body2, Color.Default, null, Markup(
            "<strong>Delete the target model</strong> on Fabric and publish as a new model (the new model will use your local culture setting)"));
        builder.CloseElement();
        builder.OpenElement(24, "li");
        AddText(builder, 25, Typo.body2, Color.Default, null, Markup(
            "<strong>Change your local model's culture</strong> to match the target (edit the model.bim file or use an external tool)"));
        builder.CloseElement();
        builder.CloseElement();

        AddText(builder, 26, Typo.body2, Color.Secondary, "mt-3", Markup(
            "If you proceed anyway, the publish operation will likely fail with a \"Language mismatch\" error."));

        builder.CloseElement();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Outlined);
        // Creating the callback with this as receiver lets the component re-render after the click
        // handler runs.
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddComponentParameter(3, "ChildContent", Text("Cancel"));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(4);
        builder.AddComponentParameter(5, "Color", Color.Warning);
        builder.AddComponentParameter(6, "Variant", Variant.Filled);
        builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Proceed));
        builder.AddComponentParameter(8, "ChildContent", Markup("Proceed Anyway"));
        builder.CloseComponent();
    }

    /// <summary>
    /// Opening a region at the caller's sequence lets the inner frames restart at 0 without
    /// clashing with the caller's numbers. Color and Class are passed only when they differ from
    /// Color.Default and null, so MudText keeps its own defaults otherwise; for example, the call
    /// at sequence 10 sets Typo and Color but no Class.
    /// </summary>
    private static void AddText(RenderTreeBuilder builder, int sequence, Typo typo, Color color, string? cssClass, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", typo);
        if (color != Color.Default)
        {
            builder.AddComponentParameter(2, "Color", color);
        }
        if (cssClass != null)
        {
            builder.AddComponentParameter(3, "Class", cssClass);
        }
        builder.AddComponentParameter(4, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The lambda captures the string and adds it as encoded text each time the fragment renders.
    /// </summary>
    private static RenderFragment Text(string text) => builder => builder.AddContent(0, text);

    /// <summary>
    /// Inserts the string as raw HTML with no encoding; here it only receives literal strings.
    /// </summary>
    private static RenderFragment Markup(string markup) => builder => builder.AddMarkupContent(0, markup);
}
