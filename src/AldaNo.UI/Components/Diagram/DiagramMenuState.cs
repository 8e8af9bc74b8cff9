using System.Collections.Generic;

namespace AldaNo.UI.Components.Diagram;

/// <summary>
/// Describes the visible affordances of a context menu.
///
/// Which items the right click is willing to show is a function of the
/// element and the tool, which is what this record holds. Keeping it free
/// of callbacks lets the same rules run against a node and a diagram
/// object.
/// </summary>
public sealed record DiagramMenuState(
    DiagramMenuKind Kind, string Title, double X, double Y)
{
    public IReadOnlyList<string> AvailableHierarchies { get; init; } = System.Array.Empty<string>();
    /// <summary>
    /// Defaults of 1 keep the singular labels unless a multi-selection sets a count.
    /// </summary>
    public int HierarchyColumnCount { get; init; } = 1;
    public int FieldCount { get; init; } = 1;
    public bool AnyVisible { get; init; }
    public bool AnyHidden { get; init; }
    public int LevelIndex { get; init; } = -1;
    public int LevelCount { get; init; }
    public string? TitleSecondLine { get; init; }
    public bool RelationshipIsActive { get; init; }
    public bool RelationshipFiltersBoth { get; init; }

    /// <summary>Why "Make Active" cannot be offered, when it cannot be.</summary>
    public string? ActivateBlockedBy { get; init; }

    // Which items belong on which element.

    public bool ShowsRename => Kind is not (DiagramMenuKind.Hierarchy or DiagramMenuKind.Relationship);

    /// <summary>Table-level editing.</summary>
    public bool ShowsTableItems => Kind == DiagramMenuKind.Table;

    /// <summary>
    /// The item is offered only when a hierarchy exists to receive the column.
    /// </summary>
    public bool ShowsAddToHierarchy => Kind == DiagramMenuKind.Column && AvailableHierarchies.Count > 0;

    /// <summary>
    /// Hide and Show can both appear when a mixed selection holds visible and hidden fields.
    /// </summary>
    public bool ShowsHide => IsField && AnyVisible;
    public bool ShowsShow => IsField && AnyHidden;

    public bool ShowsMoveUp => Kind == DiagramMenuKind.Level && LevelIndex > 0;
    /// <summary>
    /// LevelIndex defaults to -1 (no level), so both move items stay hidden until it is set. With
    /// LevelCount 3, index 0 offers only Move Down and index 2 only Move Up.
    /// </summary>
    public bool ShowsMoveDown => Kind == DiagramMenuKind.Level && LevelIndex >= 0 && LevelIndex < LevelCount - 1;

    /// <summary>
    /// Levels have no Properties entry, only move items.
    /// </summary>
    public bool ShowsProperties => Kind != DiagramMenuKind.Level;

    public string ToggleActiveLabel => RelationshipIsActive ? "Make Inactive" : "Make Active";

    /// <summary>
    /// Deactivating is always allowed; activating is offered only while ActivateBlockedBy is null.
    /// </summary>
    public bool CanToggleActive => RelationshipIsActive || ActivateBlockedBy is null;

    /// <summary>
    /// The plural makes clear it acts on the selection.
    /// </summary>
    public string AddToHierarchyLabel => HierarchyColumnCount > 1
        ? $"Add {HierarchyColumnCount} columns to Hierarchy"
        : "Add to Hierarchy";

    public string HideLabel => FieldCount > 1 ? $"Hide {FieldCount} fields" : "Hide";
    public string ShowLabel => FieldCount > 1 ? $"Show {FieldCount} fields" : "Show";

    private bool IsField => Kind is DiagramMenuKind.Column or DiagramMenuKind.Measure;
}
