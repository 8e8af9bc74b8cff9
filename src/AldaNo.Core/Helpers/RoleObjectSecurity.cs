using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Sets a table or column fully invisible to a security role. Tabular encodes both through the same
/// member, <c>MetadataPermission = None</c>, so one code path serves both grains.
///
/// Every mutation prunes a now-empty <see cref="TablePermission"/>: one with no row filter, no table
/// ceiling and no column ceiling is removed from the role.
/// </summary>
public static class RoleObjectSecurity
{
    /// <summary>Sets a table fully invisible (<paramref name="hidden"/>) or clears the override.</summary>
    public static void SetTableVisibility(ModelRole role, string tableName, bool hidden)
    {
        // Null when the table is not in the role's model; the call then changes nothing.
        var permission = EnsurePermission(role, tableName);
        if (permission is null)
        {
            return;
        }

        permission.MetadataPermission = hidden ? MetadataPermission.None : MetadataPermission.Default;
        // Clearing the override may leave nothing else on the permission, in which case it is
        // removed.
        PruneIfEmpty(role, permission);
    }

    /// <summary>
    /// Sets a column fully invisible or removes the override. A new column permission is only added when
    /// the column exists on the table.
    /// </summary>
    public static void SetColumnVisibility(ModelRole role, string tableName, string columnName, bool hidden)
    {
        var permission = EnsurePermission(role, tableName);
        if (permission is null)
        {
            return;
        }

        // When no column permission exists and hidden is false, nothing is added and only the
        // prune runs.
        var existing = permission.ColumnPermissions.FirstOrDefault(cp => cp.Column?.Name == columnName);

        if (hidden)
        {
            if (existing is not null)
            {
                existing.MetadataPermission = MetadataPermission.None;
            }
            else
            {
                // A table permission created just above for a missing column is removed again by
                // the prune below.
                var column = permission.Table?.Columns.Find(columnName);
                if (column is not null)
                {
                    permission.ColumnPermissions.Add(new ColumnPermission
                    {
                        Column = column,
                        MetadataPermission = MetadataPermission.None,
                    });
                }
            }
        }
        else if (existing is not null)
        {
            permission.ColumnPermissions.Remove(existing);
        }

        PruneIfEmpty(role, permission);
    }

    /// <summary>Clears the row filter, pruning the permission if that was all it carried.</summary>
    public static void ClearFilter(ModelRole role, string tableName)
    {
        // Looks up without creating, so clearing never adds an empty permission.
        var permission = role.TablePermissions.FirstOrDefault(tp => tp.Table?.Name == tableName);
        if (permission is null)
        {
            return;
        }

        permission.FilterExpression = null;
        PruneIfEmpty(role, permission);
    }

    /// <summary>
    /// Sets a table's DAX row filter. A blank expression clears the filter.
    /// </summary>
    public static void SetFilter(ModelRole role, string tableName, string? dax)
    {
        // A blank filter is routed through clearing so it is never stored as an expression.
        if (string.IsNullOrWhiteSpace(dax))
        {
            ClearFilter(role, tableName);
            return;
        }

        var permission = EnsurePermission(role, tableName);
        if (permission is null)
        {
            return;
        }

        // No prune here: a non-blank filter always keeps the permission alive.
        permission.FilterExpression = dax;
    }

    /// <summary>True when the table is fully invisible to the role.</summary>
    public static bool IsTableHidden(ModelRole role, string tableName)
    {
        var permission = Find(role, tableName);
        // A role without a permission for the table counts as not hidden.
        return permission?.MetadataPermission == MetadataPermission.None;
    }

    /// <summary>True when the column is fully invisible to the role.</summary>
    public static bool IsColumnHidden(ModelRole role, string tableName, string columnName)
    {
        var permission = Find(role, tableName);
        // Either a missing table permission or no matching hidden column yields false.
        return permission?.ColumnPermissions.Any(cp =>
            cp.Column?.Name == columnName && cp.MetadataPermission == MetadataPermission.None) == true;
    }

    private static TablePermission? Find(ModelRole role, string tableName)
        => role.TablePermissions.FirstOrDefault(tp => tp.Table?.Name == tableName);

    private static TablePermission? EnsurePermission(ModelRole role, string tableName)
    {
        var permission = Find(role, tableName);
        if (permission is not null)
        {
            return permission;
        }

        // Resolved through the role's own model; a role not attached to a model gets null.
        var table = role.Model?.Tables.Find(tableName);
        if (table is null)
        {
            return null;
        }

        permission = new TablePermission { Table = table };
        role.TablePermissions.Add(permission);
        return permission;
    }

    private static void PruneIfEmpty(ModelRole role, TablePermission permission)
    {
        var hasFilter = !string.IsNullOrWhiteSpace(permission.FilterExpression);
        // Only None counts as a ceiling; any other metadata permission alone does not keep the
        // entry.
        var hasTableCeiling = permission.MetadataPermission == MetadataPermission.None;
        // Column permissions set to anything but None do not keep the table permission, and are
        // removed with it.
        var hasColumnCeilings = permission.ColumnPermissions.Any(cp => cp.MetadataPermission == MetadataPermission.None);

        if (!hasFilter && !hasTableCeiling && !hasColumnCeilings)
        {
            role.TablePermissions.Remove(permission);
        }
    }
}
