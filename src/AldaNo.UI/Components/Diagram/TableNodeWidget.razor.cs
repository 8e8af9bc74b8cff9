/*
 * Drives one table node on the relationships diagram. It handles selecting the node's columns,
 * measures and hierarchies, highlighting the columns of a hovered relationship, opening context
 * menus, renaming objects inline, dragging a column onto another to request a relationship, and
 * resizing the node. OnInitialized subscribes to RelationshipsDiagram events and
 * FieldSelection.Changed, and Dispose removes every one of them; each handler ignores events for
 * other tables by comparing against Node.TableName. Inline renames run in three steps: a Start
 * method seeds the edit value and a focus flag, OnAfterRenderAsync focuses the input, and a Commit
 * method renames the TOM object, marks the session dirty and patches Node's copy. Drag and resize
 * hand pointer tracking to JavaScript through JsRef and get results back through the JSInvokable
 * callbacks.
 */
using System.Collections.Generic;
using Blazor.Diagrams.Core.Geometry;
using Blazor.Diagrams.Core.Models;
using Blazor.Diagrams.Core.Models.Base;
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using AldaNo.Core.Services;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components.Diagram;

public partial class TableNodeWidget : IDisposable
{
    [Inject] private NotificationService Notifications { get; set; } = null!;
    [Inject] private FieldSelectionService FieldSelection { get; set; } = null!;
    [Inject] private ModelSessionService SessionService { get; set; } = null!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;

    /// <summary>
    /// Cascaded from the enclosing diagram and possibly null, so every refresh below uses
    /// Diagram?.Refresh().
    /// </summary>
    [CascadingParameter] public Blazor.Diagrams.BlazorDiagram? Diagram { get; set; }
    /// <summary>
    /// Diagram-side copy of the table's columns, measures, hierarchies and size; renames and
    /// resizes write into it directly so the next render matches the model.
    /// </summary>
    [Parameter] public TableNodeModel Node { get; set; } = null!;

    private ElementReference _nodeElement;

    // Tracks which column names are currently highlighted due to relationship hover
    private readonly HashSet<string> _highlightedColumns = new();

    // Inline edit state for hierarchies
    private string? _editingHierarchyName;
    /// <summary>
    /// Bound to the hierarchy rename input; CommitHierarchyRename reads and trims it.
    /// </summary>
    private string _inlineEditValue = "";
    private ElementReference _inlineEditRef;
    /// <summary>
    /// Set when an edit starts and consumed once in OnAfterRenderAsync, because the input element
    /// only exists after the render that shows it.
    /// </summary>
    private bool _needsFocusForEdit;

    // Inline edit state for inline columns
    private string? _editingColumnName;
    private string _inlineColumnEditValue = "";
    private ElementReference _inlineColumnEditRef;
    private bool _needsFocusForColumnEdit;

    // Inline edit state for measures
    private string? _editingMeasureName;
    private string _inlineMeasureEditValue = "";
    private ElementReference _inlineMeasureEditRef;
    private bool _needsFocusForMeasureEdit;

    // Inline edit state for hierarchy levels
    private string? _editingLevelHierarchy;
    /// <summary>
    /// A level is located through its hierarchy, so both names are needed to know which input is
    /// open.
    /// </summary>
    private string? _editingLevelName;
    private string _inlineLevelEditValue = "";
    private ElementReference _inlineLevelEditRef;
    private bool _needsFocusForLevelEdit;

    /// <summary>
    /// Each += here has a matching -= in Dispose; without that, the event source would keep a
    /// reference to this widget after disposal and keep calling its handlers.
    /// </summary>
    protected override void OnInitialized()
    {
        RelationshipsDiagram.RelationshipHoverChanged += OnRelationshipHoverChanged;
        RelationshipsDiagram.HierarchyInlineEditRequested += OnHierarchyInlineEditRequested;
        RelationshipsDiagram.ColumnInlineEditRequested += OnColumnInlineEditRequested;
        RelationshipsDiagram.MeasureInlineEditRequested += OnMeasureInlineEditRequested;
        RelationshipsDiagram.LevelInlineEditRequested += OnLevelInlineEditRequested;
        RelationshipsDiagram.ObjectSelectionChanged += OnObjectSelectionChanged;
        FieldSelection.Changed += OnObjectSelectionChanged;
    }

    /// <summary>
    /// Each flag is cleared before the await, so a render that happens during the JS call does not
    /// focus the input a second time; a failed focus call is ignored and the edit stays open.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_needsFocusForColumnEdit)
        {
            _needsFocusForColumnEdit = false;
            try { await JSRuntime.InvokeVoidAsync("focusElement", _inlineColumnEditRef); } catch { }
        }
        if (_needsFocusForMeasureEdit)
        {
            _needsFocusForMeasureEdit = false;
            try { await JSRuntime.InvokeVoidAsync("focusElement", _inlineMeasureEditRef); } catch { }
        }
        if (_needsFocusForEdit)
        {
            _needsFocusForEdit = false;
            try { await JSRuntime.InvokeVoidAsync("focusElement", _inlineEditRef); } catch { }
        }
        if (_needsFocusForLevelEdit)
        {
            _needsFocusForLevelEdit = false;
            try { await JSRuntime.InvokeVoidAsync("focusElement", _inlineLevelEditRef); } catch { }
        }
    }

    private DotNetObjectReference<TableNodeWidget>? _jsRef;
    /// <summary>
    /// Created on first use by StartColumnDrag or StartResize, shared by both, and released in
    /// Dispose.
    /// </summary>
    private DotNetObjectReference<TableNodeWidget> JsRef => _jsRef ??= DotNetObjectReference.Create(this);

    public void Dispose()
    {
        _jsRef?.Dispose();
        RelationshipsDiagram.RelationshipHoverChanged -= OnRelationshipHoverChanged;
        RelationshipsDiagram.HierarchyInlineEditRequested -= OnHierarchyInlineEditRequested;
        RelationshipsDiagram.ColumnInlineEditRequested -= OnColumnInlineEditRequested;
        RelationshipsDiagram.MeasureInlineEditRequested -= OnMeasureInlineEditRequested;
        RelationshipsDiagram.LevelInlineEditRequested -= OnLevelInlineEditRequested;
        RelationshipsDiagram.ObjectSelectionChanged -= OnObjectSelectionChanged;
        FieldSelection.Changed -= OnObjectSelectionChanged;
    }

    /// <summary>
    /// InvokeAsync puts the re-render on the renderer's context, since these events can be raised
    /// from outside this component's event handlers.
    /// </summary>
    private void OnObjectSelectionChanged() => _ = InvokeAsync(StateHasChanged);

    private void SelectTable()
    {
        RelationshipsDiagram.TriggerObjectSelection(Node.TableName);
    }

    // ---- Selection handling (Power BI-style) ------------------------------
    // Plain click selects only this object. Ctrl/Cmd toggles this object in
    // the multi-selection. Shift extends a contiguous range to this object.

    private void SelectColumn(MouseEventArgs e, string columnName) =>
        SelectField(e, new FieldKey(Node.TableName, columnName, FieldKind.Column), isMeasure: false);

    private void SelectMeasure(MouseEventArgs e, string measureName) =>
        SelectField(e, new FieldKey(Node.TableName, measureName, FieldKind.Measure), isMeasure: true);

    /// <summary>
    /// Ctrl or Cmd is checked before Shift, so a Ctrl+Shift click toggles. Only a plain click
    /// replaces the selection and also raises the object selection event.
    /// </summary>
    private void SelectField(MouseEventArgs e, FieldKey key, bool isMeasure)
    {
        var ctrl = e.CtrlKey || e.MetaKey;
        var shift = e.ShiftKey;

        if (ctrl)
        {
            FieldSelection.Toggle(key);
            return;
        }

        if (shift)
        {
            FieldSelection.SelectRange(Node.TableName, OrderedFields(), key);
            return;
        }

        FieldSelection.SelectSingle(key);
        // Keep the legacy table/column/measure focus event so the properties
        // pane and other listeners still react as before on a plain click.
        RelationshipsDiagram.TriggerObjectSelection(Node.TableName, key.Name, isMeasure, isHierarchy: false);
    }

    /// <summary>
    /// Columns come first, then measures, each in Node's order; for columns A, B and measure M the
    /// list is [A, B, M]. This is the order SelectRange receives for a Shift-click.
    /// </summary>
    private List<FieldKey> OrderedFields()
    {
        var list = new List<FieldKey>(Node.Columns.Count + Node.Measures.Count);
        foreach (var c in Node.Columns)
            list.Add(new FieldKey(Node.TableName, c.Name, FieldKind.Column));
        foreach (var m in Node.Measures)
            list.Add(new FieldKey(Node.TableName, m.Name, FieldKind.Measure));
        return list;
    }

    /// <summary>
    /// Hierarchies are not added to the multi-selection; they only go through the object selection
    /// event.
    /// </summary>
    private void SelectHierarchy(string hierarchyName)
    {
        RelationshipsDiagram.TriggerObjectSelection(Node.TableName, hierarchyName, isHierarchy: true);
    }

    // ---- Selection highlight helpers --------------------------------------

    private bool IsSelectedColumn(string columnName) =>
        (SessionService.ActiveModel?.ActiveObjectPath == $"Tables/{Node.TableName}/Columns/{columnName}")
        || FieldSelection.Contains(new FieldKey(Node.TableName, columnName, FieldKind.Column));

    /// <summary>
    /// A measure is highlighted if the session's active path matches, for example
    /// Tables/Sales/Measures/Total, or if it is in the multi-selection. Either source alone is
    /// enough.
    /// </summary>
    private bool IsSelectedMeasure(string measureName) =>
        (SessionService.ActiveModel?.ActiveObjectPath == $"Tables/{Node.TableName}/Measures/{measureName}")
        || FieldSelection.Contains(new FieldKey(Node.TableName, measureName, FieldKind.Measure));

    /// <summary>
    /// Hierarchies are highlighted only by the active path, because they never enter
    /// FieldSelection.
    /// </summary>
    private bool IsSelectedHierarchy(string hierarchyName) =>
        SessionService.ActiveModel?.ActiveObjectPath == $"Tables/{Node.TableName}/Hierarchies/{hierarchyName}";

    // ---- Relationship hover highlight -------------------------------------

    private void OnRelationshipHoverChanged(string? fromTable, string? fromColumn, string? toTable, string? toColumn)
    {
        // Clearing first drops the previous hover's columns; when the hover ends and names are
        // null, the set stays empty.
        _highlightedColumns.Clear();

        // The two ends are checked separately, so a relationship between two columns of the same
        // table highlights both of them.
        if (fromTable == Node.TableName && fromColumn != null)
            _highlightedColumns.Add(fromColumn);
        if (toTable == Node.TableName && toColumn != null)
            _highlightedColumns.Add(toColumn);

        _ = InvokeAsync(StateHasChanged);
    }

    // ---- Context menus (right-click) --------------------------------------

    private void OpenTableContextMenu(MouseEventArgs e)
    {
        // A null object name marks the menu as being for the table itself.
        RelationshipsDiagram.TriggerTableNodeContextMenu(
            Node.TableName, null, isMeasure: false, isHierarchy: false,
            e.ClientX, e.ClientY);
    }

    private void OpenColumnContextMenu(MouseEventArgs e, string columnName)
    {
        RelationshipsDiagram.TriggerTableNodeContextMenu(
            Node.TableName, columnName, isMeasure: false, isHierarchy: false,
            e.ClientX, e.ClientY);
    }

    private void OpenMeasureContextMenu(MouseEventArgs e, string measureName)
    {
        RelationshipsDiagram.TriggerTableNodeContextMenu(
            Node.TableName, measureName, isMeasure: true, isHierarchy: false,
            e.ClientX, e.ClientY);
    }

    private void OpenHierarchyContextMenu(MouseEventArgs e, string hierarchyName)
    {
        RelationshipsDiagram.TriggerTableNodeContextMenu(
            Node.TableName, hierarchyName, isMeasure: false, isHierarchy: true,
            e.ClientX, e.ClientY);
    }

    private void OpenLevelContextMenu(MouseEventArgs e, string hierarchyName, string levelName)
    {
        // Levels use their own trigger because they need both the hierarchy and the level name.
        RelationshipsDiagram.TriggerLevelContextMenu(
            Node.TableName, hierarchyName, levelName,
            e.ClientX, e.ClientY);
    }

    // ---- Inline edit entrypoints from context menu ------------------------

    private void OnColumnInlineEditRequested(string tableName, string columnName)
    {
        // Every table node receives this event; only the node whose table matches opens the
        // editor.
        if (tableName != Node.TableName) return;
        StartColumnEdit(columnName);
    }

    private void OnMeasureInlineEditRequested(string tableName, string measureName)
    {
        if (tableName != Node.TableName) return;
        StartMeasureEdit(measureName);
    }

    private void OnLevelInlineEditRequested(string tableName, string hierarchyName, string levelName)
    {
        if (tableName != Node.TableName) return;
        StartLevelEdit(hierarchyName, levelName);
    }

    // ---- Inline column/measure editing ------------------------------------

    private void StartColumnEdit(string columnName)
    {
        _editingColumnName = columnName;
        _inlineColumnEditValue = columnName;
        _needsFocusForColumnEdit = true;
        // Marshalled through InvokeAsync because this runs from an event handler, not from a UI
        // callback.
        _ = InvokeAsync(StateHasChanged);
    }

    private async Task CommitColumnRename(string oldName)
    {
        var newName = _inlineColumnEditValue.Trim();
        // Cleared first, so the input closes on every outcome, including rejected and failed
        // renames.
        _editingColumnName = null;

        // A blank or unchanged name leaves the model untouched; for example, "  Amount " against
        // "Amount" trims to equal and is skipped.
        if (string.IsNullOrWhiteSpace(newName) || newName == oldName)
        {
            StateHasChanged();
            return;
        }

        var session = SessionService.ActiveModel;
        // Any missing link (no session, model or table) leaves column null, and the edit just
        // closes.
        var table = session?.TomModel?.Model?.Tables.Find(Node.TableName);
        var column = table?.Columns.Find(oldName);
        if (column == null)
        {
            StateHasChanged();
            return;
        }

        // A non-null result is a message; the rename is refused and the message is shown as a
        // warning.
        var dupError = AldaNo.Core.Helpers.TableObjectNameValidator.Validate(
            session!.TomModel.Model, table!,
            newName, AldaNo.Core.Helpers.TableObjectNameValidator.ObjectKind.Column, column);
        if (dupError != null)
        {
            Notifications.Add(dupError, MudBlazor.Severity.Warning);
            StateHasChanged();
            return;
        }

        // The model object is renamed first, then the session is marked dirty so the change counts
        // as unsaved.
        column.Name = newName;
        SessionService.MarkDirty(session.Id);

        // Column entries are records, so the entry is replaced with a copy; if no entry has the
        // old name, the diagram copy is left as is.
        var columnIndex = Node.Columns.FindIndex(c => c.Name == oldName);
        if (columnIndex >= 0)
            Node.Columns[columnIndex] = Node.Columns[columnIndex] with { Name = newName };

        Diagram?.Refresh();
        StateHasChanged();
    }

    /// <summary>
    /// Enter commits and Escape discards by closing the editor; other keys only update the bound
    /// value.
    /// </summary>
    private async Task OnColumnEditKeyDown(KeyboardEventArgs e, string columnName)
    {
        if (e.Key == "Enter")
            await CommitColumnRename(columnName);
        else if (e.Key == "Escape")
        {
            _editingColumnName = null;
            StateHasChanged();
        }
    }

    private void StartMeasureEdit(string measureName)
    {
        _editingMeasureName = measureName;
        _inlineMeasureEditValue = measureName;
        _needsFocusForMeasureEdit = true;
        _ = InvokeAsync(StateHasChanged);
    }

    private async Task CommitMeasureRename(string oldName)
    {
        // Same flow as the column rename, but it is validated by the measure validator.
        var newName = _inlineMeasureEditValue.Trim();
        _editingMeasureName = null;

        if (string.IsNullOrWhiteSpace(newName) || newName == oldName)
        {
            StateHasChanged();
            return;
        }

        var session = SessionService.ActiveModel;
        var table = session?.TomModel?.Model?.Tables.Find(Node.TableName);
        var measure = table?.Measures.Find(oldName);
        if (measure == null)
        {
            StateHasChanged();
            return;
        }

        // A clash with another measure, or with a column or hierarchy of this table, keeps the old
        // name and shows a warning.
        var dupError = AldaNo.Core.Helpers.MeasureNameValidator.Validate(
            session!.TomModel.Model, table!, newName, measure);
        if (dupError != null)
        {
            Notifications.Add(dupError, MudBlazor.Severity.Warning);
            StateHasChanged();
            return;
        }

        // Renames the model measure, then updates the diagram's record copy below in the same way
        // as for columns.
        measure.Name = newName;
        SessionService.MarkDirty(session!.Id);

        var measureIndex = Node.Measures.FindIndex(m => m.Name == oldName);
        if (measureIndex >= 0)
            Node.Measures[measureIndex] = Node.Measures[measureIndex] with { Name = newName };

        Diagram?.Refresh();
        StateHasChanged();
    }

    /// <summary>
    /// Enter commits and Escape closes the editor without changes.
    /// </summary>
    private async Task OnMeasureEditKeyDown(KeyboardEventArgs e, string measureName)
    {
        if (e.Key == "Enter")
            await CommitMeasureRename(measureName);
        else if (e.Key == "Escape")
        {
            _editingMeasureName = null;
            StateHasChanged();
        }
    }

    // ---- Inline hierarchy editing (render + properties pane) --------------

    private void StartHierarchyEdit(string hierarchyName)
    {
        // Calls StateHasChanged directly, while OnHierarchyInlineEditRequested does the same setup
        // through InvokeAsync.
        _editingHierarchyName = hierarchyName;
        _inlineEditValue = hierarchyName;
        _needsFocusForEdit = true;
        StateHasChanged();
    }

    private void OnHierarchyInlineEditRequested(string tableName, string hierarchyName)
    {
        // Ignores requests for other tables, then opens the same editor state as
        // StartHierarchyEdit.
        if (tableName != Node.TableName) return;
        _editingHierarchyName = hierarchyName;
        _inlineEditValue = hierarchyName;
        _needsFocusForEdit = true;
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Same trim, lookup and validate flow as the column rename, with the hierarchy kind passed to
    /// the validator.
    /// </summary>
    private async Task CommitHierarchyRename(string oldName)
    {
        var newName = _inlineEditValue.Trim();
        _editingHierarchyName = null;

        if (string.IsNullOrWhiteSpace(newName) || newName == oldName)
        {
            StateHasChanged();
            return;
        }

        var session = SessionService.ActiveModel;
        var table = session?.TomModel?.Model?.Tables.Find(Node.TableName);
        var hierarchy = table?.Hierarchies.Find(oldName);
        if (hierarchy == null)
        {
            StateHasChanged();
            return;
        }

        var dupError = AldaNo.Core.Helpers.TableObjectNameValidator.Validate(
            session!.TomModel.Model, table!,
            newName, AldaNo.Core.Helpers.TableObjectNameValidator.ObjectKind.Hierarchy, hierarchy);
        if (dupError != null)
        {
            Notifications.Add(dupError, MudBlazor.Severity.Warning);
            StateHasChanged();
            return;
        }

        hierarchy.Name = newName;
        SessionService.MarkDirty(session.Id);

        // Update UI model in-memory copy so the render doesn't fall back to a stale name.
        var uiHierarchy = Node.Hierarchies.FirstOrDefault(h => h.Name == oldName);
        // Hierarchy entries are changed in place rather than replaced, unlike the column and
        // measure records.
        if (uiHierarchy != null)
            uiHierarchy.Name = newName;

        Diagram?.Refresh();
        StateHasChanged();
    }

    private async Task OnInlineEditKeyDown(KeyboardEventArgs e, string hierarchyName)
    {
        if (e.Key == "Enter")
            await CommitHierarchyRename(hierarchyName);
        else if (e.Key == "Escape")
        {
            _editingHierarchyName = null;
            StateHasChanged();
        }
    }

    // ---- Inline level editing ---------------------------------------------

    private void StartLevelEdit(string hierarchyName, string levelName)
    {
        _editingLevelHierarchy = hierarchyName;
        _editingLevelName = levelName;
        _inlineLevelEditValue = levelName;
        _needsFocusForLevelEdit = true;
        StateHasChanged();
    }

    /// <summary>
    /// After the blank or unchanged check and the lookup, the level is renamed without a validator
    /// step.
    /// </summary>
    private async Task CommitLevelRename(string hierarchyName, string oldLevelName)
    {
        var newName = _inlineLevelEditValue.Trim();
        _editingLevelHierarchy = null;
        _editingLevelName = null;

        if (string.IsNullOrWhiteSpace(newName) || newName == oldLevelName)
        {
            StateHasChanged();
            return;
        }

        var session = SessionService.ActiveModel;
        var table = session?.TomModel?.Model?.Tables.Find(Node.TableName);
        // Null if the hierarchy or the level under it is not found; the edit then closes
        // unchanged.
        var level = table?.Hierarchies.Find(hierarchyName)?.Levels.Find(oldLevelName);
        if (level == null)
        {
            StateHasChanged();
            return;
        }

        level.Name = newName;
        SessionService.MarkDirty(session!.Id);

        var uiHierarchy = Node.Hierarchies.FirstOrDefault(h => h.Name == hierarchyName);
        if (uiHierarchy != null)
        {
            // Only the first entry equal to the old name is replaced; -1 leaves the list
            // unchanged.
            var idx = uiHierarchy.LevelNames.IndexOf(oldLevelName);
            if (idx >= 0)
                uiHierarchy.LevelNames[idx] = newName;
        }

        Diagram?.Refresh();
        StateHasChanged();
    }

    /// <summary>
    /// Escape clears both the hierarchy and the level name, so no level input stays open.
    /// </summary>
    private async Task OnLevelEditKeyDown(KeyboardEventArgs e, string hierarchyName, string levelName)
    {
        if (e.Key == "Enter")
            await CommitLevelRename(hierarchyName, levelName);
        else if (e.Key == "Escape")
        {
            _editingLevelHierarchy = null;
            _editingLevelName = null;
            StateHasChanged();
        }
    }

    // ---- Styling ----------------------------------------------------------

    private string GetNodeStyle()
    {
        // A node that has never been resized uses width 250 and its estimated height.
        var w = Node.CustomWidth ?? 250;
        var h = Node.CustomHeight ?? Node.EstimatedHeight;
        return $"width: {w}px; height: {h}px;";
    }

    private string GetColumnsStyle()
    {
        // The column area is the node height minus the 36-pixel header and another 4, with a floor
        // of 50. A height of 300 gives 260; a height of 80 gives 40, raised to 50.
        var totalH = Node.CustomHeight ?? Node.EstimatedHeight;
        double headerH = 36;
        double columnsH = totalH - headerH - 4;
        return $"height: {Math.Max(50, columnsH)}px;";
    }

    // ---- Column drag via JS (PointerMove/Up on document) -----------------

    private bool _isDraggingColumn;
    /// <summary>
    /// Remembered at drag start, because the JS callback reports only the drop target.
    /// </summary>
    private string? _dragStartColumn;

    /// <summary>
    /// Passes JsRef so the script can call OnColumnDragEnd when the pointer is released.
    /// </summary>
    private async Task StartColumnDrag(PointerEventArgs e, ColumnInfo column)
    {
        _isDraggingColumn = true;
        _dragStartColumn = column.Name;
        await JSRuntime.InvokeVoidAsync("startColumnDrag", JsRef, Node.TableName, column.Name);
        StateHasChanged();
    }

    /// <summary>
    /// Empty target names mean the drop missed a column. A relationship is requested only when the
    /// source and target names are all present and the pair differs. Sales.ProductId dropped on
    /// Product.ProductId triggers one; a drop on itself does nothing; another column of the same
    /// table does trigger.
    /// </summary>
    [JSInvokable]
    public void OnColumnDragEnd(string? targetTable, string? targetColumn)
    {
        _isDraggingColumn = false;
        var fromTable = Node.TableName;
        var fromColumn = _dragStartColumn;
        _dragStartColumn = null;

        if (!string.IsNullOrEmpty(targetTable) && !string.IsNullOrEmpty(targetColumn)
            && !string.IsNullOrEmpty(fromColumn))
        {
            // Don't create relationships on the same column
            if (targetTable != fromTable || targetColumn != fromColumn)
            {
                RelationshipsDiagram.TriggerRelationshipCreation(
                    fromTable, fromColumn,
                    targetTable, targetColumn);
            }
        }

        StateHasChanged();
    }

    // ---- Resize via JS (PointerMove/Up on document) ----------------------

    private bool _isResizing;
    /// <summary>
    /// Baseline pointer position and size taken in StartResize; each move is measured from here,
    /// not from the last move.
    /// </summary>
    private double _startX;
    private double _startY;
    private double _startWidth;
    private double _startHeight;

    private async Task StartResize(PointerEventArgs e)
    {
        _isResizing = true;
        _startX = e.ClientX;
        _startY = e.ClientY;
        _startWidth = Node.CustomWidth ?? 250;
        _startHeight = Node.CustomHeight ?? Node.EstimatedHeight;
        // After this call, JavaScript reports pointer moves to OnResizeMove and the release to
        // OnResizeEnd.
        await JSRuntime.InvokeVoidAsync("startNodeResize", JsRef);
        StateHasChanged();
    }

    /// <summary>
    /// Computes the new size from the total offset since the start and applies minimums of 200 wide
    /// and 100 high. Example: start 250 wide at clientX 100; moving to 80 gives 230; moving to 10
    /// gives 160, clamped to 200. Node.Size is updated and the ports are moved, so links follow the
    /// new edge.
    /// </summary>
    [JSInvokable]
    public void OnResizeMove(double clientX, double clientY)
    {
        // Moves that arrive after OnResizeEnd are ignored.
        if (!_isResizing) return;
        var dx = clientX - _startX;
        var dy = clientY - _startY;

        Node.CustomWidth = Math.Max(200, _startWidth + dx);
        Node.CustomHeight = Math.Max(100, _startHeight + dy);
        Node.Size = new Blazor.Diagrams.Core.Geometry.Size(Node.CustomWidth.Value, Node.CustomHeight.Value);

        RecalculatePortPositions();
        Diagram?.Refresh();
        StateHasChanged();
    }

    [JSInvokable]
    public void OnResizeEnd()
    {
        _isResizing = false;
        StateHasChanged();
    }

    /// <summary>
    /// Places each column port at the height of its row. Example: Y=100 and index 2 gives
    /// 100+36+46+11.5=193.5. The 36 matches the header in GetColumnsStyle, and 11.5 is half of the
    /// 23 step, which puts the port in the middle of the slot. Right-aligned ports sit on the right
    /// edge, at the current width.
    /// </summary>
    private void RecalculatePortPositions()
    {
        // Nothing can be placed until the node has a position.
        if (Node.Position == null) return;
        var width = Node.CustomWidth ?? 250;

        foreach (ColumnPortModel port in Node.Ports.OfType<ColumnPortModel>())
        {
            var idx = Node.Columns.FindIndex(c => c.Name == port.ColumnName);
            // A port whose column is not in Node.Columns is placed at the first row.
            if (idx < 0) idx = 0;

            double y = Node.Position.Y + 36 + idx * 23 + 11.5;

            if (port.Alignment == PortAlignment.Right)
                port.Position = new Point(Node.Position.X + width, y);
            else
                port.Position = new Point(Node.Position.X, y);

            // Marked initialized so the diagram treats the computed position as set.
            port.Initialized = true;
        }
    }

    /// <summary>
    /// Chooses the icon from the data type plus the key and calculated flags.
    /// </summary>
    private static string GetColumnIcon(ColumnInfo column) =>
        ColumnTypeIcon.Get(column.DataType, column.IsKey, column.IsCalculated);
}
