/*
 * Carries out the actions offered on objects in the model diagram: selecting, creating and
 * deleting measures, columns, hierarchies, tables and relationships, plus hiding fields and
 * reordering hierarchy levels. Every action works on the Tabular object model of the session's
 * active model. It looks objects up by name and returns early with null, false or an empty list
 * when something is missing. Changes are made in memory, then the session is marked dirty, and
 * many actions call NotifySessionChanged so listeners reload. Deleting measures or columns, and
 * adding hierarchy levels to a model with a file path, also save through IModelService.
 * Destructive actions ask for confirmation first, and failures are logged under one category and
 * shown as notifications.
 */
using MudBlazor;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Components.Dialogs;
using Tabular = Microsoft.AnalysisServices.Tabular;

namespace AldaNo.UI.Services;

public class DiagramObjectActions
{
    /// <summary>
    /// Source of the active model. Each action starts from ActiveModel and reports back through
    /// MarkDirty and NotifySessionChanged.
    /// </summary>
    private readonly ModelSessionService _session;
    private readonly IModelService _modelService;
    private readonly ISettingsService _settings;
    private readonly NotificationService _notifications;
    private readonly IDialogService _dialogs;
    private readonly DebugLogService _debugLog;
    /// <summary>
    /// The diagram's multi-field selection. It is cleared after columns are added to a hierarchy
    /// and after a successful hide/show.
    /// </summary>
    private readonly FieldSelectionService _fieldSelection;
    /// <summary>
    /// Category string passed with every debug-log error from this class.
    /// </summary>
    private const string LogCategory = "DiagramObjectActions";

    public DiagramObjectActions(ModelSessionService session, IModelService modelService, ISettingsService settings,
        NotificationService notifications, IDialogService dialogs, DebugLogService debugLog,
        FieldSelectionService fieldSelection)
    {
        _session = session;
        _modelService = modelService;
        _settings = settings;
        _notifications = notifications;
        _dialogs = dialogs;
        _debugLog = debugLog;
        _fieldSelection = fieldSelection;
    }

    /// <summary>
    /// Points ActiveObjectPath at the object by building a path string. An empty objectName selects
    /// the table itself. isHierarchy is tested before isMeasure, so if both are true the hierarchy
    /// path wins. For example, ("Sales", "Amount", isMeasure: true) gives
    /// "Tables/Sales/Measures/Amount".
    /// </summary>
    public async Task SelectAsync(string tableName, string? objectName, bool isMeasure, bool isHierarchy, bool openPanel = true)
    {
        var model = _session.ActiveModel;
        if (model == null || string.IsNullOrWhiteSpace(tableName))
            return;
        if (string.IsNullOrWhiteSpace(objectName))
            model.ActiveObjectPath = $"Tables/{tableName}";
        else if (isHierarchy)
            model.ActiveObjectPath = $"Tables/{tableName}/Hierarchies/{objectName}";
        else if (isMeasure)
            model.ActiveObjectPath = $"Tables/{tableName}/Measures/{objectName}";
        else
            model.ActiveObjectPath = $"Tables/{tableName}/Columns/{objectName}";

        // The setting is written and saved only when the panel is currently hidden, so selecting
        // while the panel is open causes no settings save.
        if (openPanel && !_settings.Settings.PropertiesPanelVisible)
        {
            _settings.Settings.PropertiesPanelVisible = true;
            await _settings.SaveAsync();
        }
        // Raised on every successful call, even when the path did not change, so listeners always
        // re-read the selection.
        _session.NotifySessionChanged();
    }

    /// <summary>Adds <paramref name="columns"/> to a hierarchy as levels (in order), then saves to disk when the
    /// model has a backing file.</summary>
    public async Task<IReadOnlyList<string>> AddColumnsToHierarchyAsync(string tableName, string hierarchyName, IReadOnlyList<string> columns)
    {
        // Collects the columns actually added. It stays empty, and is returned as is, when the
        // model, table or hierarchy cannot be found.
        var added = new List<string>();
        var model = _session.ActiveModel;
        if (model?.TomModel?.Model == null || string.IsNullOrEmpty(tableName))
            return added;
        var table = model.TomModel.Model.Tables.Find(tableName);
        var hierarchy = table?.Hierarchies.Find(hierarchyName);
        if (table == null || hierarchy == null)
            return added;
        foreach (var columnName in columns)
        {
            // Columns already used as a level are skipped. A column repeated in the input is added
            // once, because its first occurrence becomes a level before the repeat is checked.
            if (hierarchy.Levels.Any(l => l.Column?.Name == columnName)) continue;
            var col = table.Columns.Find(columnName);
            if (col == null) continue;
            // Ordinal is the current level count, so each new level goes at the end. With two
            // existing levels, the next two added get ordinals 2 and 3. The level is named after
            // its column.
            hierarchy.Levels.Add(new Tabular.Level { Name = columnName, Column = col, Ordinal = hierarchy.Levels.Count });
            added.Add(columnName);
        }
        // With nothing added, no save, selection clear, session notification or message happens.
        if (added.Count == 0)
            return added;

        var saveFailed = false;
        try
        {
            // Saves only when the model has a file path; otherwise the change is just marked dirty
            // for a later save.
            if (!string.IsNullOrEmpty(model.FilePath))
            {
                await _modelService.SaveAsync(model);
                _session.MarkDirty(model.Id, false);
            }
            else
                _session.MarkDirty(model.Id);
        }
        catch (Exception ex)
        {
            _debugLog.LogError(LogCategory, $"Add to hierarchy save failed: {ex.Message}", ex.ToString());
            _notifications.Add($"Save failed: {ex.Message}", Severity.Error);
            // The levels stay added in memory after a failed save, so the model is kept marked
            // dirty.
            _session.MarkDirty(model.Id);
            saveFailed = true;
        }
        // The selection is cleared even when the save failed, because the levels stay added in
        // memory; the success message is shown only when the save did not fail.
        _fieldSelection.Clear();
        _session.NotifySessionChanged();
        if (!saveFailed)
            _notifications.Add($"Added {added.Count} column{(added.Count == 1 ? "" : "s")} to '{hierarchyName}'", Severity.Success);
        return added;
    }

    /// <summary>
    /// Adds a measure with a unique name based on "NewMeasure" and the placeholder expression "0",
    /// then selects it. Returns the new name, or null when the model or table is missing or the add
    /// throws.
    /// </summary>
    public async Task<string?> CreateMeasureAsync(string tableName)
    {
        var model = _session.ActiveModel;
        var tomModel = model?.TomModel?.Model;
        if (tomModel == null || string.IsNullOrEmpty(tableName)) return null;
        var table = tomModel.Tables.Find(tableName);
        if (table == null) return null;
        try
        {
            var name = MeasureNameValidator.UniqueName(tomModel, table, "NewMeasure");
            table.Measures.Add(new Tabular.Measure
            {
                Name = name, Expression = "0", Description = "",
                FormatString = FormatStringHelper.DefaultFormatString(Tabular.DataType.Unknown)
            });
            // model is non-null here because tomModel was reached through it.
            _session.MarkDirty(model!.Id);
            _notifications.Add($"Created measure '{name}'", Severity.Success);
            // Set before SelectAsync, which raises NotifySessionChanged, so the flag is already in
            // place when listeners react to the new selection.
            model.IsNewActiveObject = true;
            await this.SelectAsync(tableName, name, isMeasure: true, isHierarchy: false);
            return name;
        }
        catch (Exception ex)
        {
            _debugLog.LogError(LogCategory, $"Create measure failed: {ex.Message}", ex.ToString());
            _notifications.Add($"Couldn't create the measure: {ex.Message}", Severity.Error);
            return null;
        }
    }

    /// <summary>
    /// Same flow as CreateMeasureAsync, but for a calculated column. Tables with any Direct Lake
    /// partition are refused with a warning before anything changes.
    /// </summary>
    public async Task<string?> CreateCalculatedColumnAsync(string tableName)
    {
        var model = _session.ActiveModel;
        var tomModel = model?.TomModel?.Model;
        if (tomModel == null || string.IsNullOrEmpty(tableName)) return null;
        var table = tomModel.Tables.Find(tableName);
        if (table == null) return null;
        if (table.Partitions.Any(p => p.Mode == Tabular.ModeType.DirectLake))
        {
            _notifications.Add($"'{table.Name}' is a Direct Lake table — Direct Lake does not support calculated columns.", Severity.Warning);
            return null;
        }
        try
        {
            var baseName = "NewColumn";
            var name = baseName;
            var n = 1;
            // Tries "NewColumn", then "NewColumn1", "NewColumn2" and so on. If "NewColumn" and
            // "NewColumn1" exist, the result is "NewColumn2". Only the table's columns are checked
            // here.
            while (table.Columns.Find(name) != null)
                name = $"{baseName}{n++}";
            // The Int64 data type and its default format match the placeholder expression "0".
            // SummarizeBy comes from the user's default-setting label.
            table.Columns.Add(new Tabular.CalculatedColumn
            {
                Name = name,
                Expression = "0",
                DataType = Tabular.DataType.Int64,
                FormatString = FormatStringHelper.DefaultFormatString(Tabular.DataType.Int64),
                SummarizeBy = SummarizeByMapper.FromLabel(_settings.Settings.DefaultCalculatedColumnSummarizeBy)
            });
            _session.MarkDirty(model!.Id);
            _notifications.Add($"Created calculated column '{name}'", Severity.Success);
            model.IsNewActiveObject = true;
            await this.SelectAsync(tableName, name, isMeasure: false, isHierarchy: false);
            return name;
        }
        catch (Exception ex)
        {
            _debugLog.LogError(LogCategory, $"Create calculated column failed: {ex.Message}", ex.ToString());
            _notifications.Add($"Couldn't create the calculated column: {ex.Message}", Severity.Error);
            return null;
        }
    }

    /// <summary>
    /// Synchronous: adds an empty hierarchy with a unique name and marks the model dirty. It does
    /// not select the hierarchy, notify the session or save, and leaves those to the caller through
    /// the returned name.
    /// </summary>
    public string? AddHierarchy(string tableName)
    {
        var model = _session.ActiveModel;
        var tomModel = model?.TomModel?.Model;
        if (tomModel == null || string.IsNullOrEmpty(tableName)) return null;
        var table = tomModel.Tables.Find(tableName);
        if (table == null) return null;
        var name = TableObjectNameValidator.UniqueName(tomModel, table, "New Hierarchy", TableObjectNameValidator.ObjectKind.Hierarchy);
        table.Hierarchies.Add(new Tabular.Hierarchy { Name = name });
        _session.MarkDirty(model!.Id);
        return name;
    }

    public async Task<bool> DeleteHierarchyAsync(string tableName, string hierarchyName)
    {
        var model = _session.ActiveModel;
        var tomModel = model?.TomModel?.Model;
        if (tomModel == null || string.IsNullOrEmpty(tableName) || string.IsNullOrEmpty(hierarchyName)) return false;
        var table = tomModel.Tables.Find(tableName);
        var hierarchy = table?.Hierarchies.Find(hierarchyName);
        if (table == null || hierarchy == null) return false;
        // The dialog result is nullable, and the check below treats both a dismissed dialog (null)
        // and Cancel as a refusal.
        var confirm = await _dialogs.ShowMessageBoxAsync("Delete Hierarchy",
            $"Are you sure you want to delete '{hierarchy.Name}'? This cannot be undone.",
            yesText: "Delete", cancelText: "Cancel");
        if (confirm != true) return false;
        // Only marks dirty. There is no save, no NotifySessionChanged and no reset of
        // ActiveObjectPath here.
        table.Hierarchies.Remove(hierarchy);
        _session.MarkDirty(model!.Id);
        return true;
    }

    /// <summary>Deletes a measure after confirmation, then saves.</summary>
    public async Task<bool> DeleteMeasureAsync(string tableName, string measureName)
    {
        var model = _session.ActiveModel;
        var tomModel = model?.TomModel?.Model;
        if (tomModel == null || string.IsNullOrEmpty(tableName) || string.IsNullOrWhiteSpace(measureName)) return false;
        var table = tomModel.Tables.Find(tableName);
        var measure = table?.Measures.Find(measureName);
        // A missing table also yields a null measure, so table is known to be non-null past this
        // check.
        if (measure == null) return false;
        var confirm = await _dialogs.ShowMessageBoxAsync("Delete Measure",
            $"Are you sure you want to delete '{measure.Name}'?",
            yesText: "Delete", cancelText: "Cancel");
        if (confirm != true) return false;
        try
        {
            table!.Measures.Remove(measure);
        }
        catch (Exception ex)
        {
            _debugLog.LogError(LogCategory, $"Delete measure failed: {ex.Message}", ex.ToString());
            _notifications.Add($"Couldn't delete the measure: {ex.Message}", Severity.Error);
            return false;
        }
        // Compared against the path SelectAsync builds from the same names, so a panel showing the
        // deleted measure is cleared.
        if (model!.ActiveObjectPath == $"Tables/{tableName}/Measures/{measureName}")
            model.ActiveObjectPath = null;
        _notifications.Add($"Deleted measure '{measure.Name}'", Severity.Success);
        _session.NotifySessionChanged();
        // The notification and session refresh come before the save, so the UI updates even if the
        // save then fails.
        await SaveAfterDeleteAsync(model);
        return true;
    }

    /// <summary>Deletes a column after confirmation, then saves.</summary>
    public async Task<bool> DeleteColumnAsync(string tableName, string columnName)
    {
        var model = _session.ActiveModel;
        var tomModel = model?.TomModel?.Model;
        if (tomModel == null || string.IsNullOrEmpty(tableName) || string.IsNullOrWhiteSpace(columnName)) return false;
        var table = tomModel.Tables.Find(tableName);
        var column = table?.Columns.Find(columnName);
        if (column == null) return false;
        var confirm = await _dialogs.ShowMessageBoxAsync("Delete Column",
            $"Are you sure you want to delete '{column.Name}'?",
            yesText: "Delete", cancelText: "Cancel");
        if (confirm != true) return false;
        try
        {
            // Removes the column through its own Table reference.
            column.Table.Columns.Remove(column);
        }
        catch (Exception ex)
        {
            _debugLog.LogError(LogCategory, $"Delete column failed: {ex.Message}", ex.ToString());
            _notifications.Add($"Couldn't delete the column: {ex.Message}", Severity.Error);
            return false;
        }
        // Clears the selection only if it pointed at exactly this column.
        if (model!.ActiveObjectPath == $"Tables/{tableName}/Columns/{columnName}")
            model.ActiveObjectPath = null;
        _notifications.Add($"Deleted column '{column.Name}'", Severity.Success);
        _session.NotifySessionChanged();
        await SaveAfterDeleteAsync(model);
        return true;
    }

    /// <summary>Asks the Model Explorer to refresh the schema of the given table.</summary>
    public void RefreshSchema(string tableName)
    {
        // An empty table name is ignored. Otherwise the request goes to the Model Explorer's
        // static hook.
        if (!string.IsNullOrEmpty(tableName))
            Components.ModelExplorer.RequestRefreshSchema(tableName);
    }

    /// <summary>Duplicates a table's structure under a new name via <see cref="TableDuplicator"/> (measures and
    /// relationships are not copied), marks the model dirty, and notifies the session so other components reload.</summary>
    /// <returns>the new table's name, or <c>null</c> if the duplicate failed or was cancelled.</returns>
    public async Task<string?> DuplicateTableAsync(string tableName)
    {
        var model = _session.ActiveModel;
        var tomModel = model?.TomModel?.Model;
        if (tomModel == null || string.IsNullOrEmpty(tableName)) return null;
        var table = tomModel.Tables.Find(tableName);
        if (table == null) return null;
        try
        {
            // The dialog receives the source name and the whole model, for example so it can check
            // the proposed name.
            var parameters = new DialogParameters { ["SourceTableName"] = table.Name, ["Model"] = tomModel };
            var dialog = await _dialogs.ShowAsync<DuplicateTableDialog>("Duplicate Table As", parameters,
                new DialogOptions { CloseOnEscapeKey = true });
            var result = await dialog.Result;
            // A closed dialog, a cancel, or data that is not a string leaves the model untouched
            // and returns null.
            if (result == null || result.Canceled || result.Data is not string newName) return null;

            // Errors from the duplicator are caught below and reported, and nothing is marked
            // dirty in that case.
            var newTable = TableDuplicator.Duplicate(tomModel, table, newName);
            _session.MarkDirty(model!.Id);
            _notifications.Add($"Duplicated '{table.Name}' as '{newTable.Name}' (measures and relationships are not copied)", Severity.Success);
            _session.NotifySessionChanged();
            return newTable.Name;
        }
        catch (Exception ex)
        {
            _debugLog.LogError(LogCategory, $"Duplicate table failed: {ex.Message}", ex.ToString());
            _notifications.Add($"Duplicate failed: {ex.Message}", Severity.Error);
            return null;
        }
    }

    /// <summary>
    /// Asks for confirmation, then removes the table's relationships and the table itself, and
    /// marks the model dirty. There is no save here.
    /// </summary>
    public async Task<bool> DeleteTableAsync(string tableName)
    {
        var model = _session.ActiveModel;
        var db = model?.TomModel;
        if (db?.Model == null || string.IsNullOrEmpty(tableName)) return false;
        var table = db.Model.Tables.Find(tableName);
        if (table == null) return false;
        var confirm = await _dialogs.ShowMessageBoxAsync("Delete Table",
            $"Are you sure you want to delete '{table.Name}'? This will also remove all relationships connected to it. This cannot be undone.",
            yesText: "Delete", cancelText: "Cancel");
        if (confirm != true) return false;
        // Remove relationships referencing this table first.
        var removedRelationships = _modelService.RemoveRelationshipsForTable(db, table.Name);
        if (removedRelationships.Count > 0)
            _notifications.Add($"Removed {removedRelationships.Count} relationship(s) connected to '{table.Name}'", Severity.Info);
        db.Model.Tables.Remove(table);
        _session.MarkDirty(model!.Id);
        var tablePath = $"Tables/{tableName}";
        // The "/" suffix keeps prefix matches exact: with tableName "Sales",
        // "Tables/Sales/Columns/Id" is cleared but "Tables/SalesHistory" is not. The session is
        // notified only when the selection was reset.
        if (model.ActiveObjectPath == tablePath || model.ActiveObjectPath?.StartsWith(tablePath + "/") == true)
        {
            model.ActiveObjectPath = null;
            _session.NotifySessionChanged();
        }
        return true;
    }

    public async Task HideShowAsync(IReadOnlyList<FieldKey> fields, bool hidden)
    {
        try
        {
            // ApplyHidden returns how many fields changed. The selection is cleared only when this
            // call does not throw.
            var affected = await _fieldSelection.ApplyHidden(fields, hidden);
            _fieldSelection.Clear();
            // A count of zero gives no message. One field reads "Hid 1 field", and more read for
            // example "Showed 3 fields".
            if (affected > 0)
                _notifications.Add($"{(hidden ? "Hid" : "Showed")} {affected} field{(affected == 1 ? "" : "s")}", Severity.Success);
        }
        catch (Exception ex)
        {
            _debugLog.LogError(LogCategory, $"Hide/Show save failed: {ex.Message}", ex.ToString());
            _notifications.Add($"Save failed: {ex.Message}", Severity.Error);
            // The hidden state stays changed in memory, so the model is left marked unsaved.
            if (_session.ActiveModel is { } model) _session.MarkDirty(model.Id);
        }
    }

    /// <summary>Moves a hierarchy level by <paramref name="direction"/> positions. <paramref name="displayOrder"/>
    /// is the level list as currently shown in the diagram; see <see cref="HierarchyLevelReorder"/> for the
    /// reordering itself.</summary>
    public bool MoveLevel(string tableName, string hierarchyName, string levelName, int direction, IList<string> displayOrder)
    {
        // Any exception, including from the lookup, is logged and turned into false without a user
        // notification.
        try
        {
            var model = _session.ActiveModel;
            var hierarchy = model?.TomModel?.Model?.Tables.Find(tableName)?.Hierarchies.Find(hierarchyName);
            if (model == null || hierarchy == null || string.IsNullOrEmpty(levelName)) return false;
            // A false result from Move leaves the model unmarked, so a move that changes nothing
            // does not dirty it.
            if (!HierarchyLevelReorder.Move(hierarchy, displayOrder, levelName, direction))
                return false;
            _session.MarkDirty(model.Id);
            return true;
        }
        catch (Exception ex)
        {
            _debugLog.LogError(LogCategory, $"Move level failed: {ex.Message}", ex.ToString());
            return false;
        }
    }

    /// <summary>Sets a relationship's <c>IsActive</c> flag.</summary>
    public bool SetRelationshipActive(string relationshipName, bool active)
        => UpdateRelationship(relationshipName, def => def with { IsActive = active }, active ? "Relationship made active" : "Relationship made inactive");

    /// <summary>Sets a relationship's cross-filter direction to Single or Both.</summary>
    public bool SetRelationshipCrossFilter(string relationshipName, bool both)
        => UpdateRelationship(relationshipName, def => def with { CrossFilteringBehavior = both ? Tabular.CrossFilteringBehavior.BothDirections : Tabular.CrossFilteringBehavior.OneDirection },
            both ? "Cross-filter direction set to Both" : "Cross-filter direction set to Single");

    /// <summary>Shared read-modify-write for the relationship commands: reads the relationship into a
    /// <see cref="RelationshipDefinition"/>, applies <paramref name="change"/>, writes it through
    /// <see cref="IModelService.UpdateRelationship"/>, and marks dirty + notifies on success.</summary>
    private bool UpdateRelationship(string relationshipName, Func<RelationshipDefinition, RelationshipDefinition> change, string donePhrase)
    {
        // Used by SetRelationshipActive and SetRelationshipCrossFilter. Returns true only when the
        // relationship changed and the update succeeded.
        var model = _session.ActiveModel;
        var db = model?.TomModel;
        if (db == null || string.IsNullOrEmpty(relationshipName)) return false;
        // Only single-column relationships can be edited this way; any other kind, or a missing
        // name, returns false.
        if (db.Model.Relationships.Find(relationshipName) is not Tabular.SingleColumnRelationship rel) return false;
        var def = new RelationshipDefinition(rel.FromTable.Name, rel.FromColumn.Name, rel.ToTable.Name, rel.ToColumn.Name,
            rel.FromCardinality, rel.ToCardinality, rel.CrossFilteringBehavior, rel.IsActive, rel.SecurityFilteringBehavior);
        var updated = change(def);
        // Relies on value equality of the definition. Setting IsActive to true on an already
        // active relationship compares equal, so it returns false with no dirty mark or message.
        if (updated == def) return false; // no-op
        try
        {
            // The model service applies the whole definition, so every field read above is written
            // back, not only the changed one.
            _modelService.UpdateRelationship(db, relationshipName, updated);
            _session.MarkDirty(model!.Id);
            _notifications.Add(donePhrase, Severity.Success);
            _session.NotifySessionChanged();
            return true;
        }
        catch (Exception ex)
        {
            _debugLog.LogError(LogCategory, $"Update relationship failed: {ex.Message}", ex.ToString());
            _notifications.Add($"Couldn't update the relationship: {ex.Message}", Severity.Error);
            return false;
        }
    }

    /// <summary>
    /// Asks for confirmation, then removes the relationship, marks dirty and clears a matching
    /// selection. There is no save here.
    /// </summary>
    public async Task<bool> DeleteRelationshipAsync(string relationshipName)
    {
        var model = _session.ActiveModel;
        var db = model?.TomModel;
        if (db == null || string.IsNullOrEmpty(relationshipName)) return false;
        var relationship = db.Model.Relationships.Find(relationshipName);
        if (relationship == null) return false;
        var confirm = await _dialogs.ShowMessageBoxAsync("Delete Relationship", "Are you sure you want to delete this relationship?", yesText: "Delete", cancelText: "Cancel");
        if (confirm != true) return false;
        try
        {
            db.Model.Relationships.Remove(relationship);
            _session.MarkDirty(model!.Id);
            // Relationship selection paths come from RelationshipPath, so they are compared the
            // same way here.
            if (model.ActiveObjectPath == RelationshipPath.ForExisting(relationshipName)) model.ActiveObjectPath = null;
            _notifications.Add("Relationship deleted", Severity.Success);
            _session.NotifySessionChanged();
            return true;
        }
        catch (Exception ex)
        {
            _debugLog.LogError(LogCategory, $"Delete relationship failed: {ex.Message}", ex.ToString());
            _notifications.Add($"Failed to delete relationship: {ex.Message}", Severity.Error);
            return false;
        }
    }

    /// <summary>
    /// Save step shared by the measure and column deletes. On success it calls MarkDirty with
    /// false.
    /// </summary>
    private async Task SaveAfterDeleteAsync(OpenModelState model)
    {
        try
        {
            await _modelService.SaveAsync(model);
            _session.MarkDirty(model.Id, false);
        }
        catch (Exception ex)
        {
            // the delete stays applied in memory; keep the model dirty and tell the user to save manually
            _session.MarkDirty(model.Id);
            // Logged after the dirty mark, so the model stays flagged as unsaved even if logging
            // fails.
            _debugLog.LogError(LogCategory, $"Autosave after delete failed: {ex.Message}", ex.ToString());
            _notifications.Add("The delete was applied but the model couldn't be saved automatically — please save manually.", Severity.Warning);
        }
    }
}
