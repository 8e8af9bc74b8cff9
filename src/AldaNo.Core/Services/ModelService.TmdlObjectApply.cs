/*
 * Copies a parsed TMDL definition onto a live Tabular object model. MergeHierarchies and
 * MergePartitions reconcile a whole parsed table with a live one, matching items by name without
 * regard to case. Live items missing from the parsed table are removed, matching ones are updated
 * in place, and new ones are rebuilt as fresh objects instead of being moved over.
 * ResolveLiveExpression lets partition merging point entity sources at expressions owned by the
 * live model. The ApplyTo* helpers copy one parsed object's key/value properties onto one live
 * object and return the keys they applied. NormalizeTmdl and RollbackTable support comparing and
 * restoring table snapshots.
 */
using Microsoft.AnalysisServices.Tabular;
using Microsoft.Extensions.Logging;
using AldaNo.Core.Helpers;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

public partial class ModelService : IModelService
{
    // ── Hierarchy Merge ────────────────────────────────────────────────────

    /// <summary>
    /// Merges hierarchies from the parsed TMDL into a live table.
    /// Compares each hierarchy's properties and level structure.
    /// Removes hierarchies not in the parsed source.
    /// </summary>
    private void MergeHierarchies(global::Microsoft.AnalysisServices.Tabular.Table liveTable, global::Microsoft.AnalysisServices.Tabular.Table parsedTable)
    {
        // Because the match ignores case, "Date Hier" and "date hier" count as the same hierarchy;
        // two live hierarchies whose names differ only by case make ToDictionary throw before
        // anything is changed.
        var liveByName = liveTable.Hierarchies.ToDictionary(h => h.Name, StringComparer.OrdinalIgnoreCase);
        var parsedNames = new HashSet<string>(parsedTable.Hierarchies.Select(h => h.Name), StringComparer.OrdinalIgnoreCase);

        // Remove live hierarchies not in parsed source
        foreach (var name in liveByName.Keys.Where(n => !parsedNames.Contains(n)).ToList())
        {
            // Removed entries stay in liveByName, but the update loop below only looks up names
            // from the parsed set, so a removed hierarchy is never matched again.
            liveTable.Hierarchies.Remove(liveByName[name]);
        }

        // Update or add hierarchies from parsed
        foreach (var parsedHierarchy in parsedTable.Hierarchies.ToList())
        {
            // Only names present in both tables reach this branch; the lookup uses the dictionary
            // built before any removal.
            if (liveByName.TryGetValue(parsedHierarchy.Name, out var liveHierarchy))
            {
                // Hierarchy exists — update it
                liveHierarchy.Description = parsedHierarchy.Description;

                // Clear and rebuild levels (simplest approach)
                liveHierarchy.Levels.Clear();
                // The list is a snapshot because the body removes each level from parsedHierarchy,
                // the same collection being walked.
                foreach (var parsedLevel in parsedHierarchy.Levels.ToList())
                {
                    // The column name is captured before the level is detached from the parsed
                    // hierarchy, since it is all that is needed to rebind to the live table.
                    var columnName = parsedLevel.Column?.Name;
                    parsedHierarchy.Levels.Remove(parsedLevel);

                    // A new Level is built rather than reusing the parsed one, and its Column is
                    // rebound by name to the live table; a level with no column, or naming a
                    // column the live table lacks, gets a null Column.
                    var level = new Level
                    {
                        Name = parsedLevel.Name,
                        Ordinal = parsedLevel.Ordinal,
                        Column = columnName != null && liveTable.Columns.ContainsName(columnName)
                            ? liveTable.Columns[columnName]
                            : null
                    };
                    // Only Name, Ordinal and Column survive; any other property of the previous
                    // live levels is lost because the collection was cleared above.
                    liveHierarchy.Levels.Add(level);
                }
            }
            else
            {
                // New hierarchy — add it with levels
                var newHierarchy = new Hierarchy
                {
                    Name = parsedHierarchy.Name,
                    Description = parsedHierarchy.Description,
                    LineageTag = parsedHierarchy.LineageTag
                };
                // Only Name, Description and LineageTag are copied. The hierarchy is attached to
                // the live table before its levels are added.
                liveTable.Hierarchies.Add(newHierarchy);

                // Unlike the update branch, the parsed levels are read in place and left on the
                // parsed hierarchy.
                foreach (var parsedLevel in parsedHierarchy.Levels)
                {
                    string? columnName = parsedLevel.Column?.Name;
                    // Same column rebinding as the update branch: a column name not found in the
                    // live table leaves Column null.
                    Level level = new()
                    {
                        Name = parsedLevel.Name,
                        Ordinal = parsedLevel.Ordinal,
                        Column = (columnName is not null && liveTable.Columns.ContainsName(columnName)) ? liveTable.Columns[columnName] : null
                    };
                    newHierarchy.Levels.Add(level);
                }
                // Logging is optional, and only additions are logged, not updates or removals.
                _debugLog?.Log("MergeHierarchies", $"Added new hierarchy '{parsedHierarchy.Name}' to '{liveTable.Name}'");
            }
        }
    }

    // ── Partition Merge ────────────────────────────────────────────────────

    /// <summary>
    /// Merges partition updates from the parsed TMDL into a live table.
    /// Matches partitions by name.
    /// Removes partitions not in the parsed source, but never the last one — all tables must have at least one.
    /// </summary>
    private void MergePartitions(global::Microsoft.AnalysisServices.Tabular.Table liveTable, global::Microsoft.AnalysisServices.Tabular.Table parsedTable)
    {
        // Partitions use the same case-insensitive name match as hierarchies.
        var liveByName = liveTable.Partitions.ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
        var parsedNames = new HashSet<string>(parsedTable.Partitions.Select(p => p.Name), StringComparer.OrdinalIgnoreCase);

        // Remove live partitions not in parsed source (but never remove the last one)
        foreach (var name in liveByName.Keys.Where(n => !parsedNames.Contains(n)).ToList())
        {
            // The count is checked on every pass, so a table never loses its last partition here.
            // Example: live P1, P2, P3 and parsed Q1: two of the three are removed and one
            // survives, depending on visit order. Q1 is then added below, leaving two partitions.
            if (liveTable.Partitions.Count > 1)
                liveTable.Partitions.Remove(liveByName[name]);
        }

        // Update or add partitions from parsed
        foreach (var parsedPartition in parsedTable.Partitions.ToList())
        {
            // A matched partition keeps its identity; Mode is copied whatever the source type.
            if (liveByName.TryGetValue(parsedPartition.Name, out var livePartition))
            {
                // Partition exists — update mode and source
                livePartition.Mode = parsedPartition.Mode;

                // A parsed source that is none of the four listed types matches no case, so the
                // live source stays as it was while Mode is still updated.
                switch (parsedPartition.Source)
                {
                    case global::Microsoft.AnalysisServices.Tabular.MPartitionSource parsedM:
                        // When the live source has the same type it is edited in place; otherwise
                        // it is replaced. For example, a live query source meeting a parsed M
                        // source becomes a new M source.
                        if (livePartition.Source is global::Microsoft.AnalysisServices.Tabular.MPartitionSource liveM)
                            liveM.Expression = parsedM.Expression;
                        else
                            livePartition.Source = new global::Microsoft.AnalysisServices.Tabular.MPartitionSource { Expression = parsedM.Expression };
                        break;
                    case global::Microsoft.AnalysisServices.Tabular.QueryPartitionSource parsedQ:
                        // Only the query text is copied; other properties of the parsed query
                        // source are not carried over.
                        if (livePartition.Source is global::Microsoft.AnalysisServices.Tabular.QueryPartitionSource liveQ)
                            liveQ.Query = parsedQ.Query;
                        else
                            livePartition.Source = new global::Microsoft.AnalysisServices.Tabular.QueryPartitionSource { Query = parsedQ.Query };
                        break;
                    case global::Microsoft.AnalysisServices.Tabular.CalculatedPartitionSource parsedC:
                        // Calculated sources carry a DAX expression, copied the same way as the M
                        // case.
                        if (livePartition.Source is global::Microsoft.AnalysisServices.Tabular.CalculatedPartitionSource liveC)
                            liveC.Expression = parsedC.Expression;
                        else
                            livePartition.Source = new global::Microsoft.AnalysisServices.Tabular.CalculatedPartitionSource { Expression = parsedC.Expression };
                        break;
                    case global::Microsoft.AnalysisServices.Tabular.EntityPartitionSource parsedE:
                        if (livePartition.Source is global::Microsoft.AnalysisServices.Tabular.EntityPartitionSource liveE)
                        {
                            // Entity and schema names are copied as they stand, including null
                            // values.
                            liveE.EntityName = parsedE.EntityName;
                            liveE.SchemaName = parsedE.SchemaName;
                            // The parsed ExpressionSource belongs to the parsed model, so it is
                            // swapped for the live model's expression of the same name, which may
                            // be created on demand.
                            liveE.ExpressionSource = ResolveLiveExpression(liveTable.Model, parsedE.ExpressionSource);
                        }
                        else
                        {
                            // A new entity source is built with the resolved expression, for the
                            // same reason as the in-place branch.
                            livePartition.Source = new global::Microsoft.AnalysisServices.Tabular.EntityPartitionSource
                            {
                                EntityName = parsedE.EntityName,
                                SchemaName = parsedE.SchemaName,
                                ExpressionSource = ResolveLiveExpression(liveTable.Model, parsedE.ExpressionSource)
                            };
                        }
                        break;
                }
            }
            else
            {
                // New partition — add it
                var source = parsedPartition.Source switch
                {
                    global::Microsoft.AnalysisServices.Tabular.MPartitionSource m =>
                        (global::Microsoft.AnalysisServices.Tabular.PartitionSource)new global::Microsoft.AnalysisServices.Tabular.MPartitionSource { Expression = m.Expression },
                    global::Microsoft.AnalysisServices.Tabular.QueryPartitionSource q =>
                        new global::Microsoft.AnalysisServices.Tabular.QueryPartitionSource { Query = q.Query },
                    global::Microsoft.AnalysisServices.Tabular.CalculatedPartitionSource c =>
                        new global::Microsoft.AnalysisServices.Tabular.CalculatedPartitionSource { Expression = c.Expression },
                    global::Microsoft.AnalysisServices.Tabular.EntityPartitionSource e =>
                        new global::Microsoft.AnalysisServices.Tabular.EntityPartitionSource { EntityName = e.EntityName, SchemaName = e.SchemaName, ExpressionSource = ResolveLiveExpression(liveTable.Model, e.ExpressionSource) },
                    _ => new global::Microsoft.AnalysisServices.Tabular.MPartitionSource()
                };

                // Only Name, Mode and Source are set. A parsed source of any other type, or none,
                // yields an empty M source, so every added partition has a source object.
                var newPartition = new global::Microsoft.AnalysisServices.Tabular.Partition
                {
                    Name = parsedPartition.Name,
                    Mode = parsedPartition.Mode,
                    Source = source
                };
                // Additions come after removals, so the last-partition guard above counts only the
                // partitions that were already live.
                liveTable.Partitions.Add(newPartition);
                _debugLog?.Log("MergePartitions", $"Added new partition '{parsedPartition.Name}' to '{liveTable.Name}'");
            }
        }
    }

    /// <summary>
    /// Resolves a parsed NamedExpression to its counterpart on the live Model.
    /// If a Model expression with the same name exists, returns it.
    /// Otherwise adds a clone to the Model's Expressions collection and returns it,
    /// preventing server collision when the live TOM tries to auto-create the expression.
    /// </summary>
    private static NamedExpression? ResolveLiveExpression(global::Microsoft.AnalysisServices.Tabular.Model? liveModel, NamedExpression? parsed)
    {
        // If either side is null the entity source ends up with no ExpressionSource.
        if (parsed is null || liveModel is null)
            return null;

        // A live expression of that name is reused, so repeated merges referring to one expression
        // share one model object.
        var existing = liveModel.Expressions.Find(parsed.Name);
        if (existing is not null)
            return existing;

        // A copy of Name, Kind and Expression is made instead of adding the parsed instance, which
        // stays with the parsed model.
        var clone = new NamedExpression
        {
            Name = parsed.Name,
            Kind = parsed.Kind,
            Expression = parsed.Expression
        };
        // This adds a model-level expression as a side effect of a table-level partition change.
        liveModel.Expressions.Add(clone);
        return clone;
    }

    /// <summary>
    /// Restores a table to a prior TMDL snapshot. Best-effort: logs on failure.
    /// </summary>
    private void RollbackTable(Table liveTable, string snapshot)
    {
        try
        {
            // The snapshot is TMDL text, restored through the same parse-and-apply path as a
            // forward change.
            var restored = TmdlParser.Parse(snapshot);
            ApplyToTable(liveTable, restored);
            _logger.LogInformation("ApplyFullTableTmdl: rolled back table '{Name}' to snapshot", liveTable.Name);
        }
        catch (Exception ex)
        {
            // The exception is swallowed and only its message is logged, so the caller gets no
            // signal that the table may be left partly changed.
            _logger.LogError("ApplyFullTableTmdl: rollback failed for table '{Name}': {Error}", liveTable.Name, ex.Message);
        }
    }

    /// <summary>
    /// Normalizes TMDL content for byte-exact equality checks while preserving indent depth:
    /// turns every leading tab or 4-space run into a single tab (tab-vs-4-space drift is not a semantic change),
    /// then strips trailing whitespace per line and trailing blank lines.
    /// Leading indentation must NOT be fully stripped because nested columns and partition
    /// properties are only distinguished from top-level blocks by their indent level;
    /// dropping it makes newTable.ToTmdl() emit `column X` instead of `\tcolumn X`,
    /// which TmdlParser then reads as a new top-level block that shadows the original.
    /// </summary>
    internal static string NormalizeTmdl(string tmdl)
    {
        // Splitting on '\n' alone leaves '\r' on CRLF lines; TrimEnd then removes it, so CRLF and
        // LF input normalize alike.
        var lines = tmdl.Split('\n')
            .Select(l =>
            {
                // An all-whitespace line becomes empty here and so carries no indent.
                var trimmed = l.TrimEnd();
                // Count leading whitespace in TE2 indent units, normalizing tab-vs-4-space
                // drift: each tab counts as one unit, each 4-space run as one unit.
                int indentUnits = 0;
                int i = 0;
                // Tabs and four-space runs can mix. Example: "\t    column X" gives two units and
                // becomes "\t\tcolumn X".
                while (i < trimmed.Length)
                {
                    if (trimmed[i] == '\t') { indentUnits++; i++; continue; }
                    // Fewer than four spaces are not a unit and stay as text: six leading spaces
                    // give "\t" followed by two spaces.
                    if (i + 3 < trimmed.Length && trimmed[i] == ' ' && trimmed[i + 1] == ' ' && trimmed[i + 2] == ' ' && trimmed[i + 3] == ' '
                    ) { indentUnits++; i += 4; continue; }
                    break;
                }
                // The rest of the line keeps its inner spacing untouched; only the leading indent
                // is rewritten.
                return new string('\t', indentUnits) + trimmed[i..];
            })
            .ToList();
        // Only trailing blank lines are dropped; blank lines between blocks stay as empty strings.
        while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[^1]))
            lines.RemoveAt(lines.Count - 1);
        // Lines are rejoined with '\n' and no final newline, so inputs that differ only in a
        // trailing newline compare equal.
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Returns the property keys it applied, ignoring case. An expression change is applied but is
    /// not added to the returned set.
    /// </summary>
    private static HashSet<string> ApplyToMeasure(global::Microsoft.AnalysisServices.Tabular.Measure measure, TmdlParseResult parsed)
    {
        var updates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (parsed.Expression != null)
            measure.Expression = parsed.Expression;
        // A present key is applied even when its value is empty; the conversion is left to
        // FormatStringHelper.
        if (parsed.Properties.TryGetValue("formatstring", out var fs))
        {
            measure.FormatString = FormatStringHelper.ToTomFormatString(fs);
            updates.Add("formatstring");
        }

        if (parsed.Properties.TryGetValue("displayfolder", out var df))
        {
            // An empty value clears the folder to null instead of storing "".
            measure.DisplayFolder = string.IsNullOrEmpty(df) ? null : df;
            updates.Add("displayfolder");
        }

        if (parsed.Properties.TryGetValue("description", out var desc))
        {
            measure.Description = string.IsNullOrEmpty(desc) ? null : desc;
            updates.Add("description");
        }

        if (parsed.Properties.ContainsKey("ishidden"))
        {
            // Any value other than "true", ignoring case, sets false, so "yes" or "1" hides
            // nothing.
            measure.IsHidden = parsed.Properties["ishidden"].Equals("true", StringComparison.OrdinalIgnoreCase);
            updates.Add("ishidden");
        }

        if (parsed.Properties.TryGetValue("lineagetag", out var lt))
        {
            // An empty lineage tag clears it to null, like the other text properties.
            measure.LineageTag = string.IsNullOrEmpty(lt) ? null : lt;
            updates.Add("lineagetag");
        }
        return updates;
    }

    /// <summary>
    /// Returns the property keys applied. Enum-valued keys are applied only when Enum.TryParse
    /// succeeds (it ignores case here and also accepts numeric strings); an unparseable value
    /// leaves the column and the set untouched.
    /// </summary>
    private static HashSet<string> ApplyToColumn(global::Microsoft.AnalysisServices.Tabular.Column column, TmdlParseResult parsed)
    {
        var updates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (parsed.Properties.TryGetValue("datatype", out var dt) &&
            Enum.TryParse<DataType>(dt, true, out var dataType))
        {
            column.DataType = dataType;
            updates.Add("datatype");
        }

        if (parsed.Properties.TryGetValue("formatstring", out var fs))
        {
            // Columns share the measure's format-string conversion.
            column.FormatString = FormatStringHelper.ToTomFormatString(fs);
            updates.Add("formatstring");
        }

        if (parsed.Properties.TryGetValue("displayfolder", out var df))
        {
            column.DisplayFolder = string.IsNullOrEmpty(df) ? null : df;
            updates.Add("displayfolder");
        }

        if (parsed.Properties.TryGetValue("description", out var desc))
        {
            column.Description = string.IsNullOrEmpty(desc) ? null : desc;
            updates.Add("description");
        }

        if (parsed.Properties.ContainsKey("ishidden"))
        {
            // Same rule as measures: only "true" sets the column hidden.
            column.IsHidden = parsed.Properties["ishidden"].Equals("true", StringComparison.OrdinalIgnoreCase);
            updates.Add("ishidden");
        }

        if (parsed.Properties.TryGetValue("summarizeby", out var sb) &&
            Enum.TryParse<AggregateFunction>(sb, true, out var summarize))
        {
            // summarizeby must name an AggregateFunction member; other text is ignored.
            column.SummarizeBy = summarize;
            updates.Add("summarizeby");
        }

        if (parsed.Properties.TryGetValue("sourcecolumn", out var sc))
        {
            // sourcecolumn only applies to data columns, yet the key is recorded for any column
            // type.
            if (column is global::Microsoft.AnalysisServices.Tabular.DataColumn dataColumn)
                dataColumn.SourceColumn = sc;
            updates.Add("sourcecolumn");
        }

        if (parsed.Properties.TryGetValue("datacategory", out var dc))
        {
            // An empty data category clears it to null.
            column.DataCategory = string.IsNullOrEmpty(dc) ? null : dc;
            updates.Add("datacategory");
        }

        if (parsed.Properties.TryGetValue("lineagetag", out var lt))
        {
            column.LineageTag = string.IsNullOrEmpty(lt) ? null : lt;
            updates.Add("lineagetag");
        }

        // IsKey (Model Configuration > Mark as Key)
        if (parsed.Properties.TryGetValue("iskey", out var ik))
        {
            // Only "true", ignoring case, marks the column as key; any other value unmarks it.
            column.IsKey = ik.Equals("true", StringComparison.OrdinalIgnoreCase);
            updates.Add("iskey");
        }
        return updates;
    }

    /// <summary>
    /// The DAX expression is set first, then all shared column properties; the returned set leaves
    /// out the expression.
    /// </summary>
    private static HashSet<string> ApplyToCalculatedColumn(CalculatedColumn column, TmdlParseResult parsed)
    {
        if (parsed.Expression != null)
            column.Expression = parsed.Expression;
        return ApplyToColumn(column, parsed);
    }

    // ── Hierarchy helpers ─────────────────────────────────────────────────

    private static HashSet<string> ApplyToHierarchy(global::Microsoft.AnalysisServices.Tabular.Hierarchy hierarchy, TmdlParseResult parsed)
    {
        // Returns the property keys applied; level changes are made but not listed in the set.
        var updates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (parsed.Properties.TryGetValue("description", out var desc))
        {
            // An empty description clears it to null.
            hierarchy.Description = string.IsNullOrEmpty(desc) ? null : desc;
            updates.Add("description");
        }

        if (parsed.Properties.ContainsKey("ishidden"))
        {
            hierarchy.IsHidden = parsed.Properties["ishidden"].Equals("true", StringComparison.OrdinalIgnoreCase);
            updates.Add("ishidden");
        }

        if (parsed.Properties.TryGetValue("displayfolder", out var df))
        {
            hierarchy.DisplayFolder = string.IsNullOrEmpty(df) ? null : df;
            updates.Add("displayfolder");
        }

        if (parsed.Properties.TryGetValue("lineagetag", out var lt))
        {
            hierarchy.LineageTag = string.IsNullOrEmpty(lt) ? null : lt;
            updates.Add("lineagetag");
        }

        // Update levels
        if (parsed.Levels.Count > 0)
        {
            // Levels are matched by name ignoring case; with no parsed levels, the existing levels
            // are left alone.
            var parsedLevelNames = new HashSet<string>(parsed.Levels.Select(l => l.Name), StringComparer.OrdinalIgnoreCase);

            // Remove existing levels that are not in the parsed source
            foreach (var oldLevel in hierarchy.Levels.Where(l => !parsedLevelNames.Contains(l.Name)).ToList())
                hierarchy.Levels.Remove(oldLevel);

            // Rebuild level list in the parsed order
            for (int i = 0; i < parsed.Levels.Count; i++)
            {
                // Each level's ordinal is its index in the parsed list, so parsed order wins.
                // Example: Year, Quarter, Month become 0, 1, 2.
                var levelDef = parsed.Levels[i];
                var existing = hierarchy.Levels.Find(levelDef.Name);
                if (existing is not null)
                {
                    existing.Ordinal = i;
                    // A level whose column is not named, or not found on the table, keeps its
                    // current column.
                    if (levelDef.ColumnName is not null)
                    {
                        var col = hierarchy.Table.Columns.Find(levelDef.ColumnName);
                        if (col is not null)
                            existing.Column = col;
                    }
                }
                else
                {
                    // Level doesn't exist yet — add it
                    if (levelDef.ColumnName is not null)
                    {
                        // A new level is added only when its column resolves. Otherwise it is
                        // skipped and its ordinal slot stays empty: Year, Bad, Month give Year 0
                        // and Month 2.
                        var col = hierarchy.Table.Columns.Find(levelDef.ColumnName);
                        if (col is not null)
                        {
                            hierarchy.Levels.Add(new Level
                            {
                                Name = levelDef.Name,
                                Ordinal = i,
                                Column = col
                            });
                        }
                    }
                }
            }
        }
        return updates;
    }

    // ── Partition helpers ──────────────────────────────────────────────────

    private static HashSet<string> ApplyToPartition(global::Microsoft.AnalysisServices.Tabular.Partition partition, TmdlParseResult parsed)
    {
        var updates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Mode is applied only when it parses as a ModeType, ignoring case.
        if (parsed.Properties.TryGetValue("mode", out var mode) &&
            Enum.TryParse<ModeType>(mode, true, out var modeType))
        {
            partition.Mode = modeType;
            updates.Add("mode");
        }

        // Update source expression (M or DAX)
        if (parsed.Expression != null)
        {
            // The expression reaches M and calculated sources only; other sources ignore it, and
            // it is never recorded in the set.
            if (partition.Source is global::Microsoft.AnalysisServices.Tabular.MPartitionSource mps)
            {
                mps.Expression = parsed.Expression;
            }
            else if (partition.Source is global::Microsoft.AnalysisServices.Tabular.CalculatedPartitionSource cps)
            {
                cps.Expression = parsed.Expression;
            }
        }

        // Update query text
        if (parsed.Properties.TryGetValue("query", out var query))
        {
            // The query key is recorded only when the source is a query source, unlike
            // sourcecolumn on columns.
            if (partition.Source is global::Microsoft.AnalysisServices.Tabular.QueryPartitionSource qps)
            {
                qps.Query = query;
                updates.Add("query");
            }
        }
        // The set holds at most "mode" and "query".
        return updates;
    }
}
