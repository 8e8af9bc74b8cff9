/*
 * Wraps a lazily imported JavaScript module so Blazor components can drive a textarea-based
 * editor: caret and selection queries, scroll syncing, edits, focus, geometry lookups and
 * clipboard access. Every public method except DisposeAsync awaits the same cached import task.
 * The module is therefore loaded on the first call and reused by every later one. DisposeAsync
 * releases the module only if it was loaded. Values returned from JavaScript are deserialized into
 * the small records at the end.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace SemanticScript.Blazor.Services;

public class EditorJsInterop : IAsyncDisposable
{
    /// <summary>
    /// Lazy runs the import factory once, on the first read of Value, and every later caller awaits
    /// the same task. If the import fails, that faulted task stays cached, so each later call
    /// rethrows the same error.
    /// </summary>
    private readonly Lazy<Task<IJSObjectReference>> _moduleTask;

    public EditorJsInterop(IJSRuntime jsRuntime)
    {
        // Constructing the service makes no JavaScript call. The path targets the package's static
        // web assets, which are served under _content followed by the package name.
        _moduleTask = new(() =>
            jsRuntime.InvokeAsync<IJSObjectReference>("import",
                "./_content/SemanticScript.Blazor/semantic-editor.js").AsTask());
    }

    /// <summary>
    /// caretOffset is a character index into the textarea's value. The object the module returns is
    /// bound by property name to CaretCoordinates.
    /// </summary>
    public async ValueTask<CaretCoordinates> GetCaretCoordinatesAsync(ElementReference textarea, int caretOffset)
    {
        var module = await _moduleTask.Value;
        return await module.InvokeAsync<CaretCoordinates>("getCaretCoordinates", textarea, caretOffset);
    }

    public async ValueTask SyncScrollAsync(ElementReference textarea, ElementReference pre, ElementReference lineNumbers)
    {
        var module = await _moduleTask.Value;
        await module.InvokeVoidAsync("syncScroll", textarea, pre, lineNumbers);
    }

    public async ValueTask SetSelectionRangeAsync(ElementReference textarea, int start, int end)
    {
        var module = await _moduleTask.Value;
        await module.InvokeVoidAsync("setSelectionRange", textarea, start, end);
    }

    public async ValueTask SetValueAsync(ElementReference textarea, string value)
    {
        var module = await _moduleTask.Value;
        await module.InvokeVoidAsync("setValue", textarea, value);
    }

    /// <summary>
    /// Omitted selection bounds are sent to JavaScript as null, and focus defaults to false. The
    /// module function decides what those values mean.
    /// </summary>
    public async ValueTask ApplyEditAsync(ElementReference textarea, string value,
        int? selStart = null, int? selEnd = null, bool focus = false)
    {
        var module = await _moduleTask.Value;
        await module.InvokeVoidAsync("applyEdit", textarea, value, selStart, selEnd, focus);
    }

    public async ValueTask<int> GetSelectionStartAsync(ElementReference textarea)
    {
        var module = await _moduleTask.Value;
        return await module.InvokeAsync<int>("getSelectionStart", textarea);
    }

    /// <summary>
    /// A null dotNetRef is passed through as null. The reference is never disposed here, so whoever
    /// created it keeps ownership of it.
    /// </summary>
    public async ValueTask SetupEditorAsync<T>(ElementReference textarea, int tabSize,
        DotNetObjectReference<T>? dotNetRef = null) where T : class
    {
        var module = await _moduleTask.Value;
        await module.InvokeVoidAsync("setupEditor", textarea, tabSize, dotNetRef);
    }

    public async ValueTask ScrollSelectedIntoViewAsync(ElementReference popup)
    {
        var module = await _moduleTask.Value;
        await module.InvokeVoidAsync("scrollSelectedIntoView", popup);
    }

    public async ValueTask RevealSelectionAsync(ElementReference textarea, int start, int end)
    {
        var module = await _moduleTask.Value;
        await module.InvokeVoidAsync("revealSelection", textarea, start, end);
    }

    public async ValueTask FocusElementAsync(ElementReference element, bool selectAll)
    {
        var module = await _moduleTask.Value;
        await module.InvokeVoidAsync("focusElement", element, selectAll);
    }

    public async ValueTask<string> GetSelectedTextAsync(ElementReference textarea)
    {
        var module = await _moduleTask.Value;
        return await module.InvokeAsync<string>("getSelectedText", textarea);
    }

    public async ValueTask<RangeRect> GetRangeRectAsync(ElementReference textarea, int start, int end)
    {
        var module = await _moduleTask.Value;
        return await module.InvokeAsync<RangeRect>("getRangeRect", textarea, start, end);
    }

    /// <summary>
    /// Each inner int array is serialized as a JSON array. The result must come back as an array of
    /// objects shaped like RangeRect.
    /// </summary>
    public async ValueTask<RangeRect[]> GetRangeRectsAsync(ElementReference textarea, int[][] ranges)
    {
        var module = await _moduleTask.Value;
        return await module.InvokeAsync<RangeRect[]>("getRangeRects", textarea, ranges);
    }

    public async ValueTask<SelectionRange> GetSelectionRangeAsync(ElementReference textarea)
    {
        var module = await _moduleTask.Value;
        return await module.InvokeAsync<SelectionRange>("getSelectionRange", textarea);
    }

    public async ValueTask<ElementPoint> GetPointInElementAsync(ElementReference element, double clientX, double clientY)
    {
        var module = await _moduleTask.Value;
        return await module.InvokeAsync<ElementPoint>("getPointInElement", element, clientX, clientY);
    }

    /// <summary>
    /// The module's boolean result is returned as-is, and no exception is translated here.
    /// </summary>
    public async ValueTask<bool> ClipboardWriteTextAsync(ElementReference textarea, string text)
    {
        var module = await _moduleTask.Value;
        return await module.InvokeAsync<bool>("clipboardWriteText", textarea, text);
    }

    public async ValueTask<string> ClipboardReadTextAsync(ElementReference textarea)
    {
        var module = await _moduleTask.Value;
        return await module.InvokeAsync<string>("clipboardReadText", textarea);
    }

    /// <summary>
    /// Checking IsValueCreated keeps disposal from starting an import only to release it. If the
    /// import had faulted, awaiting Value rethrows that failure during disposal.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_moduleTask.IsValueCreated)
        {
            var module = await _moduleTask.Value;
            await module.DisposeAsync();
        }
    }
}

/// <summary>
/// These records are JSON deserialization targets for interop results. Their property names must
/// match the keys of the objects the module returns.
/// </summary>
public record CaretCoordinates(double Top, double Left, double LineHeight);
public record RangeRect(double Top, double Left, double Width, double Height);
public record SelectionRange(int Start, int End);
public record ElementPoint(double X, double Y);
