/*
 * Checks DAX text locally with heuristics and rolls the results up into a whole-model report. The
 * heuristics are bracket and quote balance, regex lookups of table, column and measure names in a
 * TOM Database, and near-miss function names. ValidateExpression runs five independent checks in a
 * fixed order and marks the result invalid only when an Error-severity issue appears; warnings and
 * information leave it valid. ValidateModel walks tables, single-column relationships and roles,
 * sending measure, calculated column and row-level filter expressions back through
 * ValidateExpression. It wraps each issue with an object path and kind, then adds its own
 * structural checks. Every checker is a lazy iterator drained by AddRange, and positions are
 * 1-based line and column.
 */
using System.Text.RegularExpressions;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.Extensions.Logging;

namespace AldaNo.Core.Services;

/// <summary>
/// Service for validating DAX expressions locally without executing queries against the model.
/// </summary>
public class DaxValidationService
{
    private readonly ILogger<DaxValidationService> _logger;

    public DaxValidationService(ILogger<DaxValidationService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Validates a DAX expression for syntax errors and missing references.
    /// </summary>
    /// <param name="expression">The DAX expression to validate.</param>
    /// <param name="model">The TOM Database for context.</param>
    /// <param name="contextTableName">Optional table name for resolving unqualified column references.</param>
    /// <returns>A DaxValidationResult containing validity status and any issues found.</returns>
    public DaxValidationResult ValidateExpression(
        string expression,
        Database model,
        string? contextTableName = null)
    {
        var issues = new List<ValidationIssue>();

        // An empty or whitespace expression stops here with a single DAX001 error at 1:1, so none
        // of the other checks run on it.
        if (string.IsNullOrWhiteSpace(expression))
        {
            issues.Add(new ValidationIssue(
                ValidationSeverity.Error,
                "DAX001",
                "Expression is empty",
                1,
                1));
            return new DaxValidationResult(false, issues);
        }

        // Check balanced parentheses
        issues.AddRange(CheckParenthesesBalance(expression));

        // Check balanced quotes
        issues.AddRange(CheckQuoteBalance(expression));

        // Check column references
        issues.AddRange(CheckColumnReferences(expression, model, contextTableName));

        // Check measure references
        issues.AddRange(CheckMeasureReferences(expression, model));

        // Check common function syntax
        issues.AddRange(CheckFunctionSyntax(expression));

        // Warnings such as DAX008 and DAX009 are kept in Issues but do not make the result
        // invalid.
        var isValid = !issues.Any(i => i.Severity == ValidationSeverity.Error);
        return new DaxValidationResult(isValid, issues);
    }

    /// <summary>
    /// Validates an entire model for issues like invalid DAX, missing columns, broken relationships.
    /// </summary>
    /// <param name="model">The TOM Database to validate.</param>
    /// <returns>A ModelValidationResult containing all issues found.</returns>
    public ModelValidationResult ValidateModel(Database model)
    {
        var issues = new List<ModelValidationIssue>();

        _logger.LogInformation("Validating model with {TableCount} tables", model.Model.Tables.Count);

        // Validate each table
        foreach (var table in model.Model.Tables)
        {
            issues.AddRange(ValidateTable(table, model));
        }

        // Validate relationships
        foreach (var relationship in model.Model.Relationships.OfType<SingleColumnRelationship>())
        {
            issues.AddRange(ValidateRelationship(relationship));
        }

        // Validate roles
        foreach (var role in model.Model.Roles)
        {
            issues.AddRange(ValidateRole(role, model));
        }

        // Check for orphaned tables (visible tables with no relationships)
        var tablesWithRelationships = new HashSet<string>();
        // Collects every table name that appears at either end of a single-column relationship,
        // compared case-sensitively by the default string comparer.
        foreach (var rel in model.Model.Relationships.OfType<SingleColumnRelationship>())
        {
            tablesWithRelationships.Add(rel.FromTable.Name);
            tablesWithRelationships.Add(rel.ToTable.Name);
        }

        // Hidden tables are exempt. Because of the table-count test, a one-table model never gets
        // MODEL001, while a model with unrelated tables Sales and Date gets one warning for each.
        foreach (var table in model.Model.Tables.Where(t => !t.IsHidden))
        {
            if (!tablesWithRelationships.Contains(table.Name) && model.Model.Tables.Count > 1)
            {
                issues.Add(new ModelValidationIssue(
                    ValidationSeverity.Warning,
                    "MODEL001",
                    $"Table '{table.Name}' has no relationships with other tables",
                    table.Name,
                    "Table"));
            }
        }

        var isValid = !issues.Any(i => i.Severity == ValidationSeverity.Error);
        return new ModelValidationResult(isValid, issues);
    }

    /// <summary>
    /// Yields issues lazily per table: each measure and calculated column is validated with this
    /// table as the context for bare [Name] references. Each issue is re-wrapped with a
    /// "Table/Object" path and the original line and column, then hierarchy and column-count checks
    /// follow.
    /// </summary>
    private IEnumerable<ModelValidationIssue> ValidateTable(Table table, Database model)
    {
        // Validate measures
        foreach (var measure in table.Measures)
        {
            var result = ValidateExpression(measure.Expression, model, table.Name);
            foreach (var issue in result.Issues)
            {
                yield return new ModelValidationIssue(
                    issue.Severity,
                    issue.Code,
                    $"Measure '{measure.Name}': {issue.Message}",
                    $"{table.Name}/{measure.Name}",
                    "Measure",
                    issue.Line,
                    issue.Column);
            }

            // Check for missing format string
            if (string.IsNullOrWhiteSpace(measure.FormatString))
            {
                // A measure with a blank format string gets an Information-level note that never
                // affects validity.
                yield return new ModelValidationIssue(
                    ValidationSeverity.Information,
                    "DAX010",
                    $"Measure '{measure.Name}' has no format string",
                    $"{table.Name}/{measure.Name}",
                    "Measure");
            }
        }

        // Validate calculated columns
        foreach (var column in table.Columns.OfType<CalculatedColumn>())
        {
            var result = ValidateExpression(column.Expression, model, table.Name);
            foreach (var issue in result.Issues)
            {
                yield return new ModelValidationIssue(
                    issue.Severity,
                    issue.Code,
                    $"Calculated column '{column.Name}': {issue.Message}",
                    $"{table.Name}/{column.Name}",
                    "Column",
                    issue.Line,
                    issue.Column);
            }
        }

        // Validate hierarchies
        foreach (var hierarchy in table.Hierarchies)
        {
            // A hierarchy with zero levels is an Error and so makes the whole model result
            // invalid.
            if (hierarchy.Levels.Count == 0)
            {
                yield return new ModelValidationIssue(
                    ValidationSeverity.Error,
                    "MODEL002",
                    $"Hierarchy '{hierarchy.Name}' has no levels",
                    $"{table.Name}/{hierarchy.Name}",
                    "Hierarchy");
            }
        }

        // Check table has at least one column
        if (table.Columns.Where(c => c.Type != ColumnType.RowNumber).ToList().Count == 0)
        {
            yield return new ModelValidationIssue(
                ValidationSeverity.Warning,
                "MODEL003",
                $"Table '{table.Name}' has no columns",
                table.Name,
                "Table");
        }
    }

    /// <summary>
    /// The three checks are independent, so one relationship can yield up to three issues; none of
    /// them is an Error.
    /// </summary>
    private IEnumerable<ModelValidationIssue> ValidateRelationship(SingleColumnRelationship rel)
    {
        // Inactive relationships are valid but warrant informational notice
        if (!rel.IsActive)
        {
            yield return new ModelValidationIssue(
                ValidationSeverity.Information,
                "REL001",
                $"Relationship '{rel.Name}' is inactive",
                rel.Name,
                "Relationship");
        }

        // Check for bi-directional cross-filter
        if (rel.CrossFilteringBehavior == CrossFilteringBehavior.BothDirections)
        {
            yield return new ModelValidationIssue(
                ValidationSeverity.Warning,
                "REL002",
                $"Relationship '{rel.Name}' uses bi-directional cross-filtering which can impact performance",
                rel.Name,
                "Relationship");
        }

        // Check for many-to-many
        if (rel.FromCardinality == RelationshipEndCardinality.Many && rel.ToCardinality == RelationshipEndCardinality.Many)
        {
            yield return new ModelValidationIssue(
                ValidationSeverity.Warning,
                "REL003",
                $"Relationship '{rel.Name}' is many-to-many which requires careful handling",
                rel.Name,
                "Relationship");
        }
    }

    /// <summary>
    /// Permissions with a blank filter are skipped; each non-blank filter is validated with the
    /// permission's own table as the context for bare column references.
    /// </summary>
    private IEnumerable<ModelValidationIssue> ValidateRole(ModelRole role, Database model)
    {
        foreach (var permission in role.TablePermissions)
        {
            // Validate row-level security filter expression
            if (!string.IsNullOrWhiteSpace(permission.FilterExpression))
            {
                var result = ValidateExpression(permission.FilterExpression, model, permission.Table.Name);
                foreach (var issue in result.Issues)
                {
                    yield return new ModelValidationIssue(
                        issue.Severity,
                        issue.Code,
                        $"Role '{role.Name}' RLS filter: {issue.Message}",
                        $"Roles/{role.Name}/{permission.Table.Name}",
                        "Role",
                        issue.Line,
                        issue.Column);
                }
            }
        }
    }

    /// <summary>
    /// Tracks nesting depth in one pass. The first ')' that drives the depth below zero is reported
    /// and ends the scan. If '(' remain open at the end, the reported position is where the depth
    /// last rose from zero. Example: "SUM(a) + MAX(b" reports DAX003 at 1:13, the '(' after MAX.
    /// </summary>
    private static IEnumerable<ValidationIssue> CheckParenthesesBalance(string expression)
    {
        var depth = 0;
        var line = 1;
        var column = 1;
        var firstOpenLine = 0;
        var firstOpenColumn = 0;

        for (var i = 0; i < expression.Length; i++)
        {
            var c = expression[i];

            if (c == '(')
            {
                if (depth == 0)
                {
                    firstOpenLine = line;
                    firstOpenColumn = column;
                }
                depth++;
            }
            else if (c == ')')
            {
                depth--;
                if (depth < 0)
                {
                    yield return new ValidationIssue(
                        ValidationSeverity.Error,
                        "DAX002",
                        "Unmatched closing parenthesis",
                        line,
                        column);
                    yield break;
                }
            }
            else if (c == '\n')
            {
                line++;
                // Column is reset to 0 because the shared increment below runs for the newline
                // too, leaving the next character at column 1.
                column = 0;
            }

            column++;
        }

        if (depth > 0)
        {
            yield return new ValidationIssue(
                ValidationSeverity.Error,
                "DAX003",
                "Unmatched opening parenthesis",
                firstOpenLine,
                firstOpenColumn);
        }
    }

    /// <summary>
    /// Toggles string and quoted-name state in one pass: double quotes are ignored inside
    /// single-quoted names and single quotes inside strings. A pair of adjacent double quotes is
    /// consumed together without toggling, so an empty literal "" leaves the state unchanged, the
    /// same net effect as opening and closing.
    /// </summary>
    private static IEnumerable<ValidationIssue> CheckQuoteBalance(string expression)
    {
        var inDoubleQuote = false;
        var inSingleQuote = false;
        var line = 1;
        var column = 1;
        var quoteStartLine = 0;
        var quoteStartColumn = 0;

        for (var i = 0; i < expression.Length; i++)
        {
            var c = expression[i];

            if (c == '"' && !inSingleQuote)
            {
                // Check for escaped double quote ""
                if (i + 1 < expression.Length && expression[i + 1] == '"')
                {
                    // Skipping the second quote also advances the column for it, keeping later
                    // positions aligned with the text.
                    i++;
                    column++;
                }
                else
                {
                    if (!inDoubleQuote)
                    {
                        // One start position serves both quote kinds, since the other kind is
                        // ignored while one is open and only one can be open at a time.
                        quoteStartLine = line;
                        quoteStartColumn = column;
                    }
                    inDoubleQuote = !inDoubleQuote;
                }
            }
            else if (c == '\'' && !inDoubleQuote)
            {
                if (!inSingleQuote)
                {
                    quoteStartLine = line;
                    quoteStartColumn = column;
                }
                inSingleQuote = !inSingleQuote;
            }
            else if (c == '\n')
            {
                line++;
                column = 0;
            }

            column++;
        }

        if (inDoubleQuote)
        {
            yield return new ValidationIssue(
                ValidationSeverity.Error,
                "DAX004",
                "Unterminated string literal",
                quoteStartLine,
                quoteStartColumn);
        }

        if (inSingleQuote)
        {
            yield return new ValidationIssue(
                ValidationSeverity.Error,
                "DAX005",
                "Unterminated table/column reference",
                quoteStartLine,
                quoteStartColumn);
        }
    }

    /// <summary>
    /// Matches 'Quoted Name'[Col], Name[Col], or bare [Col]. The table group captures the trailing
    /// '[' and any quotes, which the trims below strip, so 'Sales Data'[Amount] gives table Sales
    /// Data and column Amount. A bare reference falls back to contextTableName and is skipped
    /// entirely when that is null.
    /// </summary>
    private static IEnumerable<ValidationIssue> CheckColumnReferences(string expression, Database model, string? contextTableName)
    {
        // Pattern for table[column] or 'table'[column] references
        var columnPattern = new Regex(@"(?:(?<table>'[^']+'\[)|(?<table>[A-Za-z_][A-Za-z0-9_]*\[))(?<column>[^\]]+)\]|\[(?<column>[^\]]+)\]");

        foreach (Match match in columnPattern.Matches(expression))
        {
            var tableName = match.Groups["table"].Success
                ? match.Groups["table"].Value.TrimEnd('[').Trim('\'')
                : contextTableName;
            var columnName = match.Groups["column"].Value;

            if (tableName != null)
            {
                // TOM's Find returns null for an absent name, which is reported as DAX006 at the
                // start of the whole match.
                var table = model.Model.Tables.Find(tableName);
                if (table == null)
                {
                    var (line, column) = GetLineAndColumn(expression, match.Index);
                    yield return new ValidationIssue(
                        ValidationSeverity.Error,
                        "DAX006",
                        $"Unknown table '{tableName}'",
                        line,
                        column);
                }
                else if (table.Columns.Find(columnName) == null
                    && !model.Model.Tables.Any(t => t.Measures.Find(columnName) != null)
                    && (match.Groups["table"].Success
                        || !model.Model.Tables.Any(t => t.Columns.Find(columnName) != null)))
                {
                    var (line, column) = GetLineAndColumn(expression, match.Index);
                    yield return new ValidationIssue(
                        ValidationSeverity.Error,
                        "DAX007",
                        $"Unknown column '{columnName}' in table '{tableName}'",
                        line,
                        column);
                }
            }
        }
    }

    /// <summary>
    /// Checks every bracketed name, including the column part of qualified references,
    /// case-insensitively against all measures and columns in the model. So an unknown Sales[Foo]
    /// yields both a DAX007 error, positioned at the table name, and a DAX008 warning, positioned
    /// at the bracket.
    /// </summary>
    private static IEnumerable<ValidationIssue> CheckMeasureReferences(string expression, Database model)
    {
        // Find all [Name] references without table qualifier
        var unqualifiedRefPattern = new Regex(@"\[([^\]]+)\]");
        var allMeasures = model.Model.Tables.SelectMany(t => t.Measures.Select(m => m.Name)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var allColumns = model.Model.Tables.SelectMany(t => t.Columns.Select(c => c.Name)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (Match match in unqualifiedRefPattern.Matches(expression))
        {
            var refName = match.Groups[1].Value;
            if (!allMeasures.Contains(refName) && !allColumns.Contains(refName))
            {
                var (line, column) = GetLineAndColumn(expression, match.Index);
                yield return new ValidationIssue(
                    ValidationSeverity.Warning,
                    "DAX008",
                    $"Unknown reference '[{refName}]' - may be an invalid column or measure",
                    line,
                    column);
            }
        }
    }

    /// <summary>
    /// Finds identifiers followed by optional whitespace and '(' and upper-cases them. Only names
    /// not in the list and longer than two characters are compared, and the first list entry within
    /// edit distance 2 is suggested, so list order decides. Example: SUMM( is one edit from both
    /// SUMX and SUM, and SUMX comes first, so SUMX is suggested. Names far from every entry produce
    /// nothing.
    /// </summary>
    private static IEnumerable<ValidationIssue> CheckFunctionSyntax(string expression)
    {
        // Common DAX functions
        var commonFunctions = new[]
        {
            "CALCULATE", "FILTER", "SUMX", "AVERAGEX", "COUNTX", "MAXX", "MINX",
            "SUM", "AVERAGE", "COUNT", "COUNTA", "COUNTBLANK", "MAX", "MIN",
            "IF", "SWITCH", "AND", "OR", "NOT", "TRUE", "FALSE", "BLANK",
            "RELATED", "RELATEDTABLE", "USERELATIONSHIP", "CROSSFILTER",
            "ALL", "ALLEXCEPT", "ALLSELECTED", "VALUES", "DISTINCT",
            "DIVIDE", "FORMAT", "TODAY", "NOW", "DATE", "YEAR", "MONTH", "DAY"
        };

        // Check for function-like patterns (word followed by parenthesis)
        var functionPattern = new Regex(@"\b([A-Za-z_][A-Za-z0-9_]*)\s*\(");

        foreach (Match match in functionPattern.Matches(expression))
        {
            var funcName = match.Groups[1].Value.ToUpperInvariant();
            if (!commonFunctions.Contains(funcName) && funcName.Length > 2)
            {
                // Check if it looks like a typo of a known function
                var similarFunction = commonFunctions.FirstOrDefault(f => LevenshteinDistance(f, funcName) <= 2);
                if (similarFunction != null)
                {
                    var (line, column) = GetLineAndColumn(expression, match.Index);
                    yield return new ValidationIssue(
                        ValidationSeverity.Warning,
                        "DAX009",
                        $"Unknown function '{funcName}' - did you mean '{similarFunction}'?",
                        line,
                        column);
                }
            }
        }
    }

    /// <summary>
    /// Walks the text up to the position, bounded by its length, counting 1-based lines and
    /// columns. A newline starts the next line at column 1, and a '\r' counts as an ordinary column
    /// character.
    /// </summary>
    private static (int line, int column) GetLineAndColumn(string text, int position)
    {
        var line = 1;
        var column = 1;

        for (var i = 0; i < position && i < text.Length; i++)
        {
            if (text[i] == '\n')
            {
                line++;
                column = 1;
            }
            else
            {
                column++;
            }
        }

        return (line, column);
    }

    /// <summary>
    /// Standard edit-distance table: d[i, j] is the cheapest way to turn the first i characters of
    /// s1 into the first j of s2, using unit-cost insertions, deletions and substitutions. The
    /// comparison is case-sensitive, which is why callers pass upper-cased names. Example: SUMX to
    /// SUMM costs 1, a single substitution.
    /// </summary>
    private static int LevenshteinDistance(string s1, string s2)
    {
        var d = new int[s1.Length + 1, s2.Length + 1];

        for (var i = 0; i <= s1.Length; i++)
            d[i, 0] = i;
        for (var j = 0; j <= s2.Length; j++)
            d[0, j] = j;

        for (var j = 1; j <= s2.Length; j++)
        {
            for (var i = 1; i <= s1.Length; i++)
            {
                var cost = s1[i - 1] == s2[j - 1] ? 0 : 1;
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
            }
        }

        return d[s1.Length, s2.Length];
    }
}

/// <summary>
/// Result of DAX expression validation.
/// </summary>
/// <param name="IsValid">Whether the expression is valid (no errors, warnings are OK).</param>
/// <param name="Issues">List of validation issues found.</param>
public record DaxValidationResult(bool IsValid, IReadOnlyList<ValidationIssue> Issues);
