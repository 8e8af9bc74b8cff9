using System.Linq;
using System.Text.RegularExpressions;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Resolves the source table a partition's Power Query expression bridges from and can
/// rewrite it for a new reference target. Two shapes: the SQL/cloud connector carries it on
/// an <c>Item="…"</c> field (falling back to <c>Name="…"</c>, schema on <c>Schema="…"</c>
/// when there is one); the OneLake connector (<c>DeltaLake.Table</c>) carries the table on
/// its navigation step, the connection on the <c>Source</c> step and the schema, when
/// present, on the <c>Table.Contains</c> guard.
/// </summary>
public static class SourceTableRef
{
    private static readonly Regex ItemPattern = new(
        @"Item\s*=\s*""([^""]+)""", RegexOptions.Compiled);

    private static readonly Regex SchemaPattern = new(
        @"Schema\s*=\s*""([^""]+)""", RegexOptions.Compiled);

    private static readonly Regex NamePattern = new(
        @"Name\s*=\s*""([^""]+)""", RegexOptions.Compiled);

    // OneLake (DeltaLake.Table) shape: the table name sits on the navigation step, the
    // connection on the Source step, and the schema, when present, on the Table.Contains guard.
    private static readonly Regex OneLakeTable = new(
        @"DeltaLake\.Table\(\s*\w+\{\[Name\s*=\s*""((?:[^""]|"""")*)""\]\}",
        RegexOptions.Compiled);

    private static readonly Regex OneLakeSchema = new(
        @"Table\.Contains\(\s*Tables\s*,\s*\[Name\s*=\s*""((?:[^""]|"""")*)""\]\)",
        RegexOptions.Compiled);

    private static readonly Regex OneLakeConnection = new(
        @"Source\s*=\s*#""((?:[^""]|"""")*)""", RegexOptions.Compiled);

    /// <summary>
    /// M escapes a quote inside a string literal by doubling it, so the OneLake captures come back
    /// as, say, a""b and are stored as a"b.
    /// </summary>
    private static string Unescape(string value) => value.Replace("\"\"", "\"");

    /// <summary>
    /// The OneLake connection (source item) a delta-table partition binds to, or null for
    /// a warehouse-connector partition.
    /// </summary>
    public static string? OneLakeConnectionName(string? expression)
        => string.IsNullOrEmpty(expression) ? null : ParseOneLake(expression)?.Connection;

    private static (string Connection, string? Schema, string Table)? ParseOneLake(string expression)
    {
        // Both the navigation step and the Source connection must match for the OneLake shape; the
        // schema guard is optional.
        var table = OneLakeTable.Match(expression);
        var connection = OneLakeConnection.Match(expression);
        if (!table.Success || !connection.Success) return null;
        var schema = OneLakeSchema.Match(expression);
        return (Unescape(connection.Groups[1].Value), schema.Success ? Unescape(schema.Groups[1].Value) : null, Unescape(table.Groups[1].Value));
    }

    /// <summary>Extracts the schema and table from a partition's M expression. Both are null
    /// when the expression carries no bridge (SQL-derived, plain M, empty).</summary>
    public static (string? Schema, string? Table) Parse(string? expression)
    {
        if (string.IsNullOrEmpty(expression)) return (null, null);
        // Checked first because the OneLake Table.Contains guard also holds a [Name="…"] field,
        // which NamePattern would otherwise read as the table.
        if (ParseOneLake(expression) is { } oneLake) return (oneLake.Schema, oneLake.Table);
        var schema = SchemaPattern.Match(expression);
        var item = ItemPattern.Match(expression);
        // Item wins when both fields are present; Name is only a fallback.
        var name = item.Success ? item : NamePattern.Match(expression);
        return (schema.Success ? schema.Groups[1].Value : null,
                name.Success ? name.Groups[1].Value : null);
    }

    /// <summary>
    /// Rewrites a partition's bridge to point at a different reference name. The schema
    /// replaces an existing Schema field or is inserted before the Item/Name field. OneLake
    /// bindings are rebuilt from their connection with the new schema and table.
    /// </summary>
    public static string Rewrite(string? expression, string newSchema, string newTable)
    {
        // A null expression comes back as an empty string.
        if (string.IsNullOrEmpty(expression)) return expression ?? "";
        // An empty new schema or table keeps the value already in the binding.
        if (ParseOneLake(expression) is { } oneLake)
            return ImportPartitionMBuilder.OneLakeDelta(
                oneLake.Connection,
                string.IsNullOrEmpty(newSchema) ? oneLake.Schema : newSchema,
                string.IsNullOrEmpty(newTable) ? oneLake.Table : newTable);
        var rewritten = expression;
        if (!string.IsNullOrEmpty(newTable))
        {
            // Only the first match is replaced, and the evaluator inserts the name literally, so a
            // '$' in it is not read as a substitution token.
            if (ItemPattern.IsMatch(rewritten))
                rewritten = ItemPattern.Replace(rewritten, _ => $"Item=\"{newTable}\"", 1);
            else if (NamePattern.IsMatch(rewritten))
                rewritten = NamePattern.Replace(rewritten, _ => $"Name=\"{newTable}\"", 1);
        }
        // This runs after the table rewrite, so the insert index is taken from the rewritten text.
        // [Item="T"] with schema dbo becomes [Schema="dbo",Item="T"].
        if (!string.IsNullOrEmpty(newSchema))
        {
            if (SchemaPattern.IsMatch(rewritten))
                rewritten = SchemaPattern.Replace(rewritten, _ => $"Schema=\"{newSchema}\"", 1);
            else if (ItemPattern.Match(rewritten) is { Success: true } mi)
                rewritten = rewritten.Insert(mi.Index, $"Schema=\"{newSchema}\",");
            else if (NamePattern.Match(rewritten) is { Success: true } nm)
                rewritten = rewritten.Insert(nm.Index, $"Schema=\"{newSchema}\",");
        }
        return rewritten;
    }
}
