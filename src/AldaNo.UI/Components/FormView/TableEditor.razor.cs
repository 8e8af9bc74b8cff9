/*
 * Edits a tabular Table through two views: a form whose private fields mirror name, description,
 * data category, visibility and synonyms, and a TMDL text view. Each form handler compares its
 * field with the table, writes any change into the table and then calls SaveToDisk, which
 * persists, raises OnChanged and notifies the session. The TMDL view keeps the last applied text
 * as a baseline for its dirty flag and applies edits through the model service. After a successful
 * apply, the form fields are reloaded from the table. The fields are refreshed from the table only
 * when a different Table instance arrives.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AnalysisServices.Tabular;
using MudBlazor;
using AldaNo.Core.Helpers;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Services;
using AldaNo.UI.Components.Dialogs;
using SemanticScript.Core.Completion;

namespace AldaNo.UI.Components.FormView;

/// <summary>
/// Properties of a table that is not a calculated table: name, description, data category,
/// visibility and synonyms, or the whole table as TMDL.
/// </summary>
public partial class TableEditor : ComponentBase
{
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private ThemeService ThemeService { get; set; } = null!;
    [Inject] private DebugLogService DebugLogService { get; set; } = null!;
    [Inject] private IEditorContext EditorContext { get; set; } = null!;
    [Inject] private NotificationService Notifications { get; set; } = null!;
    [Inject] private ISettingsService SettingsService { get; set; } = null!;
    [Inject] private IModelService ModelService { get; set; } = null!;
    [Inject] private ModelSessionService SessionService { get; set; } = null!;
    [Inject] private ModelEditPersistence Persistence { get; set; } = null!;

    [Parameter, EditorRequired] public Table Table { get; set; } = null!;
    [Parameter] public EventCallback OnChanged { get; set; }
    /// <summary>Receives the table name when the user asks for a data preview.</summary>
    [Parameter] public EventCallback<string> OnPreviewRequested { get; set; }

    /// <summary>
    /// Holds "Form" or "TMDL"; OnParametersSet and OnViewModeChanged compare against these exact
    /// strings.
    /// </summary>
    private string _viewMode = "Form";
    private Table? _loadedTable;
    private string _name = "";
    private string _description = "";
    private string? _dataCategory;
    private bool _isHidden;
    private List<string> _synonyms = new();

    private string _tmdlContent = "";
    /// <summary>
    /// Baseline for _tmdlDirty: the text last read from the table or last applied, never the text
    /// being typed.
    /// </summary>
    private string _tmdlOriginal = "";
    private bool _tmdlDirty;
    private string? _tmdlError;

    /// <summary>Reloads only for another Table instance, so a re-render keeps typed text.</summary>
    protected override void OnParametersSet()
    {
        if (!ReferenceEquals(Table, _loadedTable))
        {
            _loadedTable = Table;
            LoadFromTable();
            // When the view is already in TMDL mode, the text is re-read so the old table's TMDL
            // does not stay on screen for the new one.
            if (_viewMode == "TMDL")
                DiscardTmdl();
        }
    }

    private void LoadFromTable()
    {
        _name = Table.Name;
        // A null description shows as an empty string; UpdateDescription compares using the same
        // mapping, so an untouched null is not saved as "".
        _description = Table.Description ?? "";
        _dataCategory = Table.DataCategory;
        _isHidden = Table.IsHidden;
        _synonyms = SynonymHelper.GetSynonyms(Table);
    }

    private async Task UpdateName()
    {
        // A blank or unchanged name returns without touching the table.
        if (string.IsNullOrWhiteSpace(_name) || _name == Table.Name) return;
        var oldName = Table.Name;
        // Captured before the catch resets _name, so the warning can still name what the user
        // typed.
        var attempted = _name;
        try
        {
            // If this setter throws ArgumentException, the path update and save below are skipped
            // and the catch handles it.
            Table.Name = _name;
            // Keep the active object path on the renamed table.
            var activeModel = SessionService.ActiveModel;
            // Only an exact match moves, for example "Tables/Sales" to "Tables/Orders" when Sales
            // is renamed to Orders.
            if (activeModel != null && activeModel.ActiveObjectPath == "Tables/" + oldName)
                activeModel.ActiveObjectPath = "Tables/" + _name;
            await SaveToDisk();
            SessionService.NotifyObjectRenamed();
        }
        catch (ArgumentException ex)
        {
            DebugLogService.LogWarning("TableEditor", $"Duplicate table name '{attempted}': {ex.Message}");
            // Puts the field back to the name the table still has.
            _name = Table.Name;
            Notifications.Add($"A table named '{attempted}' already exists in this model.", Severity.Warning);
        }
    }

    private async Task UpdateDescription()
    {
        if (_description == (Table.Description ?? "")) return;
        // Whitespace-only text is stored as null rather than as blanks.
        Table.Description = string.IsNullOrWhiteSpace(_description) ? null : _description;
        await SaveToDisk();
    }

    private async Task OnDataCategoryChanged(string value)
    {
        // An empty selection means no category and is stored as null.
        _dataCategory = string.IsNullOrEmpty(value) ? null : value;
        if (_dataCategory == Table.DataCategory) return;
        Table.DataCategory = _dataCategory;
        await SaveToDisk();
    }

    private async Task UpdateIsHidden()
    {
        if (_isHidden == Table.IsHidden) return;
        Table.IsHidden = _isHidden;
        await SaveToDisk();
    }

    private async Task OnSynonymsChanged(List<string>? synonyms)
    {
        // A null list is treated as empty, so SetSynonyms always receives a list.
        _synonyms = synonyms ?? new();
        SynonymHelper.SetSynonyms(Table, _synonyms);
        await SaveToDisk();
    }

    private Task PreviewTable() => OnPreviewRequested.InvokeAsync(Table.Name);

    private void Close()
    {
        SettingsService.Settings.PropertiesPanelVisible = false;
        SessionService.NotifySessionChanged();
    }

    /// <summary>Marks the model dirty and saves it when it is file-backed, then tells the panel.</summary>
    private async Task SaveToDisk()
    {
        // Persist first; the parent callback and the session notification then run against the
        // saved state.
        await Persistence.PersistAsync("TableEditor");
        await OnChanged.InvokeAsync();
        SessionService.NotifySessionChanged();
    }

    // === TMDL ===

    private async Task OpenTmdlDialog()
    {
        var options = new DialogOptions { CloseButton = true, MaxWidth = MaxWidth.ExtraLarge, FullWidth = true };
        var parameters = new DialogParameters<TmdlViewerDialog>
        {
            { x => x.Title, $"TMDL — {Table.Name}" },
            { x => x.Value, _tmdlContent }
        };
        var dialog = await DialogService.ShowAsync<TmdlViewerDialog>("TMDL Editor", parameters, options);
        var result = await dialog.Result;
        // Applies only a non-cancelled string result. A null result makes the comparison false, so
        // nothing happens.
        if (result?.Canceled == false && result.Data is string newTmdl)
        {
            _tmdlContent = newTmdl;
            await ApplyTmdl();
        }
    }

    private string GetTmdlContent() => ModelService.SerializeTableToOfficialTmdl(Table);

    private void OnViewModeChanged(string mode)
    {
        // Re-serializing only on entry into TMDL mode keeps typed text when TMDL is selected
        // again.
        if (mode == "TMDL" && _viewMode != "TMDL")
        {
            _tmdlContent = GetTmdlContent();
            _tmdlOriginal = _tmdlContent;
            _tmdlDirty = false;
            _tmdlError = null;
        }
        _viewMode = mode;
    }

    private void OnTmdlChanged(string value)
    {
        _tmdlContent = value;
        // Dirty is a plain text comparison, so typing the original text back clears it.
        _tmdlDirty = _tmdlContent != _tmdlOriginal;
        _tmdlError = null;
    }

    /// <summary>On failure the text stays for correction; on success the form reloads from the table.</summary>
    private async Task ApplyTmdl()
    {
        var result = ModelService.ApplyFullTableTmdl(Table, _tmdlContent);
        // On failure, _tmdlContent and _tmdlDirty keep their values, so the user's text stays
        // dirty for correction.
        if (!result.Success)
        {
            _tmdlError = result.Error;
            Notifications.Add($"TMDL error: {result.Error}", Severity.Error);
            return;
        }

        _tmdlError = null;
        // The service's verified text becomes the new baseline when it returns one; otherwise the
        // submitted text is used.
        _tmdlOriginal = result.VerifiedTmdl ?? _tmdlContent;
        _tmdlContent = _tmdlOriginal;
        _tmdlDirty = false;
        // Refreshes the form fields, because the TMDL may have changed name, description or
        // visibility.
        LoadFromTable();
        await SaveToDisk();
    }

    private void DiscardTmdl()
    {
        _tmdlContent = GetTmdlContent();
        _tmdlOriginal = _tmdlContent;
        _tmdlDirty = false;
        _tmdlError = null;
    }
}
