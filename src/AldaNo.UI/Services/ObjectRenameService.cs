/*
 * Renames a column or measure in a fixed order: validate the new name, analyse which DAX
 * expressions would change and ask the user if any would, set the name, rebind the active object
 * path, then rewrite references only when the user chose to. Each method returns a RenameOutcome
 * telling the caller whether nothing changed, the name was refused, the user cancelled or the
 * rename happened. A column rename then also updates a date table's date key and calls the
 * injected ontology callback.
 */
using Microsoft.AnalysisServices.Tabular;
using MudBlazor;
using AldaNo.Core.Helpers;
using AldaNo.Core.Services;
using AldaNo.UI.Components.Dialogs;

namespace AldaNo.UI.Services;

/// <summary>
/// Renames a column or measure and, after explicit user consent, propagates the rename into the DAX
/// expressions that reference it. A column rename also follows a date table's date key and syncs
/// ontology references to the renamed column.
/// </summary>
public class ObjectRenameService
{
    private readonly ModelSessionService _session;
    private readonly IDialogService _dialogs;
    private readonly NotificationService _notifications;
    private readonly DebugLogService _debugLog;
    /// <summary>
    /// Called with the table name, old column name and new column name; it returns how many
    /// ontology references changed, and only a count above zero is reported.
    /// </summary>
    private readonly Func<string, string, string, Task<int>> _syncOntologyColumnRename;

    public ObjectRenameService(
        ModelSessionService session,
        IDialogService dialogs,
        NotificationService notifications,
        DebugLogService debugLog,
        Func<string, string, string, Task<int>> syncOntologyColumnRename)
    {
        _session = session;
        _dialogs = dialogs;
        _notifications = notifications;
        _debugLog = debugLog;
        _syncOntologyColumnRename = syncOntologyColumnRename;
    }

    public async Task<RenameOutcome> RenameColumnAsync(
        Table table,
        Column column,
        string newName,
        string logCategory)
    {
        // Blank names and names equal to the current one end here, before any check or prompt.
        if (string.IsNullOrWhiteSpace(newName) || newName == column.Name)
            return RenameOutcome.Unchanged;

        var oldName = column.Name;
        // Null when no model is loaded; every step that needs the model is then skipped, but the
        // name is still set.
        var model = _session.ActiveModel?.TomModel?.Model;

        if (model != null && table != null)
        {
            var refusal = TableObjectNameValidator.Validate(
                model, table, newName,
                TableObjectNameValidator.ObjectKind.Column, column);
            if (refusal != null)
            {
                _notifications.Add(refusal, Severity.Warning);
                return RenameOutcome.Refused;
            }
        }

        var updateReferences = false;
        if (model != null && table != null)
        {
            var analysis = DaxRenamePropagator.AnalyzeColumnRename(model, table.Name, oldName, newName);
            // The prompt appears only when the analysis finds at least one expression to rewrite;
            // otherwise references are left alone.
            if (analysis.TotalRewritten > 0)
            {
                var choice = await RenameReferencesPrompt.ShowAsync(_dialogs, oldName, newName, analysis);
                // A null choice means the dialog was dismissed, and nothing has been changed at
                // this point, so the column keeps its old name.
                if (choice == null) return RenameOutcome.Cancelled;
                updateReferences = (choice == RenameReferencesDialog.Choice.UpdateReferences);
            }
        }

        try
        {
            // An ArgumentException from the setter is reported as a duplicate name and returns
            // Refused, before the path is rebound or any reference is rewritten.
            column.Name = newName;
        }
        catch (ArgumentException ex)
        {
            _debugLog.LogWarning(logCategory, $"Duplicate column name '{newName}': {ex.Message}");
            _notifications.Add($"A column named '{newName}' already exists in this table.", Severity.Warning);
            return RenameOutcome.Refused;
        }

        // Rebind the properties pane to the renamed column when it's still the active object.
        var session = _session.ActiveModel;
        // For example, renaming Amt to Amount in table Sales turns an active path of
        // Tables/Sales/Columns/Amt into Tables/Sales/Columns/Amount; a path pointing anywhere else
        // is kept.
        if (session != null && table != null && session.ActiveObjectPath == $"Tables/{table.Name}/Columns/{oldName}")
            session.ActiveObjectPath = $"Tables/{table.Name}/Columns/{newName}";

        if (updateReferences && model != null && table != null)
        {
            // Runs after the name is set, and only when the user picked UpdateReferences; the
            // updated objects are logged and a summary is shown.
            var result = DaxRenamePropagator.PropagateColumnRename(model, table.Name, oldName, newName);
            _debugLog.Log(logCategory,
                $"Rename '{table.Name}'[{oldName}]→[{newName}] updated: {string.Join("; ", result.UpdatedObjects)}");
            _notifications.Add(RenameReferencesPrompt.Summary(result), Severity.Success);
        }

        // Without a table, the date-key and ontology steps, which both need it, are skipped.
        if (table == null) return RenameOutcome.Renamed;

        // If the renamed column was the configured Date key of a date table, follow the rename.
        if (DateTableAnnotation.HandleColumnRename(table, oldName, newName))
            _debugLog.Log(logCategory, $"Date-table date key updated: '{oldName}' → '{newName}' on '{table.Name}'");

        try
        {
            // A failing ontology sync is only logged: the column is already renamed, so the method
            // still returns Renamed.
            var ontologyUpdates = await _syncOntologyColumnRename(table.Name, oldName, newName);
            if (ontologyUpdates > 0)
                _notifications.Add($"Updated {ontologyUpdates} ontology reference(s) to '{newName}'", Severity.Info);
        }
        catch (Exception ex)
        {
            _debugLog.LogError(logCategory, "Ontology rename sync failed", ex.ToString());
        }

        return RenameOutcome.Renamed;
    }

    public async Task<RenameOutcome> RenameMeasureAsync(
        Table table,
        Measure measure,
        string newName,
        string logCategory)
    {
        if (string.IsNullOrWhiteSpace(newName) || newName == measure.Name)
            return RenameOutcome.Unchanged;

        var oldName = measure.Name;
        var model = _session.ActiveModel?.TomModel?.Model;

        if (model != null && table != null)
        {
            var refusal = MeasureNameValidator.Validate(model, table, newName, measure);
            if (refusal != null)
            {
                _notifications.Add(refusal, Severity.Warning);
                return RenameOutcome.Refused;
            }
        }

        var updateReferences = false;
        if (model != null)
        {
            // Unlike the column path, this analysis needs only the model and the measure names,
            // with no table, so it runs even when table is null.
            var analysis = DaxRenamePropagator.AnalyzeMeasureRename(model, oldName, newName);
            if (analysis.TotalRewritten > 0)
            {
                var choice = await RenameReferencesPrompt.ShowAsync(_dialogs, oldName, newName, analysis);
                if (choice == null) return RenameOutcome.Cancelled;
                updateReferences = (choice == RenameReferencesDialog.Choice.UpdateReferences);
            }
        }

        try
        {
            measure.Name = newName;
        }
        catch (ArgumentException ex)
        {
            _debugLog.LogWarning(logCategory, $"Duplicate measure name '{newName}': {ex.Message}");
            _notifications.Add($"A measure named '{newName}' already exists in this table.", Severity.Warning);
            return RenameOutcome.Refused;
        }

        var session = _session.ActiveModel;
        // The path is rebound only when a table is given, because the path includes the table
        // name.
        if (session != null && table != null && session.ActiveObjectPath == $"Tables/{table.Name}/Measures/{oldName}")
            session.ActiveObjectPath = $"Tables/{table.Name}/Measures/{newName}";

        if (updateReferences && model != null)
        {
            var result = DaxRenamePropagator.PropagateMeasureRename(model, oldName, newName);
            _debugLog.Log(logCategory,
                $"Rename [{oldName}]→[{newName}] updated: {string.Join("; ", result.UpdatedObjects)}");
            _notifications.Add(RenameReferencesPrompt.Summary(result), Severity.Success);
        }

        return RenameOutcome.Renamed;
    }
}
