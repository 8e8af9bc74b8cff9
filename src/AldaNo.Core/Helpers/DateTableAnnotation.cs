using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Reads and writes the date-table column designation, stored as a table annotation.
/// An empty value means "remove the designation entirely".
/// </summary>
public static class DateTableAnnotation
{
    public const string AnnotationName = "SME_DateTableColumn";

    /// <summary>The date column recorded on the table, or null when none is designated.</summary>
    public static string? GetDateColumn(Table table) =>
        table.Annotations.Find(AnnotationName)?.Value;

    /// <summary>Designates <paramref name="columnName"/> as the date column, replacing any earlier one.</summary>
    public static void SetDateColumn(Table table, string columnName)
    {
        var existing = table.Annotations.Find(AnnotationName);
        // Null or empty removes the annotation rather than storing an empty value; doing nothing
        // when none exists.
        if (string.IsNullOrEmpty(columnName))
        {
            if (existing != null)
            {
                table.Annotations.Remove(existing);
            }
            return;
        }

        if (existing != null)
        {
            existing.Value = columnName;
            return;
        }

        table.Annotations.Add(new Annotation { Name = AnnotationName, Value = columnName });
    }

    /// <summary>
    /// Keeps the designation pointing at a column that has been renamed.
    /// Returns true when the annotation was updated, so the caller can report it.
    /// </summary>
    public static bool HandleColumnRename(Table table, string oldName, string newName)
    {
        var existing = table.Annotations.Find(AnnotationName);
        // The comparison ignores case, so a rename that only changes case still updates the stored
        // name.
        if (existing == null ||
            !string.Equals(existing.Value, oldName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The stored value becomes exactly newName, including its casing.
        existing.Value = newName;
        return true;
    }
}
