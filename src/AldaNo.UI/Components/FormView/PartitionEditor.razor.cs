/*
 * Edits one tabular-model partition through a form mode and a TMDL text mode. When a different
 * Partition object arrives as a parameter, its name and source text are copied into private fields
 * that the form shows. The form renames through UpdateName. The TMDL mode serializes the
 * partition, tracks edits against that serialized text and applies them back through the model
 * service. Both edit paths end in SaveToDisk, which marks the active model dirty, raises
 * OnChanged, and writes the model only when it has a file path.
 */
using Microsoft.AnalysisServices.Tabular;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Components.Dialogs;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components.FormView;

public partial class PartitionEditor : ComponentBase
{
    [Parameter, EditorRequired] public Partition Partition { get; set; } = null!;
    [Parameter, EditorRequired] public Table Table { get; set; } = null!;
    [Parameter] public EventCallback OnChanged { get; set; }

    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private NotificationService Notifications { get; set; } = null!;
    [Inject] private ThemeService ThemeService { get; set; } = null!;
    [Inject] private SemanticScript.Core.Completion.IEditorContext EditorContext { get; set; } = null!;
    [Inject] private ISettingsService SettingsService { get; set; } = null!;
    [Inject] private IModelService ModelService { get; set; } = null!;
    [Inject] private ModelSessionService SessionService { get; set; } = null!;

    private string _viewMode = "Form";
    private string _name = "";
    private string _sourceTypeLabel = "";
    private string _sourceLabel = "";
    private string _sourceExpression = "";
    private string _tmdlContent = "";
    private string _tmdlOriginal = "";
    private bool _tmdlDirty;
    private string? _tmdlError;
    /// <summary>
    /// The partition whose values were last copied into the fields. It is compared by reference, so
    /// a re-render with the same object keeps a half-typed name.
    /// </summary>
    private Partition? _loadedPartition;

    protected override void OnParametersSet()
    {
        if (!ReferenceEquals(Partition, _loadedPartition))
        {
            _loadedPartition = Partition;
            LoadFromPartition();
        }
    }

    private void LoadFromPartition()
    {
        _name = Partition.Name;
        // Each source kind gives a type label and the text shown in the editor. SQL sources show
        // Query, entity sources show only the entity name, and unknown kinds show an empty
        // expression.
        switch (Partition.Source)
        {
            case MPartitionSource m:
                _sourceTypeLabel = "M Query (Power Query)";
                _sourceLabel = "M Editor";
                _sourceExpression = m.Expression ?? "";
                break;
            case QueryPartitionSource q:
                _sourceTypeLabel = "SQL Query";
                _sourceLabel = "M Editor";
                _sourceExpression = q.Query ?? "";
                break;
            case CalculatedPartitionSource c:
                _sourceTypeLabel = "DAX (Calculated Table)";
                _sourceLabel = "M Editor";
                _sourceExpression = c.Expression ?? "";
                break;
            case EntityPartitionSource e:
                _sourceTypeLabel = "Entity";
                _sourceLabel = "M Editor";
                _sourceExpression = e.EntityName ?? "";
                break;
            default:
                _sourceTypeLabel = "Unknown";
                _sourceLabel = "M Editor";
                _sourceExpression = "";
                break;
        }
    }

    private void Close()
    {
        // Hides the properties panel through the shared settings, then notifies the session so
        // listeners re-render.
        SettingsService.Settings.PropertiesPanelVisible = false;
        SessionService.NotifySessionChanged();
    }

    #region Editor Modal

    private async Task OpenMModal()
    {
        // Passes the cached source expression from the last load, not a fresh read of the
        // partition.
        var parameters = new DialogParameters<MEditorDialog>
        {
            { x => x.Title, $"{Partition.Name} — {_sourceLabel}" },
            { x => x.Value, _sourceExpression }
        };

        var options = new DialogOptions
        {
            MaxWidth = MaxWidth.ExtraLarge,
            FullWidth = true
        };

        await DialogService.ShowAsync<MEditorDialog>("M Editor", parameters, options);
    }

    #endregion


    private async Task UpdateName()
    {
        // For example, "  Sales 2024 " becomes "Sales 2024". Empty, whitespace-only or unchanged
        // names return without saving.
        var trimmed = _name.Trim();
        if (string.IsNullOrEmpty(trimmed) || trimmed == Partition.Name) return;

        // On a name clash the field reverts to the current name. StateHasChanged makes the input
        // show the reverted value.
        if (Table.Partitions.ContainsName(trimmed))
        {
            Notifications.Add($"A partition named '{trimmed}' already exists.", Severity.Warning);
            _name = Partition.Name;
            StateHasChanged();
            return;
        }

        var oldName = Partition.Name;
        Partition.Name = trimmed;
        _name = trimmed;

        // The active object path is keyed by name, so it is rebuilt with the new name, e.g.
        // Tables/Sales/Partitions/Sales 2024.
        if (SessionService.ActiveModel != null)
            SessionService.ActiveModel.ActiveObjectPath = $"Tables/{Table.Name}/Partitions/{trimmed}";

        await SaveToDisk();
        Notifications.Add($"Renamed partition '{oldName}' to '{trimmed}'", Severity.Success);
    }

    private async Task SaveToDisk()
    {
        if (SessionService.ActiveModel != null)
            SessionService.MarkDirty(SessionService.ActiveModel.Id);

        // The parent is notified before any write, so it runs even when no file path exists or the
        // save fails.
        await OnChanged.InvokeAsync();

        // Needs an active model with a non-empty FilePath. Otherwise, or when the save throws, the
        // model stays marked dirty.
        if (SessionService.ActiveModel is { FilePath: { } path } model && !string.IsNullOrEmpty(path))
        {
            try
            {
                await ModelService.SaveAsync(model);
                SessionService.MarkDirty(model.Id, false);
            }
            catch (Exception ex)
            {
                Notifications.Add($"Save failed: {ex.Message}", Severity.Error);
            }
        }
    }

    #region TMDL View Mode

    private async Task OpenTmdlDialog()
    {
        var options = new DialogOptions
        {
            CloseButton = true,
            MaxWidth = MaxWidth.ExtraLarge,
            FullWidth = true
        };

        var parameters = new DialogParameters<TmdlViewerDialog>
        {
            { x => x.Title, $"TMDL — {Partition.Name}" },
            { x => x.Value, _tmdlContent }
        };

        var dialog = await DialogService.ShowAsync<TmdlViewerDialog>("TMDL Editor", parameters, options);
        var result = await dialog.Result;
        // Only a result that is not cancelled and carries a string replaces the TMDL text and
        // applies it. Anything else leaves the partition untouched.
        if (result?.Canceled == false && result.Data is string newValue)
        {
            _tmdlContent = newValue;
            await ApplyTmdl();
        }
    }

    private string GetTmdlContent() => ModelService.SerializeObjectToTmdl(Partition);

    private void OnViewModeChanged(string mode)
    {
        // Serializing only on entry into TMDL keeps in-progress text while staying in that mode.
        // Each re-entry rereads the partition and drops unapplied edits.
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
        // Dirty compares against the text as last serialized or applied, so typing the original
        // back clears it.
        _tmdlDirty = _tmdlContent != _tmdlOriginal;
        _tmdlError = null;
    }

    private async Task ApplyTmdl()
    {
        var previousName = Partition.Name;
        var result = ModelService.ApplyTmdlToObject(Partition, _tmdlContent);

        // On failure the error is kept for display and the text stays dirty so it can be corrected
        // and reapplied.
        if (!result.Success)
        {
            _tmdlError = result.Error;
            Notifications.Add($"TMDL error: {result.Error}", Severity.Error);
            return;
        }

        _tmdlError = null;
        _tmdlOriginal = _tmdlContent;
        _tmdlDirty = false;

        // Refreshes the form fields and source labels from the partition as it now stands after
        // the apply.
        LoadFromPartition();
        // A renamed partition moves the name-keyed active object path along with it.
        if (Partition.Name != previousName && SessionService.ActiveModel != null)
            SessionService.ActiveModel.ActiveObjectPath = $"Tables/{Table.Name}/Partitions/{Partition.Name}";
        await SaveToDisk();
    }

    private void DiscardTmdl()
    {
        // Re-serializes the current partition, which after a successful apply matches the last
        // applied text.
        _tmdlContent = GetTmdlContent();
        _tmdlOriginal = _tmdlContent;
        _tmdlDirty = false;
        _tmdlError = null;
    }

    #endregion
}
