namespace AldaNo.UI.Components.Diagram;

/// <summary>The kind of diagram element a context menu was opened on.</summary>
public enum DiagramMenuKind
{
    Table,
    Column,
    Measure,
    Hierarchy,
    Level,
    Relationship
}
