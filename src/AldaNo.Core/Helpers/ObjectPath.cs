using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Shared lookup for slash-separated object paths: resolving a path against a
/// <see cref="Model"/> tells whether the object still exists in it.
/// </summary>
public static class ObjectPath
{
    /// <summary>
    /// Whether the object at <paramref name="path"/> still exists in
    /// <paramref name="model"/>. A path without a folder, or in a folder that
    /// isn't checked here, counts as existing.
    /// </summary>
    public static bool Exists(Model model, string path)
    {
        // Only the first slash splits, so rest keeps any deeper levels:
        // "Tables/Sales/Measures/Total" gives folder "Tables" and rest "Sales/Measures/Total".
        var slash = path.IndexOf('/');
        if (slash < 0) return true;
        var folder = path[..slash];
        var rest = path[(slash + 1)..];
        // Relationships parse the whole path, not rest. A path that doesn't parse, or whose id is
        // new, counts as existing.
        return folder switch
        {
            "Perspectives" => model.Perspectives.Find(rest) is not null,
            "Translations" => model.Cultures.Find(rest) is not null,
            "Roles" => model.Roles.Find(rest) is not null,
            "Relationships" => !RelationshipPath.TryParse(path, out var id)
                || id.IsNew || model.Relationships.Find(id.Name) is not null,
            "CalculationGroups" => CalculationGroupExists(model, rest),
            "Tables" => TableChildExists(model, rest),
            _ => true,
        };
    }

    /// <summary>rest = `Group` | `Group/Items/ItemName`.</summary>
    private static bool CalculationGroupExists(Model model, string rest)
    {
        foreach (var t in model.Tables)
        {
            // Only tables that carry a calculation group are groups.
            if (t.CalculationGroup is null) continue;
            if (rest == t.Name) return true;
            // The trailing "/Items/" stops group "A" from matching rest "AB/Items/X".
            var prefix = t.Name + "/Items/";
            if (rest.StartsWith(prefix, StringComparison.Ordinal))
                return t.CalculationGroup.CalculationItems.Find(rest[prefix.Length..]) is not null;
        }
        return false;
    }

    /// <summary>rest = `Table` | `Table/{Measures|Columns|Hierarchies|Partitions}/Name`.</summary>
    private static bool TableChildExists(Model model, string rest)
    {
        foreach (var t in model.Tables)
        {
            if (rest == t.Name) return true;
            // Including the slash stops table "A" from claiming rest "AB/Columns/X". Matching is
            // ordinal, so case must agree.
            var prefix = t.Name + "/";
            if (!rest.StartsWith(prefix, StringComparison.Ordinal)) continue;
            var child = rest[prefix.Length..];
            var childSlash = child.IndexOf('/');
            if (childSlash < 0) return true; // e.g. Tables/T/Items — no such level
            var kind = child[..childSlash];
            // The name is everything after the kind, slashes included.
            var name = child[(childSlash + 1)..];
            return kind switch
            {
                "Measures" => t.Measures.Find(name) is not null,
                "Columns" => t.Columns.Find(name) is not null,
                "Hierarchies" => t.Hierarchies.Find(name) is not null,
                "Partitions" => t.Partitions.Find(name) is not null,
                _ => true,
            };
        }
        // No table's name matched, so the table is gone.
        return false;
    }
}
