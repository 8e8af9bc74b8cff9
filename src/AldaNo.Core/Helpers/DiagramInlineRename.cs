using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Result of <see cref="DiagramInlineRename.Rename"/>: a targeted message when
/// the new name can't be applied.
/// </summary>
public readonly record struct InlineRenameResult(bool Renamed, string Error);

/// <summary>
/// Applies a rename from the diagram canvas straight onto the diagram's own
/// <see cref="Model"/>. A target that can't be found is non-fatal: the result
/// is not renamed and carries no error.
/// </summary>
public static class DiagramInlineRename
{
    /// <summary>
    /// Renames the named column, measure, hierarchy, or hierarchy level on
    /// <paramref name="tableName"/>. <paramref name="hierarchyName"/> is required
    /// when <paramref name="kind"/> is <see cref="InlineRenameKind.Level"/>: the
    /// level is looked up within its own hierarchy.
    /// </summary>
    public static InlineRenameResult Rename(
        Model model, string tableName, InlineRenameKind kind, string name, string newName,
        string hierarchyName = null)
    {
        // Trims before comparing, so "Sales " renamed from "Sales" counts as unchanged and returns
        // the default result.
        var trimmed = newName?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed) || trimmed == name)
            return default;

        var table = model.Tables.Find(tableName);
        NamedMetadataObject target = kind switch
        {
            InlineRenameKind.Column => table?.Columns.Find(name),
            InlineRenameKind.Measure => table?.Measures.Find(name),
            InlineRenameKind.Hierarchy => table?.Hierarchies.Find(name),
            InlineRenameKind.Level => hierarchyName is null
                ? null
                : table?.Hierarchies.Find(hierarchyName)?.Levels.Find(name),
            _ => null,
        };
        // A missing table or target returns default (Renamed false, Error null), which callers
        // treat as a silent no-op.
        if (table is null || target is null)
            return default;

        // Only columns and hierarchies get the extra name check; measures and levels rely on the
        // setter's ArgumentException alone.
        var validate = kind switch
        {
            InlineRenameKind.Column => (TableObjectNameValidator.ObjectKind?)TableObjectNameValidator.ObjectKind.Column,
            InlineRenameKind.Hierarchy => (TableObjectNameValidator.ObjectKind?)TableObjectNameValidator.ObjectKind.Hierarchy,
            _ => null,
        };
        if (validate is { } objectKind)
        {
            var validationError = TableObjectNameValidator.Validate(model, table, trimmed, objectKind, target);
            if (validationError is not null)
                return new InlineRenameResult(false, validationError);
        }

        try
        {
            // The TOM setter throws ArgumentException on a clash within the owning collection;
            // that is turned into a message naming the collection.
            target.Name = trimmed;
        }
        catch (ArgumentException)
        {
            var kindLabel = kind switch
            {
                InlineRenameKind.Level => "level in this hierarchy",
                InlineRenameKind.Measure => "measure on this table",
                InlineRenameKind.Hierarchy => "hierarchy on this table",
                _ => "column on this table",
            };
            return new InlineRenameResult(false, $"There is already a {kindLabel} named '{trimmed}'.");
        }

        return new InlineRenameResult(true, null);
    }
}
