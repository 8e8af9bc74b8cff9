/*
 * Reports whether an editor's pending group name, precedence, item name, expression or format
 * string differ from the saved calculation group and item; names are trimmed before comparing.
 */
using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Compares a calculation group editor's pending values with the group and item they edit.
/// </summary>
public static class CalculationGroupEdits
{
    public static bool HasUnsavedEdits(Table group, CalculationItem? item, string groupName, int precedence,
        string itemName, string itemExpression, string? itemFormatString)
    {
        if (group is null) return false;
        if ((groupName ?? "").Trim() != group.Name) return true;

        var normalGroup = group.CalculationGroup;
        if (normalGroup is not null && normalGroup.Precedence != precedence) return true;
        // With no item selected, only the group name and precedence can count as unsaved.
        if (item is null) return false;

        return (itemName ?? "").Trim() != item.Name
            || (itemExpression ?? "") != (item.Expression ?? "")
            || FormatText(itemFormatString) != FormatText(item.FormatStringDefinition?.Expression);
    }

    /// <summary>
    /// Null, empty and whitespace-only format strings all compare equal.
    /// </summary>
    private static string FormatText(string? value) => string.IsNullOrWhiteSpace(value) ? "" : value;
}
