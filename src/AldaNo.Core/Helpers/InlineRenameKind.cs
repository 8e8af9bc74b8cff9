namespace AldaNo.Core.Helpers;

/// <summary>
/// The kind of table item renamed in place on the diagram.
/// </summary>
public enum InlineRenameKind
{
    Column,
    Measure,
    Hierarchy,
    Level
}
