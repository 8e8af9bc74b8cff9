using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Helpers for the display order of a calculation group's items, which is driven by each
/// item's <see cref="CalculationItem.Ordinal"/>. All entry points mutate in memory only —
/// persisting the result is the caller's job.
/// </summary>
public static class CalculationItemOrdering
{
    /// <summary>
    /// Returns a copy of <paramref name="group"/>'s items sorted by their current
    /// <see cref="CalculationItem.Ordinal"/>, with items at an Ordinal below zero placed last
    /// and ties broken by name (case-insensitive).
    /// </summary>
    public static List<CalculationItem> InDisplayOrder(CalculationGroup group)
    {
        ArgumentNullException.ThrowIfNull(group);

        // Negative ordinals map to int.MaxValue so they sort after every assigned position. For
        // example, ordinals 2, -1, 0 order as 0, 2, -1, and any -1 items order among themselves by
        // name.
        return group.CalculationItems
            .OrderBy(i => i.Ordinal < 0 ? int.MaxValue : i.Ordinal)
            .ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Assigns contiguous ordinals <c>0..n-1</c> in display order (see
    /// <see cref="InDisplayOrder"/>) to <paramref name="group"/>'s items. Returns true when
    /// any ordinal changed.
    /// </summary>
    public static bool Normalize(CalculationGroup group)
    {
        var ordered = InDisplayOrder(group);
        var changed = false;

        // Duplicates, gaps and negatives collapse here. Items B=5, A=5, C=-1 become A=0, B=1, C=2.
        for (int i = 0; i < ordered.Count; i++)
        {
            if (ordered[i].Ordinal != i)
            {
                ordered[i].Ordinal = i;
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// Moves the item named <paramref name="itemName"/> one position earlier
    /// (<paramref name="direction"/> -1, i.e. toward Ordinal 0) or one later (+1, away from
    /// it) within its calculation group, by swapping Ordinal with the adjacent item after a
    /// full renormalization, giving a deterministic result. Returns false (and changes the
    /// order of nothing) when the item is missing, already at that end of the list, or
    /// <paramref name="direction"/> is neither <c>-1</c> nor <c>1</c>.
    /// </summary>
    public static bool Move(CalculationGroup group, string itemName, int direction)
    {
        ArgumentNullException.ThrowIfNull(group);
        // Checked before Normalize so a bad direction leaves every ordinal as it was.
        if (direction is not (-1 or 1)) return false;

        // After this, each ordinal equals its index, so the swap below exchanges two adjacent
        // positions. A missing name or an edge move still keeps this renumbering even though it
        // returns false.
        Normalize(group);

        var ordered = InDisplayOrder(group);
        // The name match is exact and case-sensitive, unlike the case-insensitive tie-break used
        // for sorting.
        int index = ordered.FindIndex(i => string.Equals(i.Name, itemName, StringComparison.Ordinal));
        int neighbor = index + direction;

        if (index < 0 || neighbor < 0 || neighbor >= ordered.Count)
            return false;

        var item = ordered[index];
        var other = ordered[neighbor];
        // Ordinals equal indices here, so moving the item at index 2 by -1 gives it 1 and gives
        // its neighbor 2.
        int itemOrdinal = ordered[neighbor].Ordinal;
        int otherOrdinal = ordered[index].Ordinal;
        item.Ordinal = itemOrdinal;
        other.Ordinal = otherOrdinal;

        return true;
    }

}
