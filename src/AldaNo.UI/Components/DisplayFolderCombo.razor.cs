/*
 * Blazor component that copies the bound Value into a local field and reports edits back through
 * ValueChanged, sending null for blank text.
 */
using Microsoft.AspNetCore.Components;

namespace AldaNo.UI.Components;

public partial class DisplayFolderCombo : ComponentBase
{
    [Parameter] public string? Value { get; set; }
    [Parameter] public EventCallback<string?> ValueChanged { get; set; }
    [Parameter] public string? Class { get; set; }
    [Parameter] public string? TableName { get; set; }
    [Parameter] public string Label { get; set; } = "Display Folder";

    private string? _localValue;

    protected override void OnParametersSet()
    {
        // Runs on every parameter update, so the parent's value replaces any local edit.
        _localValue = Value;
    }

    private async Task OnValueChanged()
    {
        // A value such as "   " is sent as null.
        var normalized = string.IsNullOrWhiteSpace(_localValue) ? null : _localValue;
        await ValueChanged.InvokeAsync(normalized);
    }
}
