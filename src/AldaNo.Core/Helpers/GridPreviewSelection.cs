/*
 * Picks the preview table from the active tree path, or else the first table, and returns a tree
 * path only when no path was active.
 */
namespace AldaNo.Core.Helpers;

public static class GridPreviewSelection
{
    public static (string? table, string? treeActionPath) Resolve(string? activePath, string? firstTable)
    {
        if (!string.IsNullOrEmpty(activePath)
            && activePath!.StartsWith("Tables/", System.StringComparison.OrdinalIgnoreCase))
        {
            var parts = activePath.Split('/');
            // Tables/Sales/Columns yields Sales, while Tables/ yields the first table.
            return (parts.Length >= 2 && parts[1].Length > 0 ? parts[1] : firstTable, null);
        }
        if (firstTable is null) return (null, null);
        if (!string.IsNullOrEmpty(activePath)) return (firstTable, null);
        return (firstTable, "Tables/" + firstTable);
    }
}
