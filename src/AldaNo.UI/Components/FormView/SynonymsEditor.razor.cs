/*
 * Edits a list of synonym strings through two-way binding. It never changes the bound list: it
 * builds a new list and passes it to SynonymsChanged, and the parent must write that list back.
 * Typed text is added on Enter or comma. Duplicates are matched ignoring case and raise an error
 * plus a brief shake.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace AldaNo.UI.Components.FormView;

public partial class SynonymsEditor : ComponentBase
{
    [Parameter] public List<string>? Synonyms { get; set; } = new();
    [Parameter] public EventCallback<List<string>?> SynonymsChanged { get; set; }
    [Parameter] public string Label { get; set; } = "Synonyms";
    [Parameter] public bool DefaultCollapsed { get; set; } = true;

    private string _inputText = "";
    private string _errorMessage = "";
    private bool _collapsed = true;
    private bool _shakeAnimation;
    private MudTextField<string> _inputField = default!;

    protected override void OnInitialized()
    {
        // Read only once, so later changes to DefaultCollapsed leave the collapsed state alone.
        _collapsed = DefaultCollapsed;
    }

    private void ToggleCollapsed()
    {
        _collapsed = !_collapsed;
    }

    private IEnumerable<string> GetOrderedSynonyms()
    {
        return Synonyms?.OrderBy(s => s, StringComparer.OrdinalIgnoreCase) ?? Enumerable.Empty<string>();
    }

    private async Task HandleKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter" || e.Key == ",")
        {
            await AddCurrentSynonym();
        }
    }

    private async Task AddCurrentSynonym()
    {
        // Trims spaces, then trailing commas, so " cat,, " becomes "cat".
        var newSynonym = _inputText?.Trim().TrimEnd(',');
        if (string.IsNullOrWhiteSpace(newSynonym))
            return;

        var current = Synonyms ?? new List<string>();
        if (current.Any(s => s.Equals(newSynonym, StringComparison.OrdinalIgnoreCase)))
        {
            _errorMessage = $"'{newSynonym}' already exists";
            await TriggerShakeAnimation();
            return;
        }

        _errorMessage = "";
        var updated = new List<string>(current) { newSynonym };
        await SynonymsChanged.InvokeAsync(updated);
        _inputText = "";
        StateHasChanged();
    }

    private async Task RemoveSynonym(string synonym)
    {
        // Drops every match ignoring case, so removing "Cat" also drops "cat".
        var updated = Synonyms!.Where(s => !s.Equals(synonym, StringComparison.OrdinalIgnoreCase)).ToList();
        await SynonymsChanged.InvokeAsync(updated);
    }

    private async Task TriggerShakeAnimation()
    {
        _shakeAnimation = true;
        StateHasChanged();
        // The flag stays on for 500 ms. Each state change re-renders so the shake starts and then
        // stops.
        await Task.Delay(500);
        _shakeAnimation = false;
        StateHasChanged();
    }
}
