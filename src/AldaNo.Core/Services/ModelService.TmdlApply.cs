/*
 * Applies edited TMDL text back onto live Tabular Object Model objects, either one object at a
 * time or as a whole table. The single-object path saves the object as TMDL plus its plain
 * property values, parses the text and hands it to a type-specific applier. It then re-serializes
 * the object, compares normalized text and rolls back through the same appliers on a mismatch or
 * exception. The full-table path writes the text into a throwaway TMDL folder and deserializes it
 * into a separate Database. It then merges the table into the live one by case-insensitive name,
 * restoring a snapshot if the merge throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.Extensions.Logging;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

public partial class ModelService : IModelService
{
    /// <summary>
    /// Applies TMDL text to a TOM object. Snapshots the object before applying.
    /// If the TMDL is invalid, rolls back and returns an error -- no corruption.
    /// Returns the "official" re-serialized TMDL from the object itself.
    /// </summary>
    public TmdlApplyResult ApplyTmdlToObject(object tomObject, string tmdl)
    {
        ArgumentNullException.ThrowIfNull(tomObject);
        ArgumentNullException.ThrowIfNull(tmdl);

        // Snapshot current state as TMDL before applying
        string snapshot;
        // The snapshot is taken first; if serialization fails here, nothing has been changed yet,
        // so the method returns a failure without any rollback.
        try
        {
            snapshot = SerializeObjectToTmdl(tomObject);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("TMDL Apply: failed to snapshot {Type} before apply: {Error}",
                tomObject.GetType().Name, ex.Message);
            return new TmdlApplyResult(false, $"Failed to snapshot current state: {ex.Message}");
        }
        // The snapshot's TMDL leaves out empty properties and some the program does not show, so the
        // object's plain values are kept too, to put back what the appliers cannot.
        var values = tomObject.GetType().GetProperties()
            .Where(p => p.GetSetMethod() != null && p.GetIndexParameters().Length == 0
                && (p.PropertyType.IsValueType || p.PropertyType == typeof(string)))
            .Select(p => (Property: p, Value: p.GetValue(tomObject))).ToList();

        // Everything from parsing to verification sits in this try, so a parse error or an
        // exception inside an applier reaches the outer catch and triggers rollback.
        try
        {
            // Parse the TMDL into properties
            var parsed = TmdlParser.Parse(tmdl);

            _logger.LogDebug("TMDL Apply: type={Type}, properties=[{Props}], hasExpression={HasExpr}",
                tomObject.GetType().Name,
                string.Join(", ", parsed.Properties.Keys),
                parsed.Expression != null);

            // Apply properties directly to the object (no native text parsing)
            HashSet<string> handled;
            // Arm order matters because the TOM CalculatedColumn type derives from Column: if the
            // Column arm came first it would also catch calculated columns and send them to the
            // plain column applier.
            switch (tomObject)
            {
                case Measure measure:
                    handled = ApplyToMeasure(measure, parsed);
                    break;
                case CalculatedColumn calcCol:
                    handled = ApplyToCalculatedColumn(calcCol, parsed);
                    break;
                case Column column:
                    handled = ApplyToColumn(column, parsed);
                    break;
                case Hierarchy hierarchy:
                    handled = ApplyToHierarchy(hierarchy, parsed);
                    break;
                case Partition partition:
                    handled = ApplyToPartition(partition, parsed);
                    break;
                case Table table:
                    handled = ApplyToTable(table, parsed);
                    break;
                // An unsupported type returns before anything was applied, which is why Rollback's
                // switch needs no default arm.
                default:
                    return new TmdlApplyResult(false, $"Unsupported type: {tomObject.GetType().Name}");
            }

            // Log properties in TMDL that weren't handled (other than name)
            var unhandled = parsed.Properties.Keys
                .Where(k => k != "__name" && !handled.Contains(k))
                .ToList();
            // Unhandled keys only produce a warning here; whether they fail the apply is decided
            // by the verification comparison below, since properties the appliers skipped will
            // usually be missing from the re-serialized text.
            if (unhandled.Count > 0)
            {
                _logger.LogWarning("TMDL Apply: unhandled properties for {Type}: [{Props}]",
                    tomObject.GetType().Name,
                    string.Join(", ", unhandled));
            }

            // Verification pass: re-serialize and compare to input
            string verified;
            // Re-serializing can throw when the appliers left the object in a state the serializer
            // rejects, so that failure is caught and rolled back separately.
            try
            {
                verified = SerializeObjectToTmdl(tomObject);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("TMDL Apply: verification failed for {Type}, rolling back: {Error}",
                    tomObject.GetType().Name, ex.Message);
                Rollback(tomObject, snapshot, values);
                return new TmdlApplyResult(false, $"TMDL produced an invalid object state: {ex.Message}");
            }

            var normalizedInput = NormalizeTmdl(tmdl);
            var normalizedVerified = NormalizeTmdl(verified);

            // The apply counts as a success only when the edited text round-trips: the normalized
            // input must equal the normalized TMDL the object now produces. For example, a
            // property the appliers ignored would appear in the input but not in the output, so
            // the strings differ and the object is restored.
            if (normalizedInput != normalizedVerified)
            {
                _logger.LogWarning("TMDL Apply: input does not match re-serialized output for {Type}, rolling back. Input lines: {Input}, Verified lines: {Verified}",
                    tomObject.GetType().Name,
                    normalizedInput,
                    normalizedVerified);
                Rollback(tomObject, snapshot, values);
                return new TmdlApplyResult(false,
                    "The TMDL could not be fully applied. Some properties may be unrecognized or invalid. " +
                    "Please check that the TMDL is valid.");
            }

            // The re-serialized text, not the caller's input, is returned so the caller can show
            // what the object actually holds now.
            return new TmdlApplyResult(true, null, verified);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("TMDL Apply: error applying to {Type}, rolling back: {Error}",
                tomObject.GetType().Name, ex.Message);
            Rollback(tomObject, snapshot, values);
            return new TmdlApplyResult(false, ex.Message);
        }
    }

    /// <summary>
    /// Restores an object after a failed apply, using the TMDL snapshot and the reflected values
    /// captured before the edit. Errors are logged and swallowed, so a caller that reaches Rollback
    /// always gets its own failure result back rather than a rollback exception.
    /// </summary>
    private void Rollback(object tomObject, string snapshot, List<(System.Reflection.PropertyInfo Property, object? Value)> values)
    {
        try
        {
            // Rollback reapplies the snapshot through the same appliers, which restores what the
            // TMDL shows (levels, expressions), and then puts back the plain values kept before.
            var parsed = TmdlParser.Parse(snapshot);
            switch (tomObject)
            {
                case Measure measure: ApplyToMeasure(measure, parsed); break;
                case CalculatedColumn calcCol: ApplyToCalculatedColumn(calcCol, parsed); break;
                case Column column: ApplyToColumn(column, parsed); break;
                case Hierarchy hierarchy: ApplyToHierarchy(hierarchy, parsed); break;
                case Partition partition: ApplyToPartition(partition, parsed); break;
                case Table table: ApplyToTable(table, parsed); break;
            }
            // The plain values go last so they win over anything the snapshot's appliers set or
            // left unset; for example, a string property that the snapshot TMDL omitted because it
            // was empty is set back to its earlier value here.
            foreach (var (property, value) in values) property.SetValue(tomObject, value);
        }
        catch (Exception ex)
        {
            _logger.LogError("TMDL Apply: rollback failed for {Type}: {Error}", tomObject.GetType().Name, ex.Message);
        }
    }

    /// <summary>
    /// Applies full table TMDL (columns, partitions, measures) to a live table.
    /// Parses the TMDL, finds the table definition, and syncs columns/measures/partitions.
    /// </summary>
    public TmdlApplyResult ApplyFullTableTmdl(Table liveTable, string tmdl)
    {
        ArgumentNullException.ThrowIfNull(liveTable);
        ArgumentNullException.ThrowIfNull(tmdl);

        var model = liveTable.Model;
        var database = model?.Database;
        // A table with no parent model or database cannot supply the database name, compatibility
        // level and culture needed to build model.tmdl, so it is rejected before any temp files
        // are created.
        if (database == null || model == null)
        {
            return new TmdlApplyResult(false, "Table is not attached to a database.");
        }

        // Build a temporary TMDL folder: model.tmdl + table file in tables/ + expressions.tmdl
        // This is the format TmdlSerializer.DeserializeDatabaseFromFolder expects.
        var tempDir = Path.Combine(Path.GetTempPath(), $"sme-tmdl-{Guid.NewGuid():N}");
        try
        {
            Directory.CreateDirectory(tempDir);
            var tablesDir = Path.Combine(tempDir, "tables");
            Directory.CreateDirectory(tablesDir);

            // When the model has no culture set, "en-US" is written so the generated model.tmdl
            // still carries a culture line.
            var modelTmdl = $"database '{database.Name}'\r\n\tcompatibilityLevel: {database.CompatibilityLevel}\r\n\r\nmodel Model\r\n\tculture: {(string.IsNullOrEmpty(model.Culture) ? "en-US" : model.Culture)}";
            File.WriteAllText(Path.Combine(tempDir, "model.tmdl"), modelTmdl);

            // The model's shared expressions are serialized into the temporary folder so the
            // deserialized database holds them next to the table; when there are none, the file is
            // not written.
            if (model.Expressions.Count > 0)
            {
                var exprTmdl = string.Join("\n\n", model.Expressions.Select(e =>
                    TmdlSerializer.SerializeObject(e, false)));
                File.WriteAllText(Path.Combine(tempDir, "expressions.tmdl"), exprTmdl);
            }

            // The file name comes from the table name in the new text when it can be read,
            // otherwise from the live table. Characters invalid in file names are replaced, so
            // 'Sales/2' becomes 'Sales_2.tmdl'.
            var parsedTableName = ExtractTableNameFromTmdl(tmdl) ?? liveTable.Name;
            var safeTableName = string.Join("_", parsedTableName.Split(Path.GetInvalidFileNameChars()));
            File.WriteAllText(Path.Combine(tablesDir, $"{safeTableName}.tmdl"), tmdl);

            // Parse the temp layout into a fresh TOM Database
            Database tempDatabase;
            try
            {
                tempDatabase = TmdlSerializer.DeserializeDatabaseFromFolder(tempDir);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("ApplyFullTableTmdl: deserialization failed: {Error}", ex.Message);
                return new TmdlApplyResult(false, $"Invalid TMDL: {ex.Message}");
            }

            // Only the first table of the temporary database is used; it is the only table file
            // written into the folder.
            var parsedTable = tempDatabase.Model?.Tables.FirstOrDefault();
            if (parsedTable == null)
            {
                return new TmdlApplyResult(false, "No table found in the parsed TMDL.");
            }

            // Serialize the live table so it can be restored on failure
            var snapshot = SerializeTableToTmdl(liveTable);

            // Capture before-counts for debug log
            var beforeColumns = liveTable.Columns.Count(c => c.Type != ColumnType.RowNumber);

            // Row-number columns are excluded from these counts, matching how the column merge
            // ignores them.
            _debugLog?.Log("ApplyFullTableTmdl", $"Before merge: '{liveTable.Name}' has {beforeColumns} columns, {liveTable.Measures.Count} measures", null, LogLevel.Debug);

            // Perform the merge, with full rollback to snapshot on any failure
            try
            {
                // Apply table-level properties from parsed table
                if (parsedTable.Name != liveTable.Name)
                {
                    // The name is assigned only when it differs; description, hidden flag and
                    // lineage tag below are always overwritten, so values absent from the new text
                    // replace the live ones.
                    liveTable.Name = parsedTable.Name;
                }
                liveTable.Description = parsedTable.Description;
                liveTable.IsHidden = parsedTable.IsHidden;
                liveTable.LineageTag = parsedTable.LineageTag;

                // Columns, measures, hierarchies and partitions are merged in this order onto the
                // live table; any exception from these steps leads to the catch, which restores
                // the whole table from the snapshot taken above.
                MergeColumns(liveTable, parsedTable);
                MergeMeasures(liveTable, parsedTable);
                MergeHierarchies(liveTable, parsedTable);
                MergePartitions(liveTable, parsedTable);

                var afterColumns = liveTable.Columns.Count(c => c.Type != ColumnType.RowNumber);
                _debugLog?.Log("ApplyFullTableTmdl", $"After merge: '{liveTable.Name}' has {afterColumns} columns, {liveTable.Measures.Count} measures", null, LogLevel.Debug);

                // Serialize back to TMDL (full official output)
                var verified = SerializeTableToOfficialTmdl(liveTable);
                return new TmdlApplyResult(true, null, verified);
            }
            catch (Exception ex)
            {
                _debugLog?.Log("ApplyFullTableTmdl", $"Error during merge, rolling back: {ex.Message}", ex.ToString(), LogLevel.Error);
                _logger.LogWarning("ApplyFullTableTmdl: error during merge, rolling back: {Error}", ex.Message);
                // RollbackTable receives the full-table snapshot taken before any property or
                // child object was changed.
                RollbackTable(liveTable, snapshot);
                return new TmdlApplyResult(false, ex.Message);
            }
        }
        finally
        {
            // The temporary folder is removed on every exit path, including early returns and
            // failures; errors while deleting it are ignored so they cannot hide the real result.
            try { Directory.Delete(tempDir, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Reads the table name only from a line that starts with table and a single-quoted name:
    /// "table 'Sales Data'" gives "Sales Data", while an unquoted name returns null and the caller
    /// falls back to the live table's name.
    /// </summary>
    private static string? ExtractTableNameFromTmdl(string tmdl)
    {
        var m = Regex.Match(tmdl, @"^table\s+'([^']+)'", RegexOptions.Multiline);
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Merges columns from parsedTable into liveTable. Matches by name (case-insensitive).
    /// Updates existing columns, adds new ones, and removes columns not in the parsed table.
    /// </summary>
    private void MergeColumns(Table liveTable, Table parsedTable)
    {
        // Row-number columns are left out of both sides, so the table's internal row-number column
        // is never removed or matched.
        var parsedColumns = parsedTable.Columns.Where(c => c.Type != ColumnType.RowNumber).ToList();
        var liveColumns = liveTable.Columns.Where(c => c.Type != ColumnType.RowNumber)
            .ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
        var parsedNames = new HashSet<string>(parsedColumns.Select(c => c.Name), StringComparer.OrdinalIgnoreCase);

        // Remove live columns not in parsed
        foreach (var name in liveColumns.Keys.Where(n => !parsedNames.Contains(n)).ToList())
        {
            // Columns are removed before new ones are added. A renamed column shows up as one
            // removal plus one addition: live "Amt" with parsed "Amount" removes Amt and creates a
            // new Amount column.
            liveTable.Columns.Remove(liveColumns[name]);
            _debugLog?.Log("MergeColumns", $"Removed column '{name}' from '{liveTable.Name}'", null, LogLevel.Debug);
        }

        // Update or add
        foreach (var parsedCol in parsedColumns)
        {
            // Matching ignores case, and the name is never copied, so a parsed "amount" updates
            // live "Amount" while the live casing is kept.
            if (liveColumns.TryGetValue(parsedCol.Name, out var liveCol))
            {
                CopyColumnProperties(parsedCol, liveCol);
            }
            else
            {
                // A new column copies the parsed column's kind: calculated columns get their
                // expression right away, and any other column is created as a DataColumn before
                // its properties are copied.
                Column newCol = parsedCol is CalculatedColumn calc
                    ? new CalculatedColumn { Name = calc.Name, Expression = calc.Expression }
                    : new DataColumn { Name = parsedCol.Name };
                liveTable.Columns.Add(newCol);
                CopyColumnProperties(parsedCol, newCol);
                _debugLog?.Log("MergeColumns", $"Added new column '{parsedCol.Name}' to '{liveTable.Name}'", null, LogLevel.Debug);
            }
        }
    }

    /// <summary>
    /// Copies editable properties (but not name) from parsed column to live column.
    /// </summary>
    private static void CopyColumnProperties(Column source, Column target)
    {
        target.DataType = source.DataType;
        target.Description = source.Description;
        target.DisplayFolder = source.DisplayFolder;
        // Format strings go through the helper in both directions of the merge, so columns and
        // measures store the converted form rather than the raw parsed text.
        target.FormatString = FormatStringHelper.ToTomFormatString(source.FormatString);
        target.IsHidden = source.IsHidden;
        target.LineageTag = source.LineageTag;

        // Type-specific properties are copied only when both columns are the same kind; a live
        // DataColumn matched by name to a parsed calculated column keeps its kind and gets no
        // expression.
        if (target is DataColumn targetData && source is DataColumn sourceData)
        {
            targetData.SourceColumn = sourceData.SourceColumn;
            targetData.SummarizeBy = sourceData.SummarizeBy;
        }

        if (target is CalculatedColumn targetCalc && source is CalculatedColumn sourceCalc)
        {
            targetCalc.Expression = sourceCalc.Expression;
        }
    }

    /// <summary>
    /// Merges measures from parsedTable into liveTable.
    /// </summary>
    private void MergeMeasures(Table liveTable, Table parsedTable)
    {
        // As with columns, measures match by case-insensitive name, names missing from the parsed
        // table are removed first, and the live measure's name is never overwritten.
        var liveMeasures = liveTable.Measures.ToDictionary(m => m.Name, StringComparer.OrdinalIgnoreCase);
        var parsedNames = new HashSet<string>(parsedTable.Measures.Select(m => m.Name), StringComparer.OrdinalIgnoreCase);

        foreach (var name in liveMeasures.Keys.Where(n => !parsedNames.Contains(n)).ToList())
        {
            liveTable.Measures.Remove(liveMeasures[name]);
            _debugLog?.Log("MergeMeasures", $"Removed measure '{name}' from '{liveTable.Name}'", null, LogLevel.Debug);
        }

        foreach (var parsedMeasure in parsedTable.Measures.ToList())
        {
            if (liveMeasures.TryGetValue(parsedMeasure.Name, out var liveMeasure))
            {
                // Only these six properties are copied onto an existing measure; any other measure
                // settings in the parsed table leave the live values unchanged.
                liveMeasure.Expression = parsedMeasure.Expression;
                liveMeasure.FormatString = FormatStringHelper.ToTomFormatString(parsedMeasure.FormatString);
                liveMeasure.DisplayFolder = parsedMeasure.DisplayFolder;
                liveMeasure.Description = parsedMeasure.Description;
                liveMeasure.IsHidden = parsedMeasure.IsHidden;
                liveMeasure.LineageTag = parsedMeasure.LineageTag;
            }
            else
            {
                // A new measure is built with the same six properties that an existing one is
                // updated with, so added and updated measures come out the same.
                var newMeasure = new Measure
                {
                    Name = parsedMeasure.Name,
                    Expression = parsedMeasure.Expression,
                    FormatString = FormatStringHelper.ToTomFormatString(parsedMeasure.FormatString),
                    DisplayFolder = parsedMeasure.DisplayFolder,
                    Description = parsedMeasure.Description,
                    IsHidden = parsedMeasure.IsHidden,
                    LineageTag = parsedMeasure.LineageTag,
                };
                liveTable.Measures.Add(newMeasure);
                _debugLog?.Log("MergeMeasures", $"Added new measure '{parsedMeasure.Name}' to '{liveTable.Name}'", null, LogLevel.Debug);
            }
        }
    }
}
