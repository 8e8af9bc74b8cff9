/*
 * Lets the user view and edit the partitions of one table in the active tabular model.
 * LoadPartitions reads the table, and optionally the partition, from the session's active object
 * path, and LoadPartitionState copies that partition's name and source text into form fields. The
 * model changes only when SaveChanges writes those fields back, or when add, rename or delete
 * change the table's partition collection directly. Each of those actions marks the model dirty,
 * points the active object path at the resulting partition and calls NotifySessionChanged. A
 * TMDL-like text view is rebuilt from the partitions while that mode is shown, and Dispose removes
 * the service subscriptions that OnInitialized makes.
 */
using System.Text;
using BelveFen.TelemetryForge.Desktop;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Services;
using SemanticScript.Blazor.Components;
using SemanticScript.Core;
using SemanticScript.Core.Completion;

namespace AldaNo.UI.Components;

public partial class PartitionsPanel : ComponentBase, IDisposable
{
    [Inject] private AldaNo.Core.Services.DebugLogService DebugLogService  { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private IFeatureTracker FeatureTracker { get; set; } = null!;
    [Inject] private NotificationService Notifications { get; set; } = null!;
    [Inject] private ThemeService ThemeService { get; set; } = null!;
    [Inject] private IEditorContext EditorContext { get; set; } = null!;
    [Inject] private IModelService ModelService { get; set; } = null!;
    [Inject] private ModelSessionService SessionService { get; set; } = null!;

    /// <summary>
    /// Both are null when no model is loaded; _partitions is the table's own collection, so adding,
    /// removing or renaming through it changes the model immediately.
    /// </summary>
    private Table? _table;
    private PartitionCollection? _partitions;
    /// <summary>
    /// ActivePartition is looked up by this name on every access, so any rename must update it too
    /// or the panel loses its selection.
    /// </summary>
    private string? _activeTabName;
    private string _tableName = "";

    // View mode
    private string _viewMode = "Form";

    // Form fields
    private string _name = "";
    /// <summary>
    /// Set in LoadPartitionState from whether the current source is an EntityPartitionSource.
    /// </summary>
    private bool _isEntityPartition;
    private string _sourceTypeLabel = "";
    private string _sourceLabel = "";
    /// <summary>
    /// Holds the M expression, SQL query, DAX expression or entity name, depending on the source
    /// type; SaveChanges writes it back to that same property.
    /// </summary>
    private string _sourceExpression = "";
    /// <summary>
    /// Only calculated (DAX) sources switch to DAX; every other source type uses PowerQuery.
    /// </summary>
    private EditorMode _editorMode = EditorMode.PowerQuery;

    // TMDL view
    private string _tmdlContent = "";

    // Tab rename state
    private string? _renamingTabName;
    /// <summary>
    /// _renamingTabName is non-null only while an inline tab rename is open; _renameText holds what
    /// the user has typed.
    /// </summary>
    private string _renameText = "";
    private ElementReference? _renameInput;


    /// <summary>
    /// Passing "" when no tab is selected lets Find return null instead of failing, so callers only
    /// need a null check.
    /// </summary>
    private Partition? ActivePartition => _partitions?.Find(_activeTabName ?? "");

    /// <summary>
    /// Subscribes before the first load so later session and theme changes re-render this panel.
    /// </summary>
    protected override void OnInitialized()
    {
        SessionService.SessionChanged += OnSessionChanged;
        ThemeService.ThemeChanged += OnThemeChanged;
        LoadPartitions();
    }

    /// <summary>
    /// Session events may fire off the renderer's context, so the re-render goes through
    /// InvokeAsync.
    /// </summary>
    private void OnSessionChanged()
    {
        LoadPartitions();
        InvokeAsync(StateHasChanged);
    }

    private void OnThemeChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// For example, "Tables/Sales/Partitions/Jan" splits into four parts, giving table "Sales" and
    /// partition "Jan". A path like "Tables/Sales" has only two parts and returns early, leaving
    /// the previous table and form state in place.
    /// </summary>
    private void LoadPartitions()
    {
        var model = SessionService.ActiveModel?.TomModel?.Model;
        // Clears the table and collection but keeps _activeTabName and the form fields as they
        // were.
        if (model == null) { _table = null; _partitions = null; return; }

        var objectPath = SessionService.ActiveModel!.ActiveObjectPath;
        if (objectPath == null || !objectPath.StartsWith("Tables/")) return;

        var parts = objectPath.Split('/');
        if (parts.Length < 3) return;
        var tableName = parts[1];
        _table = model.Tables.Find(tableName);
        if (_table == null) return;

        _tableName = _table.Name;
        _partitions = _table.Partitions;

        // The path names a partition: select it if it exists, otherwise fall back to the first
        // one.
        if (parts.Length >= 4)
        {
            var partitionName = parts[3];
            if (_partitions.Find(partitionName) != null)
            {
                _activeTabName = partitionName;
            }
            else if (_partitions.Count > 0)
            {
                _activeTabName = _partitions[0].Name;
            }
        }
        else if (_activeTabName == null && _partitions.Count > 0)
        {
            _activeTabName = _partitions[0].Name;
        }

        // A remembered name from another table, or from a partition that has since been removed,
        // is replaced by the first partition, or by null if the table has none.
        if (_activeTabName != null && _partitions.Find(_activeTabName) == null)
            _activeTabName = _partitions.Count > 0 ? _partitions[0].Name : null;

        if (ActivePartition != null)
            LoadPartitionState(ActivePartition);

        // The text view is rebuilt only while it is visible.
        if (_viewMode == "TMDL")
            RefreshTmdl();
    }

    /// <summary>
    /// Copies values out of the partition; editing the form leaves the model untouched until
    /// SaveChanges.
    /// </summary>
    private void LoadPartitionState(Partition partition)
    {
        _name = partition.Name;

        _isEntityPartition = partition.Source is EntityPartitionSource;

        switch (partition.Source)
        {
            case MPartitionSource m:
                _sourceTypeLabel = "M Query (Power Query)";
                _sourceLabel = "M Expression";
                _sourceExpression = m.Expression ?? "";
                _editorMode = EditorMode.PowerQuery;
                break;
            case QueryPartitionSource q:
                _sourceTypeLabel = "SQL Query";
                _sourceLabel = "SQL Expression";
                _sourceExpression = q.Query ?? "";
                _editorMode = EditorMode.PowerQuery;
                break;
            case CalculatedPartitionSource c:
                _sourceTypeLabel = "DAX (Calculated Table)";
                _sourceLabel = "DAX Expression";
                _sourceExpression = c.Expression ?? "";
                _editorMode = EditorMode.DAX;
                break;
            case EntityPartitionSource d:
                _sourceTypeLabel = "Entity (Direct Lake)";
                _sourceLabel = "Entity Name";
                _sourceExpression = d.EntityName ?? "";
                _editorMode = EditorMode.PowerQuery;
                break;
            default:
                _sourceTypeLabel = "Unknown";
                _sourceLabel = "";
                _sourceExpression = "";
                _editorMode = EditorMode.PowerQuery;
                break;
        }
    }

    /// <summary>
    /// Builds the text by hand from every partition, with a blank line between them (added once sb
    /// is non-empty). A mode line appears only for non-Import partitions. M expressions are split
    /// on '\n' and each line is indented three tabs with trailing whitespace, including '\r',
    /// trimmed. Queries and entity names are wrapped in single quotes, and calculated expressions
    /// go on a single line.
    /// </summary>
    private void RefreshTmdl()
    {
        if (_table == null) return;
        try
        {
            var sb = new StringBuilder();
            foreach (var p in _table.Partitions)
            {
                if (sb.Length > 0) sb.AppendLine();
                sb.AppendLine($"partition '{p.Name}'");
                if (p.Mode != ModeType.Import) sb.AppendLine($"\tmode: {p.Mode}");

                switch (p.Source)
                {
                    case MPartitionSource m:
                        sb.AppendLine("\tsource");
                        sb.AppendLine("\t\ttype: m");
                        if (!string.IsNullOrEmpty(m.Expression))
                        {
                            sb.AppendLine("\t\texpression =");
                            var lines = m.Expression.Split('\n');
                            foreach (var l in lines)
                                sb.AppendLine($"\t\t\t{l.TrimEnd()}");
                        }
                        break;
                    case QueryPartitionSource q:
                        sb.AppendLine("\tsource");
                        sb.AppendLine("\t\ttype: query");
                        if (!string.IsNullOrEmpty(q.Query))
                            sb.AppendLine($"\t\tquery: '{q.Query}'");
                        break;
                    case CalculatedPartitionSource c:
                        sb.AppendLine("\tsource");
                        sb.AppendLine("\t\ttype: calculated");
                        if (!string.IsNullOrEmpty(c.Expression))
                            sb.AppendLine($"\t\texpression: {c.Expression}");
                        break;
                    case EntityPartitionSource d:
                        sb.AppendLine("\tsource");
                        sb.AppendLine("\t\ttype: entity");
                        sb.AppendLine($"\t\tentityName: '{d.EntityName}'");
                        break;
                }
            }
            // TrimEnd drops the final newline left by the last AppendLine.
            _tmdlContent = sb.ToString().TrimEnd();
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("PartitionsPanel", "Failed to serialize TMDL: " + ex.Message, ex.ToString());
            // On failure the text view shows the error message instead of content.
            _tmdlContent = "// Error serializing TMDL: " + ex.Message;
        }
    }

    /// <summary>
    /// Clicking the current tab does nothing, so its unsaved edits survive. Switching tabs reloads
    /// the form from the new partition, which drops any unsaved edits from the previous one.
    /// </summary>
    private void SwitchTab(string name)
    {
        if (name == _activeTabName) return;
        _activeTabName = name;
        if (ActivePartition != null)
            LoadPartitionState(ActivePartition);
        if (SessionService.ActiveModel != null)
            SessionService.ActiveModel.ActiveObjectPath = $"Tables/{_tableName}/Partitions/{name}";
        StateHasChanged();
    }

    /// <summary>
    /// Picks the first free name from "New Partition", "New Partition 1", "New Partition 2" and so
    /// on. If "New Partition" and "New Partition 1" already exist, the loop ends at "New Partition
    /// 2". The new source has the same kind as the first partition's source, with empty content; it
    /// is M when the table has no partitions or the kind is unrecognised.
    /// </summary>
    private void AddPartition()
    {
        if (_table == null) return;
        try
        {
            var sample = _table.Partitions.Count > 0 ? _table.Partitions[0].Source : null;
            var baseName = "New Partition";
            var name = baseName;
            var counter = 1;
            while (_table.Partitions.ContainsName(name))
                name = $"{baseName} {counter++}";

            var newPartition = new Partition { Name = name };

            newPartition.Source = sample switch
            {
                MPartitionSource => new MPartitionSource { Expression = "" },
                QueryPartitionSource => new QueryPartitionSource { Query = "" },
                CalculatedPartitionSource => new CalculatedPartitionSource { Expression = "" },
                EntityPartitionSource => new EntityPartitionSource { EntityName = "" },
                _ => new MPartitionSource { Expression = "" }
            };

            _table.Partitions.Add(newPartition);
            SessionService.MarkDirty(SessionService.ActiveModel!.Id, true);

            // Selects the new partition and loads its empty state into the form straight away.
            _activeTabName = name;
            LoadPartitionState(newPartition);

            if (SessionService.ActiveModel != null)
                SessionService.ActiveModel.ActiveObjectPath = $"Tables/{_tableName}/Partitions/{name}";
            SessionService.NotifySessionChanged();
            FeatureTracker.TrackFeature("partition-add");
            Notifications.Add($"Created partition '{name}'", Severity.Success);
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("PartitionsPanel", "Failed to create partition: " + ex.Message, ex.ToString());
            Notifications.Add("Failed to create partition: " + ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Opens the inline editor, prefilled with the current name.
    /// </summary>
    private void StartRename(Partition p)
    {
        _renamingTabName = p.Name;
        _renameText = p.Name;
    }

    /// <summary>
    /// Enter commits the rename and Escape closes the editor without touching the model; other keys
    /// are ignored.
    /// </summary>
    private void OnRenameKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
            FinishRename();
        else if (e.Key == "Escape")
        {
            _renamingTabName = null;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Closes the editor without changes if the partition is gone, the trimmed text is empty or
    /// unchanged, or the name is already taken (the last case also shows a warning).
    /// </summary>
    private void FinishRename()
    {
        if (_renamingTabName == null || _table == null) return;

        var oldPartition = _table.Partitions.Find(_renamingTabName);
        if (oldPartition == null) { _renamingTabName = null; return; }

        var newName = _renameText.Trim();
        if (string.IsNullOrEmpty(newName) || newName == _renamingTabName)
        {
            _renamingTabName = null;
            return;
        }

        if (_table.Partitions.ContainsName(newName))
        {
            Notifications.Add($"A partition named '{newName}' already exists.", Severity.Warning);
            _renamingTabName = null;
            return;
        }

        try
        {
            // Renaming changes the partition in place, so the selected tab name and the form's
            // name field are updated to keep ActivePartition resolving.
            oldPartition.Name = newName;
            _activeTabName = newName;
            _name = newName;
            SessionService.MarkDirty(SessionService.ActiveModel!.Id, true);
            if (SessionService.ActiveModel != null)
                SessionService.ActiveModel.ActiveObjectPath = $"Tables/{_tableName}/Partitions/{newName}";
            SessionService.NotifySessionChanged();
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("PartitionsPanel", "Failed to rename partition: " + ex.Message, ex.ToString());
            Notifications.Add("Failed to rename: " + ex.Message, Severity.Error);
        }

        // Cleared whether the rename succeeded or threw.
        _renamingTabName = null;
    }

    /// <summary>
    /// First applies a rename from the form's name field, then writes _sourceExpression into the
    /// property that matches the source type; unrecognised source types keep only the rename. The
    /// model is marked dirty, and when it has a file path it is saved and marked clean again.
    /// </summary>
    private async Task SaveChanges()
    {
        if (ActivePartition == null || _table == null) return;

        var newName = _name.Trim();
        if (!string.IsNullOrEmpty(newName) && newName != ActivePartition.Name)
        {
            // Returning here skips the source update as well, so a duplicate name saves nothing at
            // all.
            if (_table.Partitions.ContainsName(newName))
            {
                Notifications.Add($"A partition named '{newName}' already exists.", Severity.Warning);
                return;
            }
            ActivePartition.Name = newName;
            _activeTabName = newName;
        }

        switch (ActivePartition.Source)
        {
            case MPartitionSource m:
                m.Expression = _sourceExpression;
                break;
            case QueryPartitionSource q:
                q.Query = _sourceExpression;
                break;
            case CalculatedPartitionSource c:
                c.Expression = _sourceExpression;
                break;
            case EntityPartitionSource d:
                d.EntityName = _sourceExpression;
                break;
        }

        SessionService.MarkDirty(SessionService.ActiveModel!.Id, true);

        var model = SessionService.ActiveModel;
        // Without a file path the changes stay in memory and the model stays dirty.
        if (model != null && !string.IsNullOrEmpty(model.FilePath))
        {
            try
            {
                await ModelService.SaveAsync(model);
                SessionService.MarkDirty(model.Id, false);
            }
            catch (Exception e)
            {
                DebugLogService.LogError("PartitionsPanel", "Save failed: " + e.Message, e.ToString());
                Notifications.Add("Save failed: " + e.Message, Severity.Error);
                // A failed save leaves the model dirty and skips the path update and success
                // notice.
                return;
            }
        }

        if (SessionService.ActiveModel != null)
            SessionService.ActiveModel.ActiveObjectPath = $"Tables/{_tableName}/Partitions/{_activeTabName}";
        SessionService.NotifySessionChanged();
        Notifications.Add("Partition saved", Severity.Success);
    }

    /// <summary>
    /// Reloads the form from the unchanged model partition, discarding pending edits.
    /// </summary>
    private void DiscardChanges()
    {
        if (ActivePartition != null)
            LoadPartitionState(ActivePartition);
        Notifications.Add("Changes discarded", Severity.Info);
    }

    private async Task DeletePartition()
    {
        if (ActivePartition == null || _table == null) return;
        // Refuses to remove the last remaining partition.
        if (_table.Partitions.Count <= 1)
        {
            Notifications.Add("Cannot delete the only partition in a table.", Severity.Warning);
            return;
        }

        var name = ActivePartition.Name;
        var confirm = await DialogService.ShowMessageBoxAsync(
            "Delete Partition",
            $"Are you sure you want to delete '{name}'?",
            yesText: "Delete",
            cancelText: "Cancel");

        // The dialog result is a nullable bool; a closed dialog (null) counts as cancel, just like
        // "Cancel".
        if (confirm != true) return;

        try
        {
            _table.Partitions.Remove(name);
            SessionService.MarkDirty(SessionService.ActiveModel!.Id, true);
            // After removal the first remaining partition becomes active and the object path
            // points to it.
            if (_table.Partitions.Count > 0)
            {
                _activeTabName = _table.Partitions[0].Name;
                LoadPartitionState(_table.Partitions[0]);
                SessionService.ActiveModel!.ActiveObjectPath = $"Tables/{_tableName}/Partitions/{_activeTabName}";
            }
            else
            {
                _activeTabName = null;
                SessionService.ActiveModel!.ActiveObjectPath = $"Tables/{_tableName}/Partitions";
            }
            SessionService.NotifySessionChanged();
            Notifications.Add($"Deleted partition '{name}'", Severity.Success);
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("PartitionsPanel", "Failed to delete partition: " + ex.Message, ex.ToString());
            Notifications.Add("Failed to delete partition: " + ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Rebuilds the text view on each parameter update so it reflects model changes made elsewhere.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (_viewMode == "TMDL")
            RefreshTmdl();
    }

    /// <summary>
    /// Switching into TMDL mode rebuilds the text at once; switching back to Form leaves it stale
    /// until the next refresh.
    /// </summary>
    private void OnViewModeChanged(string mode)
    {
        _viewMode = mode;
        if (mode == "TMDL") RefreshTmdl();
    }

    private void UpdateName() { }

    /// <summary>
    /// Unsubscribes so the services no longer call into the disposed component.
    /// </summary>
    public void Dispose()
    {
        SessionService.SessionChanged -= OnSessionChanged;
        ThemeService.ThemeChanged -= OnThemeChanged;
    }
}
