/*
 * Maps a slash-separated path such as "Tables/Sales/Measures/Total" to the matching table, column,
 * measure or hierarchy in the model. The result is a TmdlObjectTarget holding the object's kind
 * and its owning table. Any path of the wrong shape, or naming a missing object, yields null.
 */
using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

public static class TmdlObjectResolver
{
    public static TmdlObjectTarget? Resolve(Model model, string path)
    {
        if (model == null || string.IsNullOrEmpty(path))
            return null;

        var parts = path.Split('/');
        if (parts.Length < 2 || parts[0] != "Tables")
            return null;

        var table = model.Tables.Find(parts[1]);
        if (table == null)
            return null;

        if (parts.Length == 2)
        {
            // A table is calculated only if it has exactly one partition and that partition's
            // source is a CalculatedPartitionSource.
            var isCalculated = table.Partitions.Count == 1 &&
                               table.Partitions[0].Source is CalculatedPartitionSource;

            return new TmdlObjectTarget(
                isCalculated ? TmdlObjectKind.CalculatedTable : TmdlObjectKind.Table,
                table,
                table,
                table.Name);
        }

        // Three-segment paths like "Tables/Sales/Measures" name a folder rather than an object.
        if (parts.Length < 4)
            return null;

        var objectType = parts[2];
        // Object names can contain '/'; everything after the type folder is the name.
        var remainder = string.Join("/", parts.Skip(3));

        // Unknown type folders, and names not found in them, fall through to null.
        switch (objectType)
        {
            case "Columns":
                {
                    var column = table.Columns.Find(remainder);
                    if (column != null)
                        return new TmdlObjectTarget(TmdlObjectKind.Column, column, table, column.Name);
                    break;
                }

            case "Measures":
                {
                    var measure = table.Measures.Find(remainder);
                    if (measure != null)
                        return new TmdlObjectTarget(TmdlObjectKind.Measure, measure, table, measure.Name);
                    break;
                }

            case "Hierarchies":
                {
                    var hierarchy = table.Hierarchies.Find(remainder);
                    if (hierarchy != null)
                        return new TmdlObjectTarget(TmdlObjectKind.Hierarchy, hierarchy, table, hierarchy.Name);
                    break;
                }
        }

        return null;
    }
}
