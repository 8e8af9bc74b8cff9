/*
 * Checks a proposed name for a column, measure or hierarchy against a tabular model and returns an
 * error message, or null when the name is acceptable. Validate rejects a name in this order: it is
 * blank, a column on the host table has it, a hierarchy on the host table has it, or a measure has
 * it. UniqueName calls Validate repeatedly, adding numbered suffixes until a name passes.
 */
using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

public static class TableObjectNameValidator
{
    public enum ObjectKind { Column, Measure, Hierarchy }

    public static string? Validate(
        Model model,
        Table hostTable,
        string name,
        ObjectKind kind,
        NamedMetadataObject? existing = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            return $"{kind} name cannot be empty.";

        var column = hostTable.Columns.Find(name);
        // Comparing against existing lets a rename keep the object's own current name without the
        // object clashing with itself.
        if (column != null && column != existing)
            return $"'{hostTable.Name}' already has a column named '{name}'. Columns, measures, and hierarchies " +
                   $"on the same table can't share a name — a reference like '{hostTable.Name}'[{name}] would be ambiguous.";

        var hierarchy = hostTable.Hierarchies.Find(name);
        if (hierarchy != null && hierarchy != existing)
            return $"'{hostTable.Name}' already has a hierarchy named '{name}'. Columns, measures, and hierarchies " +
                   $"on the same table can't share a name.";

        // A measure's name is checked against every table in the model. A column's or hierarchy's
        // name is checked only against measures on its own table.
        if (kind == ObjectKind.Measure)
        {
            foreach (var table in model.Tables)
            {
                var clash = table.Measures.Find(name);
                if (clash != null && clash != existing)
                    return $"A measure named '{name}' already exists on table '{table.Name}' — " +
                           $"measure names must be unique across the whole model.";
            }
        }
        else
        {
            var clash = hostTable.Measures.Find(name);
            if (clash != null && clash != existing)
                return $"'{hostTable.Name}' already has a measure named '{name}'. Columns, measures, and hierarchies " +
                       $"on the same table can't share a name.";
        }

        return null;
    }

    public static string UniqueName(Model model, Table hostTable, string baseName, ObjectKind kind)
    {
        var candidate = baseName;
        int suffix = 1;
        // No existing object is passed, so any current holder of the name counts as a clash.
        // Because suffix is pre-incremented, if "Total" is taken the tries go "Total 2", then
        // "Total 3".
        while (Validate(model, hostTable, candidate, kind) != null)
            candidate = $"{baseName} {++suffix}";
        return candidate;
    }
}
