/*
 * Edits one tabular-model hierarchy, either through a Blazor form or through its TMDL text. When a
 * different Hierarchy object arrives, its properties are copied into private backing fields. Each
 * change handler writes the edited value back to the TOM object and then calls MarkDirty, which
 * flags the active model session, raises OnChanged and notifies session listeners. Levels are
 * edited in a local list of LevelEditModel entries, and that list is rebuilt in full into
 * Hierarchy.Levels after every add, remove, move or column change. The TMDL path serializes the
 * hierarchy into a text buffer, tracks whether it differs from the last applied text, and reloads
 * the form from the object after a successful apply.
 */
using Microsoft.AnalysisServices.Tabular;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Components.Diagram;
using AldaNo.UI.Components.Dialogs;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components.FormView;

public partial class HierarchyEditor : ComponentBase
{
    /// <summary>
    /// Only the value "TMDL" changes behaviour here; it marks the text view as open so that
    /// hierarchy switches and mode changes refresh the TMDL buffer.
    /// </summary>
    private string _viewMode = "Form";
    private bool _isHidden;
    private string _name = "";
    private string _description = "";
    private string _displayFolder = "";
    private List<string> _synonyms = [];
    private List<LevelEditModel> _levels = [];
    private bool _showAddLevelPopover;
    private string _tmdlContent = "";
    /// <summary>
    /// Baseline text for dirty tracking: it is set when the buffer is loaded, discarded or
    /// successfully applied.
    /// </summary>
    private string _tmdlOriginal = "";
    private bool _tmdlDirty;
    private string? _tmdlError;
    private string _columnSearchText = "";
    /// <summary>
    /// Held by reference so that re-renders passing the same Hierarchy do not reload the fields and
    /// overwrite edits still in progress.
    /// </summary>
    private Hierarchy? _loadedHierarchy;

    [Parameter, EditorRequired] public Hierarchy Hierarchy { get; set; } = null!;
    [Parameter] public Table? Table { get; set; }
    [Parameter] public EventCallback OnChanged { get; set; }

    [Inject] private IModelService ModelService { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private DebugLogService DebugLogService { get; set; } = null!;
    [Inject] private NotificationService Notifications { get; set; } = null!;
    [Inject] private ThemeService ThemeService { get; set; } = null!;
    [Inject] private SemanticScript.Core.Completion.IEditorContext EditorContext { get; set; } = null!;
    [Inject] private ISettingsService SettingsService { get; set; } = null!;
    [Inject] private ModelSessionService SessionService { get; set; } = null!;

    protected override void OnParametersSet()
    {
        if (!ReferenceEquals(Hierarchy, _loadedHierarchy))
        {
            _loadedHierarchy = Hierarchy;
            LoadFromHierarchy();
            // Without this the open text view would keep showing the previous hierarchy's TMDL.
            if (_viewMode == "TMDL")
                DiscardTmdl();
        }
    }

    private void LoadFromHierarchy()
    {
        _name = Hierarchy.Name;
        _description = Hierarchy.Description ?? "";
        _displayFolder = Hierarchy.DisplayFolder ?? "";
        _isHidden = Hierarchy.IsHidden;
        _synonyms = SynonymHelper.GetSynonyms(Hierarchy);

        // Sorting by Ordinal makes the list index the level position, and Source keeps the
        // existing Level so the next sync reuses it instead of creating a new one.
        _levels = Hierarchy.Levels
            .OrderBy(l => l.Ordinal)
            .Select(l => new LevelEditModel
            {
                Name = l.Name,
                SourceColumnName = l.Column?.Name ?? "",
                Description = l.Description ?? "",
                Source = l
            })
            .ToList();
    }

    private async Task UpdateName()
    {
        if (!string.IsNullOrWhiteSpace(_name) && _name != Hierarchy.Name)
        {
            var model = SessionService.ActiveModel?.TomModel?.Model;
            // The pre-check runs only when both the model and the table are known; otherwise the
            // assignment below is attempted directly and relies on the catch.
            if (model is not null && Table is not null)
            {
                var rejection = TableObjectNameValidator.Validate(model, Table, _name,
                    TableObjectNameValidator.ObjectKind.Hierarchy, Hierarchy);
                if (rejection is not null)
                {
                    Notifications.Add(rejection, Severity.Warning);
                    _name = Hierarchy.Name;
                    return;
                }
            }

            // The old name is captured for the active-path comparison and the diagram update, and
            // the attempted name is captured because _name is reset in the catch.
            var oldName = Hierarchy.Name;
            var attempted = _name;
            try
            {
                Hierarchy.Name = _name;

                // Keep the active object path pointed at the renamed object so the properties panel stays
                // open instead of collapsing on the now-stale path.
                var activeModel = SessionService.ActiveModel;
                if (activeModel is not null && Table is not null
                    && activeModel.ActiveObjectPath == $"Tables/{Table.Name}/Hierarchies/{oldName}")
                {
                    activeModel.ActiveObjectPath = $"Tables/{Table.Name}/Hierarchies/{_name}";
                }

                // A null Table is passed to the diagram as an empty table name.
                RelationshipsDiagram.UpdateHierarchyName(Table?.Name ?? "", oldName, _name);
                await MarkDirty();
                SessionService.NotifyObjectRenamed();
            }
            catch (ArgumentException ex)
            {
                // The TOM rejected a name the pre-check let through (e.g. a different casing of an
                // existing hierarchy). Revert the input so the UI doesn't claim a rename that didn't happen.
                DebugLogService.LogWarning("HierarchyEditor", $"Duplicate hierarchy name '{attempted}': {ex.Message}");
                _name = Hierarchy.Name;
                Notifications.Add($"A hierarchy named '{attempted}' already exists in this table.", Severity.Warning);
            }
        }
    }

    private async Task UpdateDescription()
    {
        // A null description is treated as empty, so an empty field over a null description is no
        // change; whitespace-only text is then stored as null.
        if (_description != (Hierarchy.Description ?? ""))
        {
            Hierarchy.Description = string.IsNullOrWhiteSpace(_description) ? null : _description;
            await MarkDirty();
        }
    }

    private async Task OnSynonymsChanged(List<string> synonyms)
    {
        // Unlike the other handlers, this one marks the model dirty without comparing against the
        // current synonyms.
        _synonyms = synonyms;
        SynonymHelper.SetSynonyms(Hierarchy, synonyms);
        await MarkDirty();
    }

    private async Task OnDisplayFolderChanged(string value)
    {
        // A null value from the input is treated as empty, and a whitespace-only folder is stored
        // as null.
        _displayFolder = value ?? "";
        if (_displayFolder != (Hierarchy.DisplayFolder ?? ""))
        {
            Hierarchy.DisplayFolder = string.IsNullOrWhiteSpace(_displayFolder) ? null : _displayFolder;
            await MarkDirty();
        }
    }

    private async Task UpdateIsHidden()
    {
        if (_isHidden != Hierarchy.IsHidden)
        {
            Hierarchy.IsHidden = _isHidden;
            await MarkDirty();
        }
    }

    private void ShowAddLevelPopover()
    {
        // Clearing the search on open makes the popover start with every available column listed.
        _columnSearchText = "";
        _showAddLevelPopover = true;
    }

    private IEnumerable<Column> GetAvailableColumns()
    {
        if (Table == null) return [];

        // Columns already used by a level are excluded case-insensitively, so "Year" hides "year".
        var usedColumns = _levels.Select(l => l.SourceColumnName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The query is lazy, so it reads _columnSearchText when it is enumerated; an empty search
        // matches every non-RowNumber column.
        return Table.Columns
            .Where(c => c.Type != ColumnType.RowNumber)
            .Where(c => !usedColumns.Contains(c.Name))
            .Where(c => string.IsNullOrWhiteSpace(_columnSearchText) ||
                        c.Name.Contains(_columnSearchText, StringComparison.OrdinalIgnoreCase));
    }

    private async Task AddLevel(Column column)
    {
        _showAddLevelPopover = false;

        // With no Source set, the next sync creates a new Level for this entry.
        var newLevel = new LevelEditModel
        {
            Name = column.Name,
            SourceColumnName = column.Name,
            Description = ""
        };

        _levels.Add(newLevel);
        await SyncLevelsToHierarchy();
    }

    private async Task OnSourceColumnChanged(int index, string columnName)
    {
        // An out-of-range index is ignored without any message.
        if (index >= 0 && index < _levels.Count)
        {
            _levels[index].SourceColumnName = columnName;
            await SyncLevelsToHierarchy();
        }
    }

    private async Task RemoveLevel(int index)
    {
        if (index < 0 || index >= _levels.Count)
            return;

        var confirmed = await DialogService.ShowMessageBoxAsync("Remove Level",
            $"Remove level '{_levels[index].Name}' from this hierarchy?",
            yesText: "Remove", cancelText: "Cancel");
        // The result is nullable; both cancel and a dismissed dialog (null) leave the level in
        // place.
        if (confirmed != true)
            return;

        _levels.RemoveAt(index);
        await SyncLevelsToHierarchy();
    }

    private async Task MoveLevel(int index, int direction)
    {
        // Direction is added to the index, so -1 moves up one place and 1 moves down one place;
        // for example index 0 with -1 gives -1 and is rejected.
        int newIndex = index + direction;
        if (newIndex < 0 || newIndex >= _levels.Count)
            return;

        var level = _levels[index];
        _levels.RemoveAt(index);
        _levels.Insert(newIndex, level);
        await SyncLevelsToHierarchy();
    }

    private async Task SyncLevelsToHierarchy()
    {
        // The collection is cleared and re-added so that each Ordinal equals its list position:
        // moving C up in A,B,C yields A,C,B with ordinals 0,1,2.
        Hierarchy.Levels.Clear();

        for (int i = 0; i < _levels.Count; i++)
        {
            var editModel = _levels[i];
            // With no Table every lookup is null, so the hierarchy ends up with no levels.
            var sourceColumn = Table?.Columns.Find(editModel.SourceColumnName);

            // An entry whose column is not found stays in _levels but is not written to the
            // hierarchy.
            if (sourceColumn != null)
            {
                var level = editModel.Source ?? new Level();
                level.Name = editModel.Name;
                level.Ordinal = i;
                level.Column = sourceColumn;
                level.Description = string.IsNullOrWhiteSpace(editModel.Description) ? null : editModel.Description;
                // Storing the created Level makes later syncs update the same object.
                editModel.Source = level;
                Hierarchy.Levels.Add(level);
            }
        }

        await MarkDirty();
    }

    private bool HasDuplicateSourceColumns()
    {
        var columnNames = _levels.Select(l => l.SourceColumnName).ToList();
        // Compares the total count with the case-insensitive distinct count: "Year","year" gives 2
        // versus 1, so the result is true.
        return columnNames.Count != columnNames.Distinct(StringComparer.OrdinalIgnoreCase).Count();
    }

    private bool IsDuplicateSourceColumn(string columnName)
    {
        // True only when the name appears on more than one level, compared case-insensitively.
        return _levels.Count(l => l.SourceColumnName.Equals(columnName, StringComparison.OrdinalIgnoreCase)) > 1;
    }

    private string GetColumnIcon(Column column)
    {
        // Calculated columns get the calculator icon, and every other column type gets the tag
        // icon.
        return column is CalculatedColumn ? Icons.Material.Filled.Calculate : Icons.Material.Filled.Tag;
    }

    private void Close()
    {
        // Closing hides the whole properties panel through the settings, and the session
        // notification lets listeners re-render.
        SettingsService.Settings.PropertiesPanelVisible = false;
        SessionService.NotifySessionChanged();
    }

    private async Task MarkDirty()
    {
        // The model is flagged only when a session model is active, but the parent callback and
        // the session notification always run.
        if (SessionService.ActiveModel != null) SessionService.MarkDirty(SessionService.ActiveModel.Id);
        await OnChanged.InvokeAsync();
        SessionService.NotifySessionChanged();
    }

    private class LevelEditModel
    {
        /// <summary>
        /// The edit model holds the form values apart from the TOM Level; Source stays null until
        /// the first sync creates or reuses a Level.
        /// </summary>
        public string Name { get; set; } = "";
        public string SourceColumnName { get; set; } = "";
        public string Description { get; set; } = "";
        public Level? Source { get; set; }
    }

    // === TMDL ===

    private async Task OpenTmdlDialog()
    {
        var options = new DialogOptions { CloseButton = true, MaxWidth = MaxWidth.ExtraExtraLarge, FullWidth = true };
        var parameters = new DialogParameters<TmdlViewerDialog>
        {
            { x => x.Title, $"TMDL — {Hierarchy.Name}" },
            { x => x.Value, _tmdlContent }
        };
        // The dialog opens with the current buffer and returns the edited text as Data.
        var dialog = await DialogService.ShowAsync<TmdlViewerDialog>("TMDL Editor", parameters, options);
        var result = await dialog.Result;
        // A cancelled dialog, or a result that is not a string, leaves the buffer untouched.
        if (result?.Canceled == false && result.Data is string newTmdl)
        {
            _tmdlContent = newTmdl;
            await ApplyTmdl();
        }
    }

    private string GetTmdlContent()
    {
        return ModelService.SerializeObjectToTmdl(Hierarchy);
    }

    private void OnViewModeChanged(string mode)
    {
        // The buffer is reloaded only on entering TMDL mode, so choosing TMDL again keeps unsaved
        // text.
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
        // Dirty state is recomputed against the baseline, so typing the original text back clears
        // it.
        _tmdlDirty = _tmdlContent != _tmdlOriginal;
        _tmdlError = null;
    }

    private async Task ApplyTmdl()
    {
        var result = ModelService.ApplyTmdlToObject(Hierarchy, _tmdlContent);
        // On failure the buffer, baseline and dirty flag stay as they are, so the user can correct
        // the text.
        if (!result.Success)
        {
            _tmdlError = result.Error;
            Notifications.Add($"TMDL error: {result.Error}", Severity.Error);
            return;
        }

        _tmdlError = null;
        _tmdlOriginal = _tmdlContent;
        _tmdlDirty = false;
        // The applied TMDL may change any property, including the levels, so every form field is
        // reloaded from the object.
        LoadFromHierarchy();
        await MarkDirty();
    }

    private void DiscardTmdl()
    {
        // Discard re-serializes the current object rather than restoring the baseline, so it
        // reflects form edits made since that baseline.
        _tmdlContent = GetTmdlContent();
        _tmdlOriginal = _tmdlContent;
        _tmdlDirty = false;
        _tmdlError = null;
    }
}
