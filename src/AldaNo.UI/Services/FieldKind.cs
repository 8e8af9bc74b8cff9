namespace AldaNo.UI.Services;

/// <summary>Whether a selected field (see <see cref="FieldKey"/>) is a column or a measure.</summary>
public enum FieldKind
{
    Column,
    Measure
}
