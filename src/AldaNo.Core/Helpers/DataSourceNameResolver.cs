namespace AldaNo.Core.Helpers;

public static class DataSourceNameResolver
{
    /// <summary>
    /// Returns the DataSource a partition actually binds to: the first one a partition's M
    /// expression references, falling back to the sole DataSource when the model has exactly
    /// one (never guessing when there's more than one). Used wherever an importer needs a
    /// DataSource name but the source file doesn't carry one directly per partition.
    /// </summary>
    public static string? Resolve(
        IReadOnlyList<string> dataSourceNames,
        IEnumerable<string> partitionExpressions)
    {
        if (dataSourceNames.Count == 0) return null;

        // Expressions are tried in order, and names within each in list order, so the earliest
        // expression with a match decides.
        foreach (var expression in partitionExpressions)
        {
            if (string.IsNullOrEmpty(expression)) continue;
            foreach (string name in dataSourceNames)
            {
                // Only the exact, case-sensitive #"Name" token counts as a reference.
                if (expression.Contains($"#\"{name}\"", StringComparison.Ordinal))
                    return name;
            }
        }

        // With one DataSource it is returned even when no expression references it.
        return dataSourceNames.Count == 1 ? dataSourceNames[0] : null;
    }
}
