using Microsoft.AnalysisServices.Tabular;
using System.Text.RegularExpressions;

namespace AldaNo.Core.Helpers;

/// <summary>
/// A Fabric data item as a data source: every Lakehouse and Warehouse answers at a
/// <c>https://onelake.dfs.fabric.microsoft.com/{workspace}/{item}</c> endpoint, read
/// through the <c>AzureStorage.DataLake</c> function. The call is matched anywhere
/// in an expression.
/// </summary>
public static class OneLakeSource
{
    public const string ConnectorType = "FabricOneLake";

    /// <summary>The properties of a connection whose type is <see cref="ConnectorType"/>.</summary>
    public const string WorkspaceIdProperty = "WorkspaceId";
    public const string WorkspaceNameProperty = "WorkspaceName";
    public const string ItemIdProperty = "ItemId";
    public const string ItemNameProperty = "ItemName";
    public const string ItemTypeProperty = "ItemType";

    public const string Lakehouse = "Lakehouse";
    public const string Warehouse = "Warehouse";

    public const string DefaultHost = "onelake.dfs.fabric.microsoft.com";

    /// <summary>
    /// Workspace and item must each be a single segment, with at most a trailing slash before the
    /// closing quote. So "…/ws/item/Files" does not match. Any hyphen-ended prefix on the host is
    /// accepted.
    /// </summary>
    private static readonly Regex DataLakeCall = new(
        @"AzureStorage\.DataLake\(\s*""https://(?<host>(?:[a-z0-9-]+-)?onelake\.dfs\.fabric\.microsoft\.com)/(?<ws>[^/""]+)/(?<item>[^/""]+)/?""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>`#"name"` references inside an expression.</summary>
    private static readonly Regex NamedReference = new(
        @"#""(?<name>(?:[^""]|"""")+)""", RegexOptions.Compiled);

    /// <summary>The endpoint URL of a workspace item.</summary>
    public static string BuildUrl(string workspace, string item, string host = DefaultHost) =>
        $"https://{host}/{workspace}/{item}";

    /// <summary>
    /// The minimal expression for an item: one data lake read and nothing else.
    /// An import partition just continues this expression.
    /// </summary>
    public static string BuildExpression(string workspace, string item, string host = DefaultHost) =>
        "let\n    Source = AzureStorage.DataLake(" +
        $"\"{BuildUrl(workspace, item, host)}\", [HierarchicalNavigation=true])" +
        "\nin\n    Source";

    // ---- parsing / retargeting -----------------------------------------------

    /// <summary>The first data lake call in <paramref name="expression"/>.</summary>
    public static bool TryParse(string? expression, out Address? address)
    {
        address = null;
        if (string.IsNullOrEmpty(expression)) return false;
        var m = DataLakeCall.Match(expression);
        if (!m.Success) return false;
        // The values are kept as written in the expression and are not unescaped or validated.
        address = new Address(m.Groups["host"].Value, m.Groups["ws"].Value, m.Groups["item"].Value);
        return true;
    }

    public static bool IsOneLakeExpression(string? expression) => TryParse(expression, out _);

    /// <summary>
    /// <paramref name="expression"/> with the first data lake call's workspace and item
    /// replaced. The host is left alone. Null when there's nothing to retarget.
    /// </summary>
    public static string? Retarget(string expression, string workspace, string item)
    {
        // The match is checked first so that null can mean "nothing to retarget". Replace with
        // count 1 then touches only the same first call TryParse read.
        if (!TryParse(expression, out _)) return null;
        // The match ends at the URL's closing quote, so the call's other arguments survive. A
        // trailing slash after the item is dropped.
        return DataLakeCall.Replace(expression,
            m => $"AzureStorage.DataLake(\"https://{m.Groups["host"].Value}/{workspace}/{item}\"", 1);
    }

    // ---- model operations -----------------------------------------------------

    /// <summary>
    /// Make the model's OneLake connection point where the caller says: find-or-create
    /// the named expression <paramref name="connectionName"/> and give it an expression
    /// for <paramref name="properties"/>'s item. An existing expression that already
    /// points at that workspace and item is left as it is; otherwise it is retargeted,
    /// or rebuilt when it holds no data lake call.
    /// </summary>
    public static NamedExpression Ensure(Model model, string connectionName,
        IReadOnlyDictionary<string, string> properties)
    {
        // Only the ids are used; the name and type properties play no part here.
        var workspace = properties.GetValueOrDefault(WorkspaceIdProperty);
        var item = properties.GetValueOrDefault(ItemIdProperty);
        if (string.IsNullOrWhiteSpace(workspace) || string.IsNullOrWhiteSpace(item))
            throw new InvalidOperationException(
                $"The OneLake connection '{connectionName}' has no workspace or item selected.");

        var existing = model.Expressions.Find(connectionName);
        if (existing is not null)
        {
            // A difference only in letter case counts as the same target, so the expression is not
            // rewritten.
            if (TryParse(existing.Expression, out var current)
                && string.Equals(current!.Workspace, workspace, StringComparison.OrdinalIgnoreCase)
                && string.Equals(current.Item, item, StringComparison.OrdinalIgnoreCase))
                return existing;
            // A body with no data lake call is replaced whole, losing its other steps. Retarget
            // keeps the old host; the rebuild uses DefaultHost.
            existing.Expression = Retarget(existing.Expression ?? string.Empty, workspace, item)
                ?? BuildExpression(workspace, item);
            return existing;
        }

        var created = new NamedExpression
        {
            Name = connectionName,
            Kind = ExpressionKind.M,
            Expression = BuildExpression(workspace, item),
        };
        // Only a newly created expression is added. An existing one was changed in place.
        model.Expressions.Add(created);
        return created;
    }

    /// <summary>True when any partition imports from a OneLake named expression.</summary>
    public static bool HasImportTables(Model model)
    {
        // Only M partitions are checked. A partition counts only through a named expression that
        // itself holds a data lake call.
        foreach (var m in model.Tables.SelectMany(t => t.Partitions).Select(p => p.Source).OfType<MPartitionSource>())
        {
            var expression = m.Expression;
            if (expression is null) continue;
            foreach (Match r in NamedReference.Matches(expression))
            {
                // Undo the doubled-quote escape so the name matches the expression's real name.
                var referenced = model.Expressions.Find(r.Groups["name"].Value.Replace("\"\"", "\""));
                if (referenced?.Expression is { } body && TryParse(body, out _)) return true;
            }
        }
        return false;
    }

    /// <summary>The connection an import partition brings in, when its M names one.</summary>
    public static NamedExpression? ImportConnection(Model model, string? partitionExpression)
    {
        var name = SourceTableRef.OneLakeConnectionName(partitionExpression);
        var connection = name is null ? null : model.Expressions.Find(name);
        // The named expression must itself hold a data lake call, or there is no connection to
        // report.
        return connection?.Expression is { } body && TryParse(body, out _) ? connection : null;
    }

    /// <summary>Where an expression reads from; <see cref="Url"/> is the full endpoint URL.</summary>
    public sealed record Address(string Host, string Workspace, string Item)
    {
        public string Url => $"https://{Host}/{Workspace}/{Item}";
    }
}
