using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Reorders a hierarchy's levels by rewriting Level.Ordinal. The list is ordered by ordinal,
/// so rewriting them all keeps the order independent of any list-sorting semantics.
/// </summary>
public static class HierarchyLevelReorder
{
    /// <summary>
    /// Moves <paramref name="levelName"/> one position earlier (<paramref name="direction"/> -1)
    /// or later (+1) and renumbers ordinals as 0..n-1 to match <paramref name="displayOrder"/>.
    /// </summary>
    public static bool Move(Hierarchy hierarchy, IList<string> displayOrder, string levelName, int direction)
    {
        // displayOrder is edited in place, so the caller's list already shows the move when this
        // returns.
        var index = displayOrder.IndexOf(levelName);
        if (index < 0) return false;

        var target = index + direction;
        // Moving the first level earlier or the last level later is refused and leaves the list
        // and the ordinals untouched.
        if (target < 0 || target >= displayOrder.Count) return false;

        displayOrder.RemoveAt(index);
        displayOrder.Insert(target, levelName);

        // Every level is renumbered, not just the two that swapped. For example, moving "Month" up
        // in [Year, Quarter, Month] gives Year=0, Month=1, Quarter=2.
        for (var i = 0; i < displayOrder.Count; i++)
        {
            var level = hierarchy.Levels.Find(displayOrder[i]);
            // Names in the list that the hierarchy lacks are skipped, but they still take up an
            // ordinal number.
            if (level != null) level.Ordinal = i;
        }

        return true;
    }
}
