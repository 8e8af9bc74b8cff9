using System.Text.RegularExpressions;
using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

/// <summary>
/// <para>
/// Promotes a partition's or a shared expression's inline <c>Sql.Database(host, db, […])</c>
/// call to a reference to the environment's matching named connection.
/// </para>
/// <para>
/// Only the M text is edited; the caller saves the model.
/// </para>
/// </summary>
public static class InlinePartitionConnectionHealer
{
    /// <summary>Each heal, for conveying to the user.</summary>
    public sealed record HealableInlineConnection(string TableName, string PartitionName, string DataSourceName);

    /// <summary>Read-only counterpart of <see cref="Heal"/>: names the partitions that carry an inline connector and would heal.</summary>
    public static IReadOnlyList<HealableInlineConnection> Find(Model model)
    {
        var healable = new List<HealableInlineConnection>();

        foreach (var table in model.Tables)
        {
            foreach (var partition in table.Partitions)
            {
                // Only M partitions with a non-blank expression are checked; other source types
                // are skipped.
                if (partition.Source is not MPartitionSource mSource || string.IsNullOrWhiteSpace(mSource.Expression))
                    continue;

                // Find and Heal decide with the same call, so Find lists exactly the partitions
                // Heal would rewrite.
                var source = DirectLakeBinding.NamedSourceForInlineConnection(model, mSource.Expression);
                if (source != null)
                    healable.Add(new HealableInlineConnection(table.Name, partition.Name, source));
            }
        }

        return healable;
    }

    public static IReadOnlyList<HealableInlineConnection> Heal(Model model)
    {
        var healed = new List<HealableInlineConnection>();

        foreach (var table in model.Tables)
        {
            foreach (var partition in table.Partitions)
            {
                if (partition.Source is not MPartitionSource mSource || string.IsNullOrWhiteSpace(mSource.Expression))
                    continue;

                var source = DirectLakeBinding.NamedSourceForInlineConnection(model, mSource.Expression);
                if (source == null)
                    continue;

                // The connection name goes in as a quoted #"…" identifier with doubled quotes, so
                // any name is a valid reference.
                mSource.Expression = ReplaceInlineCall(mSource.Expression, "#\"" + source.Replace("\"", "\"\"") + "\"");
                healed.Add(new HealableInlineConnection(table.Name, partition.Name, source));
            }
        }

        return healed;
    }

    /// <summary>
    /// Counterpart of <see cref="Heal"/> for shared M expressions, which some models use to
    /// hold their Sql.Database(…) call instead of each partition's MPartitionSource.Expression.
    /// </summary>
    public static IReadOnlyList<HealableInlineConnection> HealExpressions(Model model)
    {
        var healed = new List<HealableInlineConnection>();

        foreach (var expression in model.Expressions)
        {
            if (expression.Kind != ExpressionKind.M || string.IsNullOrWhiteSpace(expression.Expression))
                continue;

            var source = DirectLakeBinding.NamedSourceForInlineConnection(model, expression.Expression);
            if (source == null)
                continue;

            // Only the first inline call in each expression is replaced.
            expression.Expression = ReplaceInlineCall(expression.Expression, "#\"" + source.Replace("\"", "\"\"") + "\"");
            healed.Add(new HealableInlineConnection("(shared expression)", expression.Name, source));
        }

        return healed;
    }

    /// <summary>
    /// Replaces the Sql.Database(...) call with <paramref name="replacement"/>, scanning
    /// forward to its matching closing paren rather than stopping at the first ")", so that
    /// nested parentheses and parentheses inside M text literals in the arguments are skipped.
    /// </summary>
    private static string ReplaceInlineCall(string expression, string replacement)
    {
        // Only the first match is replaced. The match is expected to end just after the opening
        // parenthesis, which is why depth starts at 1.
        var match = EnvironmentConnectionApplier.InlineSqlDatabase.Match(expression);
        if (!match.Success)
            return expression;

        var i = match.Index + match.Length;
        var depth = 1;
        var inString = false;
        // If the parentheses never balance, i runs to the end and the rest of the expression is
        // replaced as well.
        while (i < expression.Length && depth > 0)
        {
            var ch = expression[i];
            if (inString)
            {
                if (ch == '"')
                {
                    // "" is an escaped quote inside M text
                    if (i + 1 < expression.Length && expression[i + 1] == '"') i++;
                    else inString = false;
                }
            }
            else if (ch == '"')
            {
                inString = true;
            }
            else if (ch == '(')
            {
                depth++;
            }
            else if (ch == ')')
            {
                depth--;
            }
            i++;
        }

        // i now sits just past the closing parenthesis, so whatever followed the call is kept.
        return expression[..match.Index] + replacement + expression[i..];
    }
}
