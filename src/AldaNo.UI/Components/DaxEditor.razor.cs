using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using AldaNo.Core.Services;
using SemanticScript.Blazor.Components;
using SemanticScript.Core;
using SemanticScript.Core.Completion;
using SemanticScript.Core.Formatter;

namespace AldaNo.UI.Components;

public partial class DaxEditor : ComponentBase, IDisposable
{
    [Inject]
    private ThemeService ThemeService { get; set; } = null!;

    [Inject]
    private IEditorContext? EditorContext { get; set; }

    private SemanticEditor _editor = null!;

    [Parameter]
    public string Value { get; set; } = string.Empty;

    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }

    [Parameter]
    public string Height { get; set; } = "400px";

    [Parameter]
    public EventCallback OnExecute { get; set; }

    [Parameter]
    public bool ReadOnly { get; set; }

    [Parameter]
    public bool ShowFormatButton { get; set; } = true;

    /// <summary>
    /// Tracks the last value we pushed down so we can detect external changes
    /// without re-setting the editor content on every keystroke echo from the editor.
    /// </summary>
    private string _internalValue = string.Empty;

    private readonly FormatterOptions _formatOptions = new()
    {
        StructuralFormat = true
    };

    protected override void OnParametersSet()
    {
        // Only sync when the external value genuinely differs from what we have.
        if (Value != _internalValue)
        {
            _internalValue = Value;
        }
    }

    protected override void OnInitialized()
    {
        ThemeService.ThemeChanged += OnThemeChanged;
    }

    private async Task OnInternalValueChanged(string value)
    {
        _internalValue = value;
        await ValueChanged.InvokeAsync(value);
    }

    private void OnThemeChanged()
    {
        // The theme event can fire off the renderer's thread, so the re-render is marshalled
        // through InvokeAsync; this re-reads IsDarkTheme for the editor's Dark flag.
        InvokeAsync(StateHasChanged);
    }

    private async Task HandleKeyDown(KeyboardEventArgs e)
    {
        // Only F5 with a bound handler runs the expression; other keys pass through untouched.
        if (e.Key == "F5")
        {
            if (OnExecute.HasDelegate)
            {
                await OnExecute.InvokeAsync();
            }
        }
    }

    /// <summary>
    /// Public method to trigger document formatting.
    /// </summary>
    public Task FormatAsync()
    {
        // Valid only after first render, when the @ref has been assigned.
        return _editor.FormatDocumentAsync();
    }

    /// <summary>
    /// Unsubscribing is needed because the theme service holds a delegate to this component and
    /// would otherwise keep it alive and keep re-rendering it.
    /// </summary>
    public void Dispose()
    {
        ThemeService.ThemeChanged -= OnThemeChanged;
    }
}
