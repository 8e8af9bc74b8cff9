namespace AldaNo.UI.Components.Diagram;

/// <summary>The commands a diagram context menu offers (see <see cref="DiagramMenuState"/> for which show where).</summary>
public enum DiagramMenuCommand
{
    Rename,
    NewMeasure,
    NewCalculatedColumn,
    AddHierarchy,
    DuplicateTable,
    RefreshSchema,
    DeleteTable,
    AddToHierarchy,
    DeleteHierarchy,
    Hide,
    Show,
    MoveLevelUp,
    MoveLevelDown,
    DeleteColumn,
    DeleteMeasure,
    ToggleRelationshipActive,
    CrossFilterSingle,
    CrossFilterBoth,
    Properties,
    DeleteRelationship
}
