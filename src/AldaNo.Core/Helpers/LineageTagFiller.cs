using System;
using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Walks a TOM <see cref="Model"/> and assigns a fresh GUID to any object that has
/// an empty <c>LineageTag</c>. It also counts or clears lineage tags that a lower
/// target compatibility level does not support.
/// </summary>
public static class LineageTagFiller
{
    /// <summary>
    /// Minimum compatibility level that supports <c>LineageTag</c>. Below this,
    /// <see cref="FillMissing"/> does nothing.
    /// </summary>
    public const int MinCompatibilityLevel = 1540;

    /// <summary>
    /// Minimum compatibility level that supports <c>SourceLineageTag</c>.
    /// </summary>
    public const int SourceLineageTagMinCompatibilityLevel = 1550;

    /// <summary>
    /// Walks every Table, Column, Measure, Hierarchy and Level in
    /// <paramref name="model"/>, assigning a fresh GUID to objects whose
    /// <c>LineageTag</c> is empty. Row-number columns are skipped. No-ops when the
    /// model's compatibility level is below <see cref="MinCompatibilityLevel"/>.
    /// </summary>
    /// <returns>Number of tags actually assigned.</returns>
    public static int FillMissing(Model model)
    {
        ArgumentNullException.ThrowIfNull(model);

        int filled;
        var database = model.Database;
        // A model not attached to a database has no level to check, so it is always filled; only
        // an attached database below 1540 skips the walk.
        if (database != null && database.CompatibilityLevel < MinCompatibilityLevel)
        {
            return 0;
        }

        filled = 0;
        foreach (var table in model.Tables)
        {
            // The setter runs only when the tag is empty, so the count equals the number of new
            // GUIDs written.
            if (EmitMissing(table.LineageTag, v => table.LineageTag = v))
            {
                filled++;
            }

            // Row-number columns are skipped here but not in Walk, so an existing tag on one is
            // still counted and stripped.
            foreach (var column in table.Columns)
            {
                // Row-number columns are not given a lineage tag.
                if (column.Type == ColumnType.RowNumber)
                {
                    continue;
                }

                if (EmitMissing(column.LineageTag, v => column.LineageTag = v))
                {
                    filled++;
                }
            }

            foreach (var measure in table.Measures)
            {
                if (EmitMissing(measure.LineageTag, v => measure.LineageTag = v))
                {
                    filled++;
                }
            }

            foreach (var hierarchy in table.Hierarchies)
            {
                if (EmitMissing(hierarchy.LineageTag, v => hierarchy.LineageTag = v))
                {
                    filled++;
                }

                foreach (var level in hierarchy.Levels)
                {
                    if (EmitMissing(level.LineageTag, v => level.LineageTag = v))
                    {
                        filled++;
                    }
                }
            }
        }

        return filled;
    }

    /// <summary>
    /// Returns the number of non-empty LineageTag and SourceLineageTag values on
    /// Table, Column, Measure, Hierarchy and Level objects that the target
    /// compatibility level does not support.
    /// </summary>
    public static int CountViolating(Model model, int targetLevel) => Walk(model, targetLevel, strip: false);

    /// <summary>
    /// Clears LineageTag and/or SourceLineageTag on every object whose value is not
    /// supported by the target compatibility level.
    /// </summary>
    /// <returns>Number of tags cleared.</returns>
    public static int Strip(Model model, int targetLevel) => Walk(model, targetLevel, strip: true);

    private static int Walk(Model model, int targetLevel, bool strip)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Lineage tags need a higher level than nothing below 1540 supports, so below 1540 both
        // kinds are checked; from 1540 to 1549 only SourceLineageTag is.
        var lineageUnsupported = targetLevel < MinCompatibilityLevel;
        var sourceUnsupported = targetLevel < SourceLineageTagMinCompatibilityLevel;
        // At 1550 or above every tag is supported, so the walk is skipped and the result is 0.
        if (!lineageUnsupported && !sourceUnsupported)
        {
            return 0;
        }

        int count = 0;
        // Shared by count and strip so both report the same number: each non-empty tag counts
        // once, whether or not it is then cleared.
        void Visit(string? current, Action clear)
        {
            if (string.IsNullOrEmpty(current))
            {
                return;
            }

            count++;
            if (strip)
            {
                clear();
            }
        }

        foreach (var table in model.Tables)
        {
            if (lineageUnsupported)
            {
                // Cleared tags are set to null, which EmitMissing later treats as missing, so a
                // strip followed by FillMissing assigns fresh GUIDs.
                Visit(table.LineageTag, () => table.LineageTag = null);
            }

            if (sourceUnsupported)
            {
                Visit(table.SourceLineageTag, () => table.SourceLineageTag = null);
            }

            foreach (var column in table.Columns)
            {
                if (lineageUnsupported)
                {
                    Visit(column.LineageTag, () => column.LineageTag = null);
                }

                if (sourceUnsupported)
                {
                    Visit(column.SourceLineageTag, () => column.SourceLineageTag = null);
                }
            }

            // Measures, hierarchies and levels are visited for both LineageTag and
            // SourceLineageTag.
            foreach (var measure in table.Measures)
            {
                if (lineageUnsupported)
                {
                    Visit(measure.LineageTag, () => measure.LineageTag = null);
                }

                if (sourceUnsupported)
                {
                    Visit(measure.SourceLineageTag, () => measure.SourceLineageTag = null);
                }
            }

            foreach (var hierarchy in table.Hierarchies)
            {
                if (lineageUnsupported)
                {
                    Visit(hierarchy.LineageTag, () => hierarchy.LineageTag = null);
                }

                if (sourceUnsupported)
                {
                    Visit(hierarchy.SourceLineageTag, () => hierarchy.SourceLineageTag = null);
                }

                foreach (var level in hierarchy.Levels)
                {
                    if (lineageUnsupported)
                    {
                        Visit(level.LineageTag, () => level.LineageTag = null);
                    }

                    if (sourceUnsupported)
                    {
                        Visit(level.SourceLineageTag, () => level.SourceLineageTag = null);
                    }
                }
            }
        }

        return count;
    }

    /// <summary>
    /// "Fill if missing" emit. <paramref name="set"/> is only invoked with a fresh
    /// GUID when the existing value is null or empty.
    /// </summary>
    internal static bool EmitMissing(string? current, Action<string> set)
    {
        // An existing tag is kept unchanged, which keeps repeated calls idempotent; a second call
        // on the same model returns 0.
        if (!string.IsNullOrEmpty(current))
        {
            return false;
        }

        set(Guid.NewGuid().ToString());
        return true;
    }
}
