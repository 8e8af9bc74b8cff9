namespace AldaNo.Core.Helpers;

/// <summary>
/// The kind of model object a TMDL target resolves to.
/// </summary>
public enum TmdlObjectKind
{
    Table,
    CalculatedTable,
    Column,
    Measure,
    Hierarchy
}
