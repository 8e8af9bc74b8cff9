using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

/// <summary>
/// The dialog's decisions about an edit, as opposed to the shape it is presented in.
/// <para>
/// The checks here flag a second active relationship between the same two tables, and a
/// relationship joining a table to itself, while the user edits.
/// </para>
/// </summary>
public static class RelationshipRules
{
    /// <summary>
    /// The active relationship already joining the two tables, or null. <paramref name="excludeRelationshipName"/>
    /// names the relationship being edited, so reopening one does not warn against itself.
    /// </summary>
    public static SingleColumnRelationship? FindOtherActiveRelationship(
        Model? model, string? tableA, string? tableB, string? excludeRelationshipName = null)
    {
        if (model == null || string.IsNullOrEmpty(tableA) || string.IsNullOrEmpty(tableB))
        {
            return null;
        }
        // Direction does not matter: a relationship from B to A counts as joining A and B.
        return model.Relationships.OfType<SingleColumnRelationship>()
            .FirstOrDefault(r => r.IsActive
                && !string.Equals(r.Name, excludeRelationshipName, StringComparison.OrdinalIgnoreCase)
                && IsSamePair(r, tableA, tableB));
    }

    /// <summary>
    /// Relationships that join a table to itself, which Analysis Services does not support.
    /// </summary>
    public static IReadOnlyList<SingleColumnRelationship> FindSameTableRelationships(Model? model)
    {
        return model?.Relationships.OfType<SingleColumnRelationship>()
            .Where(r => r.FromTable != null && Eq(r.FromTable.Name, r.ToTable?.Name))
            .ToList()
            ?? (IReadOnlyList<SingleColumnRelationship>)[];
    }

    /// <summary>
    /// Tables the picker on one end may offer. A table that already sits at the other end is left
    /// out, unless it is the one already chosen at this end.
    /// </summary>
    public static IEnumerable<string> SelectableTables(
        IEnumerable<string> tables, string? thisEnd, string? otherEnd) =>
        tables.Where(t => !Eq(t, otherEnd) || Eq(t, thisEnd));

    /// <summary>The validate message for a model with self-referencing relationships, or null.</summary>
    public static string? SameTableWarning(Model? model)
    {
        var same = FindSameTableRelationships(model);
        if (same.Count == 0)
        {
            return null;
        }
        // At most three are listed; the rest are counted, e.g. five give three names and " and 2
        // more".
        var names = string.Join("; ", same.Take(3).Select(RelationshipDisplay.OneLine));
        var more = same.Count > 3 ? $" and {same.Count - 3} more" : "";
        return same.Count == 1
            ? $"A relationship joins a table to itself, which Analysis Services does not support: {names}. Change or delete it before publishing."
            : $"{same.Count} relationships join a table to itself, which Analysis Services does not support: {names}{more}. Change or delete them before publishing.";
    }

    private static bool IsSamePair(SingleColumnRelationship r, string a, string b)
    {
        var from = r.FromTable?.Name;
        var to = r.ToTable?.Name;
        return (Eq(from, a) && Eq(to, b)) || (Eq(from, b) && Eq(to, a));
    }

    private static bool Eq(string? x, string? y) =>
        string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
}
