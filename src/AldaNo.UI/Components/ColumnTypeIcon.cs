using Microsoft.AnalysisServices.Tabular;
using MudBlazor;

namespace AldaNo.UI.Components;

/// <summary>
/// The MudBlazor icon shown before a column: a key for key columns, a calculator for calculated ones,
/// otherwise one per data type.
/// </summary>
public static class ColumnTypeIcon
{
    public static string Get(Column column) =>
        Get(column.DataType.ToString(), column.IsKey, column is CalculatedColumn);

    /// <param name="dataType">The TOM data type name, e.g. "Int64" or "DateTime".</param>
    public static string Get(string dataType, bool isKey, bool isCalculated)
    {
        if (isKey) return Icons.Material.Filled.Key;
        if (isCalculated) return Icons.Material.Filled.Calculate;
        return dataType switch
        {
            "String" => Icons.Material.Filled.TextFields,
            "Int64" or "Double" or "Decimal" => Icons.Material.Filled.Numbers,
            "DateTime" => Icons.Material.Filled.CalendarToday,
            "Boolean" => Icons.Material.Filled.ToggleOn,
            _ => Icons.Material.Filled.Tag
        };
    }
}
