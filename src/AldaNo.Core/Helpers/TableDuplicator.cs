using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Copies a table under a new name: its columns, hierarchies, partitions and properties. Measures and
/// relationships are not copied. The copy's objects get new lineage tags, so the two tables stay distinct.
/// </summary>
public static class TableDuplicator
{
    /// <summary>True when no table of the model has this name; names compare ignoring case, as the model's do.</summary>
    public static bool IsNameAvailable(Model model, string name) => model.Tables.Find(name.Trim()) is null;

    /// <summary>The first free name of "Sales Copy", "Sales Copy 2", "Sales Copy 3" … for table "Sales".</summary>
    public static string SuggestCopyName(Model model, string sourceTableName)
    {
        var name = sourceTableName + " Copy";
        for (var n = 2; !IsNameAvailable(model, name); n++) name = $"{sourceTableName} Copy {n}";
        return name;
    }

    /// <summary>Adds a copy of <paramref name="source"/> named <paramref name="newName"/> to the model.</summary>
    /// <returns>The new table.</returns>
    public static Table Duplicate(Model model, Table source, string newName)
    {
        var copy = source.Clone();
        copy.Name = newName.Trim();
        copy.Measures.Clear();
        copy.LineageTag = NewTag(copy.LineageTag);
        foreach (var column in copy.Columns) column.LineageTag = NewTag(column.LineageTag);
        foreach (var hierarchy in copy.Hierarchies)
        {
            hierarchy.LineageTag = NewTag(hierarchy.LineageTag);
            foreach (var level in hierarchy.Levels) level.LineageTag = NewTag(level.LineageTag);
        }
        // A partition named after its table (the usual single partition) takes the new table's name.
        foreach (var partition in copy.Partitions)
            if (string.Equals(partition.Name, source.Name, StringComparison.OrdinalIgnoreCase)) partition.Name = copy.Name;
        model.Tables.Add(copy);
        return copy;
    }

    /// <summary>A fresh tag where the source had one; an untagged object stays untagged.</summary>
    private static string? NewTag(string? tag) => tag is null ? null : Guid.NewGuid().ToString();
}
