/*
 * Rebuilds the saved membership of a Tabular perspective as a set of table names and sets of
 * (table, name) pairs. It then compares each set with the editor's draft collections by set
 * equality. Any difference in tables, columns, measures or hierarchies counts as an unsaved edit.
 */
using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Compares a perspective on a model with a draft.
/// </summary>
public static class PerspectiveEdits
{
    /// <summary>
    /// True when the membership the editor holds in the draft differs from what
    /// <paramref name="perspective"/> holds. Without a perspective there is nothing unsaved.
    /// </summary>
    public static bool HasUnsavedEdits(
        Perspective? perspective,
        IReadOnlyCollection<string> tables,
        IReadOnlyCollection<(string Table, string Name)> columns,
        IReadOnlyCollection<(string Table, string Name)> measures,
        IReadOnlyCollection<(string Table, string Name)> hierarchies)
    {
        if (perspective == null)
        {
            return false;
        }

        // Sets ignore order and duplicates, so a draft that lists members in another order or
        // twice still matches. They use the default comparer, so names match case-sensitively.
        var savedTables = new HashSet<string>();
        var savedColumns = new HashSet<(string, string)>();
        var savedMeasures = new HashSet<(string, string)>();
        var savedHierarchies = new HashSet<(string, string)>();

        foreach (var link in perspective.PerspectiveTables)
        {
            var table = link.Table?.Name;
            // A link whose table cannot be resolved is skipped along with all of its members.
            if (table == null)
            {
                continue;
            }
            savedTables.Add(table);

            foreach (var column in link.PerspectiveColumns)
            {
                // Members are keyed by their owning table, so columns with the same name in
                // different tables stay distinct.
                if (column.Column?.Name is { } name) savedColumns.Add((table, name));
            }
            foreach (var measure in link.PerspectiveMeasures)
            {
                if (measure.Measure?.Name is { } name) savedMeasures.Add((table, name));
            }
            foreach (var hierarchy in link.PerspectiveHierarchies)
            {
                if (hierarchy.Hierarchy?.Name is { } name) savedHierarchies.Add((table, name));
            }
        }

        // Example: saved tables {Sales} and draft tables {Sales, Date}: SetEquals is false, so the
        // result is true.
        return !savedTables.SetEquals(tables)
            || !savedColumns.SetEquals(columns)
            || !savedMeasures.SetEquals(measures)
            || !savedHierarchies.SetEquals(hierarchies);
    }
}
