using Microsoft.AnalysisServices.Tabular;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.UI.Services;

/// <summary>
/// Session-transient multi-select for the Views-tab field tree — drives shift/cmd-click and the
/// right-click bulk Show/Hide. A field's identity is (Table, Name, Kind): columns and measures
/// share a name space, so kind is part of the key. Selection is single-table by design (a
/// right-click bulk action never mixes tables), a shift-click range is intersected down to that
/// table, and the set clears on table switch.
/// </summary>
public readonly record struct FieldKey(string Table, string Name, FieldKind Kind);

/// <summary>
/// Invariant: Table is null exactly when the selection is empty, and every key in the set belongs
/// to Table. The anchor is kept separately for shift-click.
/// </summary>
public class FieldSelectionService
{
    private readonly ModelSessionService _session;
    private readonly IModelService _modelService;

    private readonly HashSet<FieldKey> _selected = new();
    private FieldKey? _anchor;

    public FieldSelectionService(ModelSessionService session, IModelService modelService)
    {
        _session = session;
        _modelService = modelService;
    }

    /// <summary>The table all current selections belong to; null when nothing is selected.</summary>
    public string? Table { get; private set; }

    public int Count => _selected.Count;
    public bool Contains(FieldKey key) => _selected.Contains(key);

    /// <summary>Raised on selection change, clear, and table switch.</summary>
    public event Action? Changed;
    private void Raise() => Changed?.Invoke();

    /// <summary>Plain click: select exactly this field (replaces any multi-selection).</summary>
    public void SelectSingle(FieldKey key)
    {
        _selected.Clear();
        _selected.Add(key);
        Table = key.Table;
        _anchor = key;
        Raise();
    }

    /// <summary>Ctrl/Cmd-click: toggle this field into/out of the selection.</summary>
    public void Toggle(FieldKey key)
    {
        // A toggle in another table drops the old selection first, which keeps the single-table
        // rule.
        if (Table != key.Table)
        {
            _selected.Clear();
            Table = key.Table;
        }

        // Remove returns false when the key is absent, so this one branch both deselects and
        // selects.
        if (!_selected.Remove(key))
            _selected.Add(key);

        // Removing the last field returns Table to null.
        Table = _selected.Count == 0 ? null : key.Table;
        // The anchor moves even when the field was just deselected, so the next shift-click ranges
        // from here.
        _anchor = key;
        Raise();
    }

    /// <summary>
    /// Shift-click: select the visible fields between the anchor and the target, inclusive.
    /// A range whose anchor lives in another table is intersected down to the target's own
    /// table (no cross-table selections); no usable anchor degrades to a single selection.
    /// </summary>
    public void SelectRange(string table, IReadOnlyList<FieldKey> orderedFields, FieldKey target)
    {
        // An anchor in another table, or one no longer in the visible list, counts as missing.
        int anchorIdx = _anchor is { } a && a.Table == table ? IndexOf(orderedFields, a) : -1;
        int targetIdx = IndexOf(orderedFields, target);
        if (anchorIdx < 0 || targetIdx < 0)
        {
            SelectSingle(target);
            return;
        }

        // A range adds to the existing selection in the same table and replaces it only when the
        // table differs.
        if (Table != table)
        {
            _selected.Clear();
            Table = table;
        }

        // Example: anchor at index 5 and target at 2 add fields 2 through 5, inclusive, whichever
        // end was clicked first.
        int lo = Math.Min(anchorIdx, targetIdx), hi = Math.Max(anchorIdx, targetIdx);
        for (int i = lo; i <= hi; i++)
            _selected.Add(orderedFields[i]);
        Raise();
    }

    /// <summary>Drop the whole selection (tree filter or collapse changed; table switch does this implicitly).</summary>
    public void Clear()
    {
        // When nothing is selected there is no change to announce, so no re-render is raised.
        if (_selected.Count == 0 && Table is null) return;
        _selected.Clear();
        Table = null;
        _anchor = null;
        Raise();
    }

    /// <summary>
    /// What a right-click acts on: the whole selection when the right-clicked field is part of
    /// it, otherwise just the right-clicked field.
    /// </summary>
    public IReadOnlyList<FieldKey> ResolveActionSet(FieldKey rightClicked)
        => _selected.Contains(rightClicked) ? _selected.ToList() : new List<FieldKey> { rightClicked };

    /// <summary>
    /// Current IsHidden state across the given field set: (any visible, any hidden) — drives
    /// the menu's mixed/enabled states. Pure read against the live TOM model.
    /// </summary>
    public (bool AnyVisible, bool AnyHidden) HiddenState(IEnumerable<FieldKey> fields)
    {
        var model = _session.ActiveModel?.TomModel?.Model;
        if (model is null) return (false, false);

        bool anyVisible = false, anyHidden = false;
        foreach (var key in fields)
        {
            var table = model.Tables.Find(key.Table);
            // The result is null when the table or field no longer exists, and such keys count as
            // neither visible nor hidden.
            bool? isHidden = key.Kind == FieldKind.Column
                ? table?.Columns.Find(key.Name)?.IsHidden
                : table?.Measures.Find(key.Name)?.IsHidden;
            if (isHidden == true) anyHidden = true;
            else if (isHidden == false) anyVisible = true;
        }
        return (anyVisible, anyHidden);
    }

    /// <summary>
    /// Set IsHidden on every resolvable field in the set, ONCE, then save and raise
    /// SessionChanged a single time for the whole bulk action. Unresolvable entries are a quiet
    /// no-op. Returns the number of fields actually changed (the caller differentiates
    /// "everything was already in that state" with a toast).
    /// </summary>
    public async Task<int> ApplyHidden(IEnumerable<FieldKey> fields, bool hidden)
    {
        var active = _session.ActiveModel;
        var model = active?.TomModel?.Model;
        // Without an active model, nothing is touched, saved or announced.
        if (active is null || model is null) return 0;

        int changed = 0;
        foreach (var key in fields)
        {
            var table = model.Tables.Find(key.Table);
            if (table is null) continue;

            if (key.Kind == FieldKind.Column)
            {
                var column = table.Columns.Find(key.Name);
                if (column is null) continue;
                column.IsHidden = hidden;
                changed++;
            }
            else
            {
                var measure = table.Measures.Find(key.Name);
                if (measure is null) continue;
                measure.IsHidden = hidden;
                changed++;
            }
        }

        // When nothing resolved, there is no save, no dirty-flag change and no notification.
        if (changed > 0)
        {
            // Persist FIRST, THEN announce the change, so listeners read the saved state.
            if (!string.IsNullOrEmpty(active.FilePath))
            {
                // If the save throws, the dirty flag and the notification are skipped and the
                // exception reaches the caller. The in-memory IsHidden values stay set.
                await _modelService.SaveAsync(active);
                _session.MarkDirty(active.Id, false); // saved to the file → clean
            }
            else
            {
                // Nowhere to save yet — keep the model reported dirty.
                _session.MarkDirty(active.Id, true);
            }
            // There is one notification for the whole bulk action rather than one per field.
            _session.NotifySessionChanged();
        }
        return changed;
    }

    /// <summary>
    /// This matches on value equality of all three key parts; the name compare is case-sensitive.
    /// </summary>
    private static int IndexOf(IReadOnlyList<FieldKey> list, FieldKey key)
    {
        for (int i = 0; i < list.Count; i++)
            if (list[i] == key) return i;
        return -1;
    }
}
