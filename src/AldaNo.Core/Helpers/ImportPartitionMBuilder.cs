using System.Text.RegularExpressions;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Builds the Power Query (M) for an Import partition from the source connection, schema
/// and table it reads.
/// </summary>
public static class ImportPartitionMBuilder
{
    /// <summary>True for the connectors that put schema_table names into their generated M.</summary>
    public static bool NavigatesBySchemaAndTable(string connectorType) =>
        connectorType is "SqlServer" or "FabricWarehouse";

    /// <summary>
    /// reference = Source{[Schema="…", Item="…"]}[Data] wrapped in a let — the shape of the
    /// SQL Server and Fabric Warehouse connectors' partitions.
    /// </summary>
    public static string NamedSource(string connectionName, string schemaName, string tableName)
    {
        // Schema and table names are escaped in the M text, and the step name is written as a
        // quoted identifier when it is not a plain one.
        var binding = MName($"{schemaName}_{tableName}");
        return $"let\r\n    Source = #\"{connectionName}\",\r\n    {binding} = Source{{[Schema=\"{Escape(schemaName)}\", Item=\"{Escape(tableName)}\"]}}[Data]\r\nin\r\n    {binding}";
    }

    /// <summary>
    /// The shape Garvatia's Fabric Lakehouse Import generator produces: the schema folder
    /// (dbo when none is given) if the lakehouse has one, then the Delta table in it.
    /// </summary>
    public static string OneLakeDelta(string connectionName, string schemaName, string tableName)
    {
        // For example, a blank schema with table "Sales" looks for a "dbo" folder and otherwise
        // reads "Sales" from the top level of Tables.
        var schema = string.IsNullOrWhiteSpace(schemaName) ? "dbo" : schemaName;
        return $"let\r\n    Source = #\"{Escape(connectionName)}\",\r\n    Tables = Source{{[Name = \"Tables\"]}}[Content],\r\n    Folder = if Table.Contains(Tables, [Name = \"{Escape(schema)}\"]) then Tables{{[Name = \"{Escape(schema)}\"]}}[Content] else Tables,\r\n    Data = DeltaLake.Table(Folder{{[Name = \"{Escape(tableName)}\"]}}[Content])\r\nin\r\n    Data";
    }

    private static string Escape(string value) => value.Replace("\"", "\"\"");

    /// <summary>
    /// Static M against the environment's named Web.Contents root. Records are read from
    /// <paramref name="responsePath"/>; nested (Array or Object) columns are serialized to JSON
    /// text, because a value a table column cannot hold is a table that will not refresh, and
    /// the remaining columns are typed.
    /// </summary>
    public static string WebJson(string baseUrlParameter, string relativePath,
        IReadOnlyList<KeyValuePair<string, string>> headerParameters,
        string responsePath,
        bool responseIsSingleObject,
        IReadOnlyList<(string Name, string TypeName)> columns)
    {
        var options = new List<string>();
        if (!string.IsNullOrWhiteSpace(relativePath))
            options.Add("RelativePath = " + MText(relativePath.Trim().TrimStart('/')));
        // Each header value is written as an M identifier, not text, so it names a parameter whose
        // value is sent.
        if (headerParameters.Count > 0)
            options.Add("Headers = [" + string.Join(", ", headerParameters.Select(h =>
                MName(h.Key) + " = " + MName(h.Value))) + "]");

        var invocation = options.Count == 0
            ? "Web.Contents(" + MName(baseUrlParameter) + ")"
            : $"Web.Contents({MName(baseUrlParameter)}, [{string.Join(", ", options)}])";

        // The path is already reduced to bracketed steps, which is what M's own [..] syntax is.
        var path = string.Concat(JsonResponsePath.Parse(responsePath).Select(step =>
            step.Field != null ? "[" + MName(step.Field) + "]" : $"{{{step.Index}}}"));

        var format = "{" + string.Join(", ", columns.Select(c => MText(c.Name))) + "}";
        // A single object is wrapped in a one-element list so that Table.FromRecords gets a list
        // either way.
        var rows = responseIsSingleObject ? "{Data}" : "Data";

        var lines = new List<string>
        {
            "let",
            "    Source = Json.Document(" + invocation + "),",
            "    Data = Source" + path + ",",
            $"    AsTable = Table.FromRecords({rows}, {format}, MissingField.UseNull),",
        };
        var current = "AsTable";

        var nested = columns.Where(c => IsNested(c.TypeName)).ToList();
        if (nested.Count > 0)
        {
            // Nested columns are serialized before typing, because Table.TransformColumnTypes
            // cannot hold a list or record as text.
            var parts = string.Join(", ", nested.Select(c =>
                "{" + MText(c.Name) + ", each if _ = null then null else Text.FromBinary(Json.FromValue(_)), type nullable text}"));
            lines.Add($"    NestedAsJson = Table.TransformColumns({current}, {{{parts}}}),");
            current = "NestedAsJson";
        }

        // Nested columns are left out of this step, since they were already typed as nullable text
        // above.
        var flat = columns.Where(c => !IsNested(c.TypeName)).ToList();
        if (flat.Count > 0)
        {
            var types = string.Join(", ", flat.Select(c => $"{{{MText(c.Name)}, {MType(c.TypeName)}}}"));
            lines.Add($"    Typed = Table.TransformColumnTypes({current}, {{{types}}})");
            current = "Typed";
        }
        else
        {
            // When there is no typing step, the previous step is the last one before "in", so its
            // trailing comma has to go.
            lines[lines.Count - 1] = lines[lines.Count - 1].TrimEnd(',');
        }

        lines.Add("in");
        lines.Add("    " + current);
        // Lines are joined with \n, while the other builders use \r\n.
        return string.Join("\n", lines);
    }

    private static bool IsNested(string kind) => kind == "Array" || kind == "Object";

    private static string MType(string kind) => kind switch
    {
        "Int64" => "Int64.Type",
        "Double" => "type number",
        "Boolean" => "type logical",
        _ => "type text"
    };

    /// <summary>
    /// A quote is doubled inside M text, so a"b becomes "a""b".
    /// </summary>
    private static string MText(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Writes a name as a plain identifier when it is one, and as a quoted #"…" identifier otherwise.
    /// </summary>
    private static string MName(string name)
        => RegularIdentifier.IsMatch(name) ? name : "#" + MText(name);

    public static string ODataFeed(string baseUrl, string tableName)
    {
        var binding = MName($"{tableName}_table");
        return $"let\r\n    Source = OData.Feed(\"{baseUrl}\"),\r\n    {binding} = Source{{[Name=\"{Escape(tableName)}\"]}}[Data]\r\nin\r\n    {binding}";
    }

    /// <summary>
    /// For example, "Token" is written as it is, while "api-key" becomes #"api-key".
    /// </summary>
    private static readonly Regex RegularIdentifier = new("^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);
}
