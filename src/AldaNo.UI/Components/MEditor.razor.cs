/*
 * Wraps a SemanticEditor and re-renders whenever ThemeService raises ThemeChanged, subscribing on
 * initialization and unsubscribing on disposal; FormatAsync forwards to the held editor.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using AldaNo.Core.Services;
using SemanticScript.Blazor.Components;
using SemanticScript.Core;
using SemanticScript.Core.Completion;

namespace AldaNo.UI.Components;

public partial class MEditor : ComponentBase, IDisposable
{
    [Inject] private ThemeService ThemeService { get; set; } = default!;
    [Inject] private IEditorContext EditorContext { get; set; } = default!;

    [Parameter] public string Value { get; set; } = string.Empty;
    [Parameter] public string Height { get; set; } = "400px";
    [Parameter] public bool ReadOnly { get; set; } = true;
    [Parameter] public bool ShowFormatButton { get; set; } = true;

    private SemanticEditor? _editor;

    protected override void OnInitialized()
    {
        ThemeService.ThemeChanged += OnThemeChanged;
    }

    /// <summary>
    /// InvokeAsync runs the re-render on the component's dispatcher, since the event may fire from
    /// another context.
    /// </summary>
    private void OnThemeChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Needs _editor to be set first, or this throws.
    /// </summary>
    public Task FormatAsync() => _editor!.FormatDocumentAsync();

    public void Dispose() => ThemeService.ThemeChanged -= OnThemeChanged;
}
