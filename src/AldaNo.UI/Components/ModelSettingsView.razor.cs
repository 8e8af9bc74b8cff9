/*
 * Edits the active model's TOM description and culture and writes each change through
 * ModelEditPersistence. It also opens the processing settings dialog for the cached
 * OpenModelState. The active model and its TOM Model are cached and reloaded only when the session
 * reports a different Model instance, so text being typed survives unrelated session events.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.UI.Services;
using Model = Microsoft.AnalysisServices.Tabular.Model;

namespace AldaNo.UI.Components;

/// <summary>
/// Model-level settings of the active model: description and culture, the read-only facts
/// (compatibility level, storage mode, file), and the working server through
/// <see cref="ModelProcessingSettings"/>.
/// </summary>
public partial class ModelSettingsView : ComponentBase, IDisposable
{
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private ModelSessionService SessionService { get; set; } = null!;
    [Inject] private ModelEditPersistence Persistence { get; set; } = null!;

    private OpenModelState? _model;
    private Model? _tom;
    private string _description = "";
    private string _culture = "";

    protected override void OnInitialized()
    {
        Load();
        // The view has no parameters, so it follows the active model through the session.
        SessionService.SessionChanged += OnSessionChanged;
    }

    private void OnSessionChanged()
    {
        // The same Model instance means nothing to reload, and the fields keep their text.
        if (ReferenceEquals(SessionService.ActiveModel?.TomModel?.Model, _tom)) return;
        Load();
        // Marshals the re-render through InvokeAsync, since the event may be raised outside the
        // render context.
        InvokeAsync(StateHasChanged);
    }

    private void Load()
    {
        _model = SessionService.ActiveModel;
        _tom = _model?.TomModel?.Model;
        _description = _tom?.Description ?? "";
        _culture = _tom?.Culture ?? "";
    }

    public void Dispose() => SessionService.SessionChanged -= OnSessionChanged;

    private async Task UpdateDescription()
    {
        // A missing model or unchanged text does nothing; a null description compares as "".
        if (_tom == null || _description == (_tom.Description ?? "")) return;
        _tom.Description = string.IsNullOrWhiteSpace(_description) ? null : _description;
        await Persistence.PersistAsync("ModelSettingsView");
    }

    private async Task UpdateCulture()
    {
        if (_tom == null) return;
        // Surrounding spaces are trimmed before comparing, and blank input is stored as null.
        var culture = _culture.Trim();
        if (culture == (_tom.Culture ?? "")) return;
        _tom.Culture = culture.Length == 0 ? null : culture;
        await Persistence.PersistAsync("ModelSettingsView");
    }

    private async Task OpenProcessingSettings()
    {
        var parameters = new DialogParameters<ModelProcessingSettings> { { x => x.Model, _model } };
        var options = new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true };
        var dialog = await DialogService.ShowAsync<ModelProcessingSettings>("Processing Settings", parameters, options);
        await dialog.Result;
        // Re-renders after the dialog closes so the view reads the model's state again.
        StateHasChanged();
    }
}
