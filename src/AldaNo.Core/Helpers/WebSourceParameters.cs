using System.Text.RegularExpressions;
using Microsoft.AnalysisServices.Tabular;
using AldaNo.Core.Models;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Web connections deployed as Power Query parameters rather than baked literals, so a dataset
/// can be re-pointed at a different base URL or header value by changing a parameter's default.
/// Each parameter is annotated with the connection it belongs to, its role and, for the base URL,
/// the connection's auth type.
/// </summary>
public static class WebSourceParameters
{
    /// <summary>Connector type of web connections.</summary>
    public const string ConnectorType = "RestApi";

    /// <summary>Names the connection this parameter belongs to.</summary>
    public const string ConnectionAnnotation = "SME_WebConnection";

    /// <summary>BaseUrl, or Header:&lt;name&gt;.</summary>
    public const string RoleAnnotation = "SME_WebParam";

    /// <summary>How the connection authenticates, so an anonymous one can be credentialed automatically.</summary>
    public const string AuthAnnotation = "SME_WebAuth";

    public const string BaseUrlRole = "BaseUrl";
    private const string HeaderRolePrefix = "Header:";

    public const string AnonymousAuthType = "Anonymous";

    public static bool IsAnonymous(string authType) =>
        authType is null or AnonymousAuthType or "None";

    public static string BaseUrlParameterName(string connection) => connection + " Base URL";

    public static string HeaderParameterName(string connection, string header) => connection + " " + header;

    /// <summary>Splits a ";"-separated Name=Value list. Entries without a name are skipped; a later
    /// entry replaces an earlier one with the same name (case-insensitive).</summary>
    public static IReadOnlyList<KeyValuePair<string, string>> ParseHeaders(string? spec)
    {
        var headers = new List<KeyValuePair<string, string>>();
        if (string.IsNullOrWhiteSpace(spec))
            return headers;

        foreach (var pair in spec.Split(';'))
        {
            var separator = pair.IndexOf('=');
            // Zero means the entry starts with "=", and minus one means it has no "=" at all; both
            // are skipped.
            if (separator <= 0)
                continue;
            var name = pair[..separator].Trim();
            var value = pair[(separator + 1)..].Trim();
            if (name.Length == 0)
                continue;
            // Removing before adding lets the last duplicate win while the list keeps its
            // first-seen order for the other names.
            headers.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            headers.Add(new KeyValuePair<string, string>(name, value));
        }

        return headers;
    }

    /// <summary>
    /// Quotes are doubled as M string escapes, so a"b is written as "a""b" and ReadParameterValue
    /// gets a"b back.
    /// </summary>
    public static string ParameterExpression(string value) =>
        "\"" + value.Replace("\"", "\"\"") + "\" meta [IsParameterQuery=true, Type=\"Text\", IsParameterQueryRequired=true]";

    /// <summary>Reads the default from a parameter expression: the leading quoted literal, with
    /// doubled quotes undone. Null when the expression does not start with a quoted literal.</summary>
    public static string? ReadParameterValue(string? expression)
    {
        if (expression == null)
            return null;
        var match = LeadingLiteral.Match(expression);
        return match.Success ? match.Groups["v"].Value.Replace("\"\"", "\"") : null;
    }

    private static string WithValue(string expression, string value)
    {
        var encoded = value.Replace("\"", "\"\"");
        // Only the leading literal is replaced, so any text after it, such as the meta record,
        // survives; an expression without a leading literal is rebuilt from scratch.
        return LeadingLiteral.IsMatch(expression)
            ? LeadingLiteral.Replace(expression, "\"" + encoded + "\"", count: 1)
            : ParameterExpression(value);
    }

    // Leading quoted literal, ending at the closing quote (quotes inside are doubled).
    private static readonly Regex LeadingLiteral =
        new(@"^\s*""(?<v>(?:[^""]|"""")*)""", RegexOptions.Compiled);

    /// <summary>Finds or creates the base URL and header parameters of a connection and returns their
    /// names. An existing parameter keeps its name and gets the new value as its default.</summary>
    public static (string BaseUrlName, IReadOnlyList<KeyValuePair<string, string>> Headers) Ensure(
        Model model, string connection, IReadOnlyDictionary<string, string> properties)
    {
        var baseUrlName = FindOrCreate(
            model,
            connection,
            BaseUrlRole,
            BaseUrlParameterName(connection),
            properties.GetValueOrDefault(BaseUrlRole) ?? "");

        // A missing auth type is recorded as anonymous, so a connection declared without one is
        // later treated as credentialable without a manual step.
        var auth = properties.GetValueOrDefault("AuthType") ?? AnonymousAuthType;
        SetAnnotation(model.Expressions.Find(baseUrlName)!, AuthAnnotation, auth);

        var headerNames = new List<KeyValuePair<string, string>>();
        foreach (var (name, value) in ParseHeaders(properties.GetValueOrDefault("Headers")))
        {
            var headerName = FindOrCreate(model, connection, HeaderRolePrefix + name, HeaderParameterName(connection, name), value);
            headerNames.Add(new KeyValuePair<string, string>(name, headerName));
        }

        return (baseUrlName, headerNames);
    }

    private static string FindOrCreate(Model model, string connection, string role, string defaultName, string value)
    {
        // Lookup is by annotated role, not by name, so a parameter the user renamed is still found
        // and reused instead of duplicated.
        var existing = OwnedBy(model, connection).FirstOrDefault(e => RoleOf(e) == role);
        if (existing != null)
        {
            // Rewrites the default without touching the name.
            existing.Expression = WithValue(existing.Expression, value);
            return existing.Name;
        }

        var name = defaultName;
        // Starts at 2 so the second parameter for a name reads "X Base URL (2)"; the loop skips
        // every taken suffix, not just the plain name.
        for (int suffix = 2; model.Expressions.Contains(name); suffix++)
            name = $"{defaultName} ({suffix})";

        var expr = new NamedExpression
        {
            Name = name,
            Kind = ExpressionKind.M,
            Expression = ParameterExpression(value),
        };
        SetAnnotation(expr, ConnectionAnnotation, connection);
        SetAnnotation(expr, RoleAnnotation, role);
        model.Expressions.Add(expr);
        return name;
    }

    /// <summary>Rewrites every owned parameter's default from the environment's matching connection.
    /// Names are kept. A parameter without a matching connection or value is reported as unmatched.
    /// No-op when the model has no declared connections.</summary>
    public static void ApplyEnvironment(
        Model model,
        IReadOnlyDictionary<string, AldaNo.Core.Models.DataSourceConnection> environmentConnections,
        List<string> swapped,
        List<string> unmatched)
    {
        // ToList takes a snapshot before any expression is rewritten inside the loop.
        foreach (var expr in model.Expressions.Where(e => ConnectionOf(e) != null).ToList())
        {
            var connection = ConnectionOf(expr)!;
            var role = RoleOf(expr);

            // Without a matching environment connection, the parameter keeps its current default.
            if (!environmentConnections.TryGetValue(connection, out var env))
            {
                unmatched.Add(expr.Name + " (parameter)");
                continue;
            }

            string? value = null;
            if (role == BaseUrlRole)
            {
                value = env.Properties.GetValueOrDefault(BaseUrlRole);
                // The auth annotation is refreshed from the environment even when the base URL
                // turns out to be missing.
                SetAnnotation(expr, AuthAnnotation, env.Properties.GetValueOrDefault("AuthType") ?? AnonymousAuthType);
            }
            else if (role?.StartsWith(HeaderRolePrefix, StringComparison.Ordinal) == true)
            {
                var header = role[HeaderRolePrefix.Length..];
                var match = ParseHeaders(env.Properties.GetValueOrDefault("Headers")).FirstOrDefault(h => string.Equals(h.Key, header, StringComparison.OrdinalIgnoreCase));
                // A default KeyValuePair has a null Key, which is how "header not found" is told
                // apart from a header whose value is empty.
                value = match.Key == null ? null : match.Value;
            }

            // An empty base URL would leave the web calls without a URL, so it counts as unmatched.
            if (value == null || role == BaseUrlRole && value.Length == 0)
                unmatched.Add(expr.Name + " (parameter)");
            else
            {
                expr.Expression = WithValue(expr.Expression, value);
                swapped.Add(expr.Name + " (parameter)");
            }
        }
    }

    /// <summary>Moves a connection's parameters to its new name, so they stay grouped with it.</summary>
    public static void RenameConnection(Model model, string oldName, string newName)
    {
        // ToList copies the owned set first, because the annotation being changed is the one
        // OwnedBy filters on.
        foreach (var expr in OwnedBy(model, oldName).ToList())
            SetAnnotation(expr, ConnectionAnnotation, newName);
    }

    /// <summary>Auth type per connection that has a base URL parameter, read from an existing model.</summary>
    public static IReadOnlyDictionary<string, string> AuthTypes(Model model) =>
        model.Expressions
            .Where(e => ConnectionOf(e) != null && RoleOf(e) == BaseUrlRole)
            .GroupBy(e => ConnectionOf(e)!)
            .ToDictionary(g => g.Key, g => g.First().Annotations.Find(AuthAnnotation)?.Value ?? AnonymousAuthType);

    /// <summary>Non-empty base URL of each connection, read from an existing model.</summary>
    public static IReadOnlyList<string> BaseUrls(Model model) =>
        model.Expressions
            .Where(e => ConnectionOf(e) != null && RoleOf(e) == BaseUrlRole)
            .Select(e => ReadParameterValue(e.Expression))
            .Where(v => !string.IsNullOrEmpty(v))
            .Select(v => v!)
            .ToList();

    /// <summary>Whether the auth type is anonymous or Basic.</summary>
    public static bool IsImportableAuth(string? authType) => IsAnonymous(authType) || authType == "Basic";

    /// <summary>Parameters annotated as belonging to the connection.</summary>
    public static IEnumerable<NamedExpression> OwnedBy(Model model, string connection) =>
        model.Expressions.Where(e => ConnectionOf(e) == connection);

    private static string? ConnectionOf(NamedExpression e) => e.Annotations.Find(ConnectionAnnotation)?.Value;
    private static string? RoleOf(NamedExpression e) => e.Annotations.Find(RoleAnnotation)?.Value;

    private static void SetAnnotation(NamedExpression expr, string name, string value)
    {
        var existing = expr.Annotations.Find(name);
        if (existing != null)
            existing.Value = value;
        else
            expr.Annotations.Add(new Annotation { Name = name, Value = value });
    }
}
