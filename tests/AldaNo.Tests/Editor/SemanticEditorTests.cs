/*
 * Renders the SemanticEditor component under bUnit and drives it as a page would: typing into its
 * textarea, pressing Enter through OnEditorKey and calling FormatDocumentAsync. Each render binds
 * ValueChanged to _bound, so assertions read the last value the component reported. JS interop
 * runs in loose mode, and a test sets up a module call only when it needs a specific answer.
 */
using Bunit;
using SemanticScript.Blazor.Components;
using SemanticScript.Blazor.Extensions;
using SemanticScript.Core;
using SemanticScript.Core.Completion;
using SemanticScript.Core.Formatter;

namespace AldaNo.Tests.Editor;

/// <summary>The editor component as a page hosts it (N8), with the browser module answered by bUnit.</summary>
public class SemanticEditorTests : BunitContext, IAsyncLifetime
{
    private sealed class MeasureContext : IEditorContext
    {
        public IReadOnlyList<string> GetTableNames() => ["Sales"];
        public IReadOnlyList<string> GetColumnNames(string tableName) => ["Amount"];
        public IReadOnlyList<string> GetMeasureNames(string? tableName = null) => ["Total Sales"];
        public IReadOnlyList<string>? GetVariablesInScope(string documentText, int caretPosition) => null;
        public IReadOnlyList<string> GetMQueryNames() => [];
    }

    /// <summary>
    /// Holds the last value the component passed to ValueChanged, and stays null until the first
    /// change.
    /// </summary>
    private string? _bound;

    public SemanticEditorTests()
    {
        // Loose mode returns default results for interop calls that no test set up, instead of
        // failing the render.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSemanticScriptEditor();
    }

    // EditorJsInterop disposes only asynchronously, so the context is disposed that way.
    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;
    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();

    private IRenderedComponent<SemanticEditor> RenderEditor(string value, FormatterOptions? options = null) =>
        Render<SemanticEditor>(p => p
            .Add(e => e.Mode, EditorMode.DAX)
            .Add(e => e.Value, value)
            .Add(e => e.ValueChanged, (string v) => _bound = v)
            .Add(e => e.EditorContext, new MeasureContext())
            .Add(e => e.FormatOptions, options));

    [Fact]
    public void Typing_updates_the_bound_value_and_the_highlighting()
    {
        var cut = RenderEditor("");
        // The input event updates both the bound value and the highlighted markup in the pre
        // element.
        cut.Find("textarea").Input("SUM(Sales[Amount])");
        Assert.Equal("SUM(Sales[Amount])", _bound);
        Assert.Contains("<span class=\"sse-function\">SUM</span>", cut.Find("pre").InnerHtml);
    }

    [Fact]
    public async Task Completion_offers_a_context_measure_and_enter_inserts_it()
    {
        // The caret is reported at 4, the end of the typed text, so completion sees the whole
        // fragment.
        JSInterop.SetupModule("./_content/SemanticScript.Blazor/semantic-editor.js")
            .Setup<int>("getSelectionStart", _ => true).SetResult(4);
        var cut = RenderEditor("");
        cut.Find("textarea").Input("[Tot");
        Assert.Contains("Total Sales", cut.Find(".sse-completion li.selected").TextContent);

        // Enter with the list open accepts the selected item: the fragment becomes the bracketed
        // measure name and the list closes.
        await cut.InvokeAsync(() => cut.Instance.OnEditorKey("Enter", 4, 4));
        Assert.Equal("[Total Sales]", _bound);
        Assert.Empty(cut.FindAll(".sse-completion"));
    }

    [Fact]
    public async Task FormatDocumentAsync_formats_the_text_with_the_options()
    {
        // Without StructuralFormat the arguments stay on one line.
        var cut = RenderEditor("calculate(sum(Sales[Amount]), Sales[Amount] > 1)", new FormatterOptions { StructuralFormat = false });
        // Formatting uses the current Value and pushes the result through ValueChanged and back
        // into the textarea.
        await cut.InvokeAsync(cut.Instance.FormatDocumentAsync);
        Assert.Equal("CALCULATE(SUM(Sales[Amount]), Sales[Amount] > 1)", _bound);
        Assert.Equal(_bound, cut.Find("textarea").GetAttribute("value"));
    }
}
