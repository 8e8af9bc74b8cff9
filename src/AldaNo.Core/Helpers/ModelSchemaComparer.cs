/*
 * Reports name-level drift between a local and an environment tabular model: tables on only one
 * side, and for shared tables, columns and measures on only one side. Names match
 * case-insensitively and nothing beyond names is compared, so a renamed column shows as one
 * LocalOnly and one EnvironmentOnly item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AnalysisServices.Tabular;
using AldaNo.Core.Models;

namespace AldaNo.Core.Helpers;

public static class ModelSchemaComparer
{
    public static IReadOnlyList<SchemaDriftItem> Compare(Model local, Model environment)
    {
        var drift = new List<SchemaDriftItem>();

        // ToDictionary throws if two tables in one model have names differing only in case.
        var localTables = local.Tables.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);
        var envTables = environment.Tables.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);

        foreach (var table in localTables.Values.Where(t => !envTables.ContainsKey(t.Name)))
            drift.Add(new SchemaDriftItem("Table", table.Name, DriftDirection.LocalOnly));

        foreach (var table in envTables.Values.Where(t => !localTables.ContainsKey(t.Name)))
            drift.Add(new SchemaDriftItem("Table", table.Name, DriftDirection.EnvironmentOnly));

        foreach (var name in localTables.Keys.Where(envTables.ContainsKey))
        {
            var localTable = localTables[name];
            // The local spelling finds the environment table because both dictionaries use the
            // case-insensitive comparer.
            var envTable = envTables[name];

            // Row-number columns are dropped from both sides, so they never appear as drift.
            CompareNames(drift, "Column", name,
                localTable.Columns.Where(c => c.Type != ColumnType.RowNumber).Select(c => c.Name),
                envTable.Columns.Where(c => c.Type != ColumnType.RowNumber).Select(c => c.Name));

            CompareNames(drift, "Measure", name,
                localTable.Measures.Select(m => m.Name),
                envTable.Measures.Select(m => m.Name));
        }

        return drift;
    }

    /// <summary>
    /// Inputs become case-insensitive sets, so local {Cost, Sales} against environment {SALES} adds
    /// one LocalOnly item "T/Cost" for table T.
    /// </summary>
    private static void CompareNames(List<SchemaDriftItem> drift, string objectType, string tableName,
        IEnumerable<string> local, IEnumerable<string> environment)
    {
        var localSet = local.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var envSet = environment.ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var item in localSet.Where(n => !envSet.Contains(n)))
            drift.Add(new SchemaDriftItem(objectType, $"{tableName}/{item}", DriftDirection.LocalOnly));

        foreach (var item in envSet.Where(n => !localSet.Contains(n)))
            drift.Add(new SchemaDriftItem(objectType, $"{tableName}/{item}", DriftDirection.EnvironmentOnly));
    }
}
