/*
 * Lets the user edit the perspectives of the model in the active session: pick which tables,
 * columns, measures and hierarchies each one shows, rename it, add or delete it, and view the set
 * as TMDL-style text. LoadPerspectives reads the model's perspectives and a table tree, and
 * LoadPerspectiveState copies one perspective into hash sets that the checkbox handlers edit.
 * Nothing is written back until SaveChanges passes those sets to ModelService, while renames,
 * descriptions, adds and deletes change the model at once and mark the session dirty. The handlers
 * subscribed in OnInitialized are removed again in Dispose.
 */
using System.Text;
using BelveFen.TelemetryForge.Desktop;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Services;
using SemanticScript.Core;
using SemanticScript.Core.Completion;
using Column = Microsoft.AnalysisServices.Tabular.Column;
using Hierarchy = Microsoft.AnalysisServices.Tabular.Hierarchy;
using Perspective = Microsoft.AnalysisServices.Tabular.Perspective;

namespace AldaNo.UI.Components;

public partial class PerspectivesPanel : ComponentBase, IDisposable
{
    [Inject] private IFeatureTracker FeatureTracker { get; set; } = null!;
    [Inject] private ThemeService ThemeService { get; set; } = null!;
    [Inject] private IEditorContext EditorContext { get; set; } = null!;
    [Inject] private DebugLogService DebugLogService { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private NotificationService Notifications { get; set; } = null!;
    [Inject] private IModelService ModelService { get; set; } = null!;
    [Inject] private ModelSessionService SessionService { get; set; } = null!;

    /// <summary>
    /// Either "Form" or "TMDL"; only "TMDL" is acted on, in OnViewModeChanged.
    /// </summary>
    private string _viewMode = "Form";
    private string _tmdlContent = "";
    private string _name = "";
    private string _description = "";
    private Microsoft.AnalysisServices.Tabular.PerspectiveCollection? _perspectives;
    private string? _activeTabName;

    private string _searchText = "";
    /// <summary>
    /// Names of tables whose members are shown in the tree; cleared on every LoadPerspectiveState,
    /// so switching tabs collapses everything.
    /// </summary>
    private readonly HashSet<string> _expandedTables = new();
    private readonly HashSet<string> _selectedTables = new();
    /// <summary>
    /// Keyed by (table, name) tuples so that members with the same name in different tables stay
    /// apart.
    /// </summary>
    private readonly HashSet<(string Table, string Column)> _selectedColumns = new();
    private readonly HashSet<(string Table, string Measure)> _selectedMeasures = new();
    private readonly HashSet<(string Table, string Hierarchy)> _selectedHierarchies = new();
    /// <summary>
    /// Name snapshot of every table, rebuilt on each LoadPerspectives; the checkbox handlers and
    /// filters read this list, not the live model.
    /// </summary>
    private List<TableNode> _tableNodes = new();
    // Set by the checkboxes and cleared by a load or a save, so a session change keeps unsaved choices.
    private bool _selectionChanged;

    /// <summary>
    /// Non-null only while an inline rename is open, and holds the name the perspective had when it
    /// started.
    /// </summary>
    private string? _renamingTabName;
    private string _renameText = "";
    private ElementReference? _renameInput;

    /// <summary>
    /// Looked up by name on every access, so each rename must also update _activeTabName or this
    /// stops finding the perspective.
    /// </summary>
    private Microsoft.AnalysisServices.Tabular.Perspective? ActivePerspective =>
        _perspectives?.Find(_activeTabName ?? "");

    /// <summary>
    /// The two subscriptions here are paired with the unsubscriptions in Dispose.
    /// </summary>
    protected override void OnInitialized()
    {
        SessionService.SessionChanged += OnSessionChanged;
        ThemeService.ThemeChanged += OnThemeChanged;
        LoadPerspectives();
    }

    private void OnThemeChanged()
    {
        // InvokeAsync runs the re-render on the component's dispatcher, since the event may be
        // raised from outside it.
        InvokeAsync(StateHasChanged);
    }

    private void OnSessionChanged()
    {
        LoadPerspectives();
        InvokeAsync(StateHasChanged);
    }

    private void LoadPerspectives()
    {
        // Captured before _perspectives is replaced so the check at the end can tell whether the
        // active perspective object changed.
        var previous = ActivePerspective;
        var model = SessionService.ActiveModel?.TomModel?.Model;
        if (model == null)
        {
            // With no model loaded, the table tree and selection sets are left as they were.
            _perspectives = null;
            return;
        }

        _perspectives = model.Perspectives;

        // RowNumber columns are left out, so they are never offered as a choice.
        _tableNodes = model.Tables
            .Select(t => new TableNode
            {
                Name = t.Name,
                Columns = t.Columns.Where(c => c.Type != Microsoft.AnalysisServices.Tabular.ColumnType.RowNumber).Select(c => c.Name).ToList(),
                Measures = t.Measures.Select(m => m.Name).ToList(),
                Hierarchies = t.Hierarchies.Select(h => h.Name).ToList()
            })
            .ToList();

        // Restore active tab from selection path
        var path = SessionService.ActiveModel?.ActiveObjectPath;
        // A path such as "Perspectives/Sales" selects the tab "Sales"; if that perspective no
        // longer exists, the first one is used instead.
        if (path != null && path.StartsWith("Perspectives/"))
        {
            var name = path.Substring("Perspectives/".Length);
            if (_perspectives!.Find(name) != null)
                _activeTabName = name;
            else if (_perspectives.Count > 0)
                _activeTabName = _perspectives[0].Name;
        }
        else if (_activeTabName == null && _perspectives!.Count > 0)
        {
            _activeTabName = _perspectives[0].Name;
        }

        // Validate active tab still exists
        if (_activeTabName != null && _perspectives!.Find(_activeTabName) == null)
            _activeTabName = _perspectives.Count > 0 ? _perspectives[0].Name : null;

        // Selection state is reloaded when a different perspective is now active, or when there
        // are no unsaved checkbox changes. For example, a session change while the user has ticked
        // columns on the same perspective keeps those ticks, but after a rename to a new object or
        // a delete the model's state is loaded.
        if (ActivePerspective != null && (!ReferenceEquals(ActivePerspective, previous) || !_selectionChanged))
            LoadPerspectiveState(ActivePerspective);
    }

    /// <summary>
    /// Populate selection/expansion state from the active perspective.
    /// </summary>
    private void LoadPerspectiveState(Microsoft.AnalysisServices.Tabular.Perspective perspective)
    {
        // Resets every edit field and selection set from the perspective, so any unsaved checkbox
        // changes on the previous tab are lost.
        _name = perspective.Name;
        _description = perspective.Description ?? "";
        _searchText = "";
        _selectedTables.Clear();
        _selectedColumns.Clear();
        _selectedMeasures.Clear();
        _selectedHierarchies.Clear();
        _selectionChanged = false;

        foreach (var pt in perspective.PerspectiveTables)
        {
            // Entries whose table reference is null are skipped, as are members below with null
            // references.
            var tableName = pt.Table?.Name;
            if (tableName == null) continue;

            _selectedTables.Add(tableName);

            foreach (var pc in pt.PerspectiveColumns)
                if (pc.Column?.Name != null)
                    _selectedColumns.Add((tableName, pc.Column.Name));

            foreach (var pm in pt.PerspectiveMeasures)
                if (pm.Measure?.Name != null)
                    _selectedMeasures.Add((tableName, pm.Measure.Name));

            foreach (var ph in pt.PerspectiveHierarchies)
                if (ph.Hierarchy?.Name != null)
                    _selectedHierarchies.Add((tableName, ph.Hierarchy.Name));
        }

        _expandedTables.Clear();
    }

    private void SwitchTab(string name)
    {
        // Clicking the tab that is already active does nothing, so it doesn't throw away unsaved
        // checkbox changes.
        if (name == _activeTabName) return;
        _activeTabName = name;
        if (ActivePerspective != null)
            LoadPerspectiveState(ActivePerspective);

        // Storing the path lets a later LoadPerspectives return to this tab.
        if (SessionService.ActiveModel != null)
            SessionService.ActiveModel.ActiveObjectPath = $"Perspectives/{name}";

        StateHasChanged();
    }

    private void AddPerspective()
    {
        var tomModel = SessionService.ActiveModel?.TomModel;
        if (tomModel == null) return;

        try
        {
            // Picks the first free name: if "New Perspective" and "New Perspective 1" exist, i=1
            // gives a taken name, then i=2 gives "New Perspective 2".
            var baseName = "New Perspective";
            var name = baseName;
            var i = 1;
            while (tomModel.Model.Perspectives.Find(name) != null)
                name = $"{baseName} {i++}";

            ModelService.AddPerspective(tomModel, name);
            SessionService.MarkDirty(SessionService.ActiveModel!.Id);
            // The collection is read again after the add so the tab list and the new active tab
            // refer to the current model.
            _perspectives = tomModel.Model.Perspectives;
            _activeTabName = name;
            LoadPerspectiveState(tomModel.Model.Perspectives.Find(name)!);

            if (SessionService.ActiveModel != null)
                SessionService.ActiveModel.ActiveObjectPath = $"Perspectives/{name}";

            SessionService.NotifySessionChanged();
            FeatureTracker.TrackFeature("perspective-add");
            Notifications.Add($"Created perspective '{name}'", Severity.Success);
        }
        catch (Exception ex)
        {
            // On failure the model may or may not have the perspective; the panel only logs and
            // notifies, leaving its state unchanged.
            DebugLogService.LogError("PerspectivesPanel", $"Failed to create perspective: {ex.Message}", ex.ToString());
            Notifications.Add($"Failed to create perspective: {ex.Message}", Severity.Error);
        }
    }

    private void StartRename(Microsoft.AnalysisServices.Tabular.Perspective p)
    {
        _renamingTabName = p.Name;
        _renameText = p.Name;
    }

    private void OnRenameKeyDown(KeyboardEventArgs e)
    {
        // Enter commits the inline rename, Escape closes it with no change, and any other key is
        // ignored.
        if (e.Key == "Enter")
            FinishRename();
        else if (e.Key == "Escape")
        {
            _renamingTabName = null;
            StateHasChanged();
        }
    }

    private void FinishRename()
    {
        // Acts on the perspective named when the rename started, which can differ from the active
        // tab.
        if (_renamingTabName == null) return;

        var tomModel = SessionService.ActiveModel?.TomModel;
        var perspective = tomModel?.Model.Perspectives.Find(_renamingTabName);
        if (perspective == null || tomModel == null)
        {
            _renamingTabName = null;
            return;
        }

        // The text is trimmed; an empty or unchanged name, or a name already in use, closes the
        // editor without changing the model.
        var newName = _renameText.Trim();
        if (string.IsNullOrEmpty(newName) || newName == _renamingTabName)
        {
            _renamingTabName = null;
            return;
        }

        if (tomModel.Model.Perspectives.Find(newName) != null)
        {
            Notifications.Add($"A perspective named '{newName}' already exists.", Severity.Warning);
            _renamingTabName = null;
            return;
        }

        try
        {
            var oldName = perspective.Name;
            perspective.Name = newName;
            // The renamed perspective becomes the active tab, and the path is updated so a reload
            // keeps it selected.
            _activeTabName = newName;
            _name = newName;
            SessionService.MarkDirty(SessionService.ActiveModel!.Id);

            if (SessionService.ActiveModel != null)
                SessionService.ActiveModel.ActiveObjectPath = $"Perspectives/{newName}";

            SessionService.NotifySessionChanged();
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("PerspectivesPanel", $"Failed to rename perspective: {ex.Message}", ex.ToString());
            Notifications.Add($"Failed to rename: {ex.Message}", Severity.Error);
        }

        // Runs after both success and failure, so the inline editor always closes.
        _renamingTabName = null;
    }

    private async Task DeletePerspective()
    {
        if (ActivePerspective == null) return;
        var db = SessionService.ActiveModel?.TomModel;
        if (db == null) return;

        var name = ActivePerspective.Name;

        // Only an explicit "Delete" (true) proceeds; Cancel (false) or a dismissed dialog (null)
        // returns.
        var confirm = await DialogService.ShowMessageBoxAsync(
            "Delete Perspective",
            $"Are you sure you want to delete '{name}'?",
            yesText: "Delete", cancelText: "Cancel");
        if (confirm != true) return;

        try
        {
            ModelService.DeletePerspective(db, name);
            SessionService.MarkDirty(SessionService.ActiveModel!.Id);
            _perspectives = db.Model.Perspectives;

            // After a delete the first remaining perspective becomes active; with none left, the
            // path points to the perspectives list itself.
            if (_perspectives.Count > 0)
            {
                _activeTabName = _perspectives[0].Name;
                LoadPerspectiveState(_perspectives[0]);
                SessionService.ActiveModel.ActiveObjectPath = $"Perspectives/{_activeTabName}";
            }
            else
            {
                _activeTabName = null;
                SessionService.ActiveModel.ActiveObjectPath = "Perspectives";
            }

            SessionService.NotifySessionChanged();
            Notifications.Add($"Deleted perspective '{name}'", Severity.Success);
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("PerspectivesPanel", $"Failed to delete perspective: {ex.Message}", ex.ToString());
            Notifications.Add($"Failed to delete perspective: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Renames the active perspective from the form's name field; a blank or unchanged name is
    /// ignored.
    /// </summary>
    private void UpdateName()
    {
        if (ActivePerspective == null) return;
        var newName = _name.Trim();
        if (string.IsNullOrEmpty(newName) || newName == ActivePerspective.Name) return;

        var tomModel = SessionService.ActiveModel?.TomModel;
        if (tomModel == null) return;

        if (tomModel.Model.Perspectives.Find(newName) != null)
        {
            Notifications.Add($"A perspective named '{newName}' already exists.",
                Severity.Warning);
            // The field goes back to the current name, so the form never shows a name the model
            // didn't accept.
            _name = ActivePerspective.Name; // revert
            return;
        }

        try
        {
            ActivePerspective.Name = newName;
            _activeTabName = newName;
            SessionService.MarkDirty(SessionService.ActiveModel!.Id);

            if (SessionService.ActiveModel != null)
                SessionService.ActiveModel.ActiveObjectPath = $"Perspectives/{newName}";

            SessionService.NotifySessionChanged();
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("PerspectivesPanel", $"Failed to rename perspective: {ex.Message}", ex.ToString());
            _name = ActivePerspective.Name;
            Notifications.Add($"Failed to rename: {ex.Message}", Severity.Error);
        }
    }

    private void UpdateDescription()
    {
        if (ActivePerspective == null) return;
        // Blank or whitespace-only text becomes null, so clearing the field removes the
        // description; the comparison avoids marking the session dirty when nothing changed.
        var desc = string.IsNullOrWhiteSpace(_description) ? null : _description;
        if (desc == ActivePerspective.Description) return;
        ActivePerspective.Description = desc;
        SessionService.MarkDirty(SessionService.ActiveModel!.Id);
    }

    /// <summary>
    /// Writes the four selection sets into the active perspective through
    /// ModelService.UpdatePerspective.
    /// </summary>
    private void SaveChanges()
    {
        if (ActivePerspective == null) return;
        var tomModel = SessionService.ActiveModel?.TomModel;
        if (tomModel == null) return;

        var selection = new PerspectiveSelection(
            _selectedTables,
            _selectedColumns,
            _selectedMeasures,
            _selectedHierarchies);

        ModelService.UpdatePerspective(tomModel, ActivePerspective, selection);
        // Clearing the flag lets the next session change reload state from the model again.
        _selectionChanged = false;
        SessionService.MarkDirty(SessionService.ActiveModel!.Id);
        Notifications.Add("Perspective saved", Severity.Success);
    }

    private void DiscardChanges()
    {
        // Reloads from the model, which also clears the search text and collapses the tree.
        if (ActivePerspective != null)
            LoadPerspectiveState(ActivePerspective);
        Notifications.Add("Changes discarded", Severity.Info);
    }

    /// <summary>
    /// A table stays in the list if its own name or any of its member names contains the search
    /// text, ignoring case; for example "amount" keeps a table whose column is "Amount".
    /// </summary>
    private IEnumerable<TableNode> GetFilteredTables()
    {
        if (string.IsNullOrWhiteSpace(_searchText))
            return _tableNodes;
        return _tableNodes.Where(t =>
            t.Name.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ||
            t.Columns.Any(c => c.Contains(_searchText, StringComparison.OrdinalIgnoreCase)) ||
            t.Measures.Any(m => m.Contains(_searchText, StringComparison.OrdinalIgnoreCase)) ||
            t.Hierarchies.Any(h => h.Contains(_searchText, StringComparison.OrdinalIgnoreCase)));
    }

    private bool IsTableExpanded(string tableName) => _expandedTables.Contains(tableName);
    private void ToggleTableExpanded(string tableName)
    {
        // HashSet.Remove returns false when the name was absent, so one call both tests and
        // toggles.
        if (!_expandedTables.Remove(tableName))
            _expandedTables.Add(tableName);
    }

    private bool IsTableChecked(string tableName) => _selectedTables.Contains(tableName);
    private bool IsColumnChecked(string table, string column) => _selectedColumns.Contains((table, column));
    private bool IsMeasureChecked(string table, string measure) => _selectedMeasures.Contains((table, measure));
    private bool IsHierarchyChecked(string table, string hierarchy) => _selectedHierarchies.Contains((table, hierarchy));

    /// <summary>
    /// All over an empty list is true, so a table with no columns reports all of them checked; an
    /// unknown table name gives false.
    /// </summary>
    private bool AreAllColumnsChecked(string tableName)
    {
        var table = _tableNodes.FirstOrDefault(t => t.Name == tableName);
        if (table == null) return false;
        return table.Columns.All(c => _selectedColumns.Contains((tableName, c)));
    }

    private bool AreAllMeasuresChecked(string tableName)
    {
        var table = _tableNodes.FirstOrDefault(t => t.Name == tableName);
        if (table == null) return false;
        return table.Measures.All(m => _selectedMeasures.Contains((tableName, m)));
    }

    private bool AreAllHierarchiesChecked(string tableName)
    {
        var table = _tableNodes.FirstOrDefault(t => t.Name == tableName);
        if (table == null) return false;
        return table.Hierarchies.All(h => _selectedHierarchies.Contains((tableName, h)));
    }

    /// <summary>
    /// Checking a table selects it with all its members; unchecking drops it and every member keyed
    /// to that table name.
    /// </summary>
    private void OnTableChecked(string tableName, bool isChecked)
    {
        var table = _tableNodes.FirstOrDefault(t => t.Name == tableName);
        if (table == null) return;
        _selectionChanged = true;

        if (isChecked)
        {
            _selectedTables.Add(tableName);
            foreach (var col in table.Columns) _selectedColumns.Add((tableName, col));
            foreach (var measure in table.Measures) _selectedMeasures.Add((tableName, measure));
            foreach (var hier in table.Hierarchies) _selectedHierarchies.Add((tableName, hier));
        }
        else
        {
            _selectedTables.Remove(tableName);
            _selectedColumns.RemoveWhere(c => c.Table == tableName);
            _selectedMeasures.RemoveWhere(m => m.Table == tableName);
            _selectedHierarchies.RemoveWhere(h => h.Table == tableName);
        }
    }

    private void OnAllColumnsChecked(string tableName, bool isChecked)
    {
        var table = _tableNodes.FirstOrDefault(t => t.Name == tableName);
        if (table == null) return;

        if (isChecked)
            foreach (var col in table.Columns) _selectedColumns.Add((tableName, col));
        else
            _selectedColumns.RemoveWhere(c => c.Table == tableName);

        // Keeps the table's own entry in step with its members after the bulk change.
        UpdateTableSelection(tableName);
    }

    private void OnAllMeasuresChecked(string tableName, bool isChecked)
    {
        var table = _tableNodes.FirstOrDefault(t => t.Name == tableName);
        if (table == null) return;

        if (isChecked)
            foreach (var m in table.Measures) _selectedMeasures.Add((tableName, m));
        else
            _selectedMeasures.RemoveWhere(m => m.Table == tableName);

        UpdateTableSelection(tableName);
    }

    private void OnAllHierarchiesChecked(string tableName, bool isChecked)
    {
        var table = _tableNodes.FirstOrDefault(t => t.Name == tableName);
        if (table == null) return;

        if (isChecked)
            foreach (var h in table.Hierarchies) _selectedHierarchies.Add((tableName, h));
        else
            _selectedHierarchies.RemoveWhere(h => h.Table == tableName);

        UpdateTableSelection(tableName);
    }

    /// <summary>
    /// Single-member handlers change one entry and then let UpdateTableSelection decide whether the
    /// table itself stays selected.
    /// </summary>
    private void OnColumnChecked(string tableName, string columnName, bool isChecked)
    {
        if (isChecked)
            _selectedColumns.Add((tableName, columnName));
        else
            _selectedColumns.Remove((tableName, columnName));

        UpdateTableSelection(tableName);
    }

    private void OnMeasureChecked(string tableName, string measureName, bool isChecked)
    {
        if (isChecked)
            _selectedMeasures.Add((tableName, measureName));
        else
            _selectedMeasures.Remove((tableName, measureName));

        UpdateTableSelection(tableName);
    }

    private void OnHierarchyChecked(string tableName, string hierarchyName, bool isChecked)
    {
        if (isChecked)
            _selectedHierarchies.Add((tableName, hierarchyName));
        else
            _selectedHierarchies.Remove((tableName, hierarchyName));

        UpdateTableSelection(tableName);
    }

    /// <summary>
    /// A table is kept selected exactly when it has at least one selected column, measure or
    /// hierarchy. For example, unticking the last selected column of a table with no selected
    /// measures or hierarchies removes the table too. This also sets the unsaved-changes flag for
    /// every member-level handler.
    /// </summary>
    private void UpdateTableSelection(string tableName)
    {
        _selectionChanged = true;
        var hasAnyObject = _selectedColumns.Any(c => c.Table == tableName) ||
                          _selectedMeasures.Any(m => m.Table == tableName) ||
                          _selectedHierarchies.Any(h => h.Table == tableName);

        if (hasAnyObject)
            _selectedTables.Add(tableName);
        else
            _selectedTables.Remove(tableName);
    }

    /// <summary>
    /// Selects every table in the snapshot with all of its members; like the other checkbox edits
    /// it stays unsaved until SaveChanges.
    /// </summary>
    private void SelectAll()
    {
        _selectionChanged = true;
        foreach (var table in _tableNodes)
        {
            _selectedTables.Add(table.Name);
            foreach (var col in table.Columns) _selectedColumns.Add((table.Name, col));
            foreach (var m in table.Measures) _selectedMeasures.Add((table.Name, m));
            foreach (var h in table.Hierarchies) _selectedHierarchies.Add((table.Name, h));
        }
    }

    /// <summary>
    /// Empties all four sets; saving afterwards leaves the perspective with no tables.
    /// </summary>
    private void DeselectAll()
    {
        _selectionChanged = true;
        _selectedTables.Clear();
        _selectedColumns.Clear();
        _selectedMeasures.Clear();
        _selectedHierarchies.Clear();
    }

    private void OnViewModeChanged(string mode)
    {
        _viewMode = mode;
        // The text is rebuilt only when entering the TMDL view, so it reflects the model at that
        // moment rather than unsaved checkbox changes.
        if (mode == "TMDL") RefreshTmdl();
    }

    private void RefreshTmdl()
    {
        var model = SessionService.ActiveModel?.TomModel?.Model;
        if (model == null) return;
        try
        {
            // Writes every perspective, not only the active one, with a blank line between
            // perspectives and one more tab of indent per level.
            var sb = new System.Text.StringBuilder();
            foreach (var p in model.Perspectives)
            {
                if (sb.Length > 0) sb.AppendLine();
                sb.AppendLine($"perspective '{p.Name}'");
                if (!string.IsNullOrEmpty(p.Description))
                    sb.AppendLine($"\tdescription: '''{p.Description}'''");

                foreach (var pt in p.PerspectiveTables)
                {
                    var tableName = pt.Table?.Name;
                    if (tableName == null) continue;
                    sb.AppendLine($"\tperspectiveTable '{tableName}'");

                    foreach (var pc in pt.PerspectiveColumns)
                        if (pc.Column?.Name != null)
                            sb.AppendLine($"\t\tperspectiveColumn '{pc.Column.Name}'");

                    foreach (var pm in pt.PerspectiveMeasures)
                        if (pm.Measure?.Name != null)
                            sb.AppendLine($"\t\tperspectiveMeasure '{pm.Measure.Name}'");

                    foreach (var ph in pt.PerspectiveHierarchies)
                        if (ph.Hierarchy?.Name != null)
                            sb.AppendLine($"\t\tperspectiveHierarchy '{ph.Hierarchy.Name}'");
                }
            }
            // TrimEnd drops the trailing newline left by the last AppendLine.
            _tmdlContent = sb.ToString().TrimEnd();
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("PerspectivesPanel", $"Failed to serialize TMDL: {ex.Message}", ex.ToString());
            // On failure the view shows the error as a comment line instead of partial text.
            _tmdlContent = $"// Error serializing TMDL: {ex.Message}";
        }
    }

    public void Dispose()
    {
        // Unsubscribing keeps the long-lived services from calling into this component after it is
        // removed.
        SessionService.SessionChanged -= OnSessionChanged;
        ThemeService.ThemeChanged -= OnThemeChanged;
    }

    /// <summary>
    /// Plain name lists copied from one table at load time; the selection tuples use these same
    /// strings.
    /// </summary>
    private class TableNode
    {
        public string Name { get; set; } = "";
        public List<string> Columns { get; set; } = new();
        public List<string> Measures { get; set; } = new();
        public List<string> Hierarchies { get; set; } = new();
    }
}
