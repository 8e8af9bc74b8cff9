/*
 * Tracks whether the Form or TMDL view is selected by copying the bound Value into a local field
 * and reporting user picks through ValueChanged.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace AldaNo.UI.Components;

public partial class FormTmdlToggle : ComponentBase
{
    [Parameter] public string Value { get; set; } = "Form";
    [Parameter] public EventCallback<string> ValueChanged { get; set; }

    private string _current = "Form";

    protected override void OnParametersSet() => _current = Value;

    /// <summary>
    /// Anything other than "TMDL", in any letter case, counts as Form.
    /// </summary>
    private bool IsForm => !string.Equals(_current, "TMDL", StringComparison.OrdinalIgnoreCase);

    private static string Css(bool selected) => selected ? "view-toggle-btn selected" : "view-toggle-btn";

    private async Task SetAsync(string mode)
    {
        // Picking the already-selected mode raises no callback.
        if (string.Equals(_current, mode, StringComparison.OrdinalIgnoreCase))
            return;
        _current = mode;
        await ValueChanged.InvokeAsync(mode);
    }
}
