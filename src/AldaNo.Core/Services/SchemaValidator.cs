using AldaNo.Core.Helpers;

namespace AldaNo.Core.Services;

/// <summary>A single schema validation issue.</summary>
/// <param name="Severity">Whether this is a hard error or a soft warning.</param>
/// <param name="TableName">Model table name the issue is attached to.</param>
/// <param name="Detail">Human-readable description of the issue.</param>
/// <param name="Kind">What class of mismatch this is — used for the fail/no-fail split.</param>
public sealed record SchemaIssue(SchemaIssueSeverity Severity, string TableName, string Detail, SchemaIssueKind Kind = SchemaIssueKind.Other);

/// <summary>
/// Result of a publish-time schema validation pass.
/// </summary>
/// <param name="Issues">All issues detected across all tables.</param>
/// <param name="TablesChecked">Number of tables examined.</param>
/// <param name="SourcesChecked">Number of distinct source schemas queried.</param>
public sealed record PublishValidationResult(
    IReadOnlyList<SchemaIssue> Issues,
    int TablesChecked,
    int SourcesChecked)
{
    /// <summary>True when at least one Error-severity issue was found.</summary>
    public bool HasErrors => Issues.Any(i => i.Severity == SchemaIssueSeverity.Error);

    /// <summary>True when at least one Warning-severity issue was found.</summary>
    public bool HasWarnings => Issues.Any(i => i.Severity == SchemaIssueSeverity.Warning);

    /// <summary>True when at least one issue is of a kind that would fail the publish.</summary>
    public bool HasBlockingErrors => Issues.Any(i =>
        i.Kind is SchemaIssueKind.RenamedColumn
            or SchemaIssueKind.TypeChanged);
}

/// <summary>
/// Helpers for building the publish-time schema-validation report file.
/// </summary>
public static class PublishValidationReport
{
    /// <summary>Default file name for a report saved to the given model directory.</summary>
    public static string FileName(string modelName, DateTime generatedAt)
    {
        string prefix = "";
        if (!string.IsNullOrWhiteSpace(modelName))
        {
            string sanitized = ModelFileNameValidator.Sanitize(modelName);
            // If sanitizing leaves nothing, the prefix stays empty so the name never starts with a
            // dash.
            if (sanitized.Length > 0)
                prefix = $"{sanitized}-";
        }
        // Only the date is used, so reports for the same model on the same day get the same name.
        return $"{prefix}schema-validation-report-{generatedAt:yyyy-MM-dd}.txt";
    }

    /// <summary>Builds the text content of the schema-validation report file.</summary>
    public static string Build(PublishValidationResult result, DateTime generatedAt)
    {
        // Issues of any other severity are counted in neither total.
        int errors = result.Issues.Count(i => i.Severity == SchemaIssueSeverity.Error);
        int warnings = result.Issues.Count(i => i.Severity == SchemaIssueSeverity.Warning);

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("AldaNo — Schema Validation Report");
        sb.AppendLine($"Generated: {generatedAt:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine();
        sb.AppendLine("The model was compared against the data source schema of the selected publish environment.");
        sb.AppendLine($"Tables checked:  {result.TablesChecked}");
        sb.AppendLine($"Sources checked: {result.SourcesChecked}");
        sb.AppendLine($"Errors:          {errors}");
        sb.AppendLine($"Warnings:        {warnings}");
        sb.AppendLine();
        sb.AppendLine(new string('-', 60));
        sb.AppendLine();

        // OrderBy is stable, so errors come first and each group keeps its original issue order;
        // every non-Error severity sorts after errors.
        foreach (var issue in result.Issues.OrderBy(i => i.Severity == SchemaIssueSeverity.Error ? 0 : 1))
        {
            // Both prefixes are nine characters, so table names line up; any non-Error severity is
            // labelled as a warning.
            string prefix = issue.Severity == SchemaIssueSeverity.Error ? "[ERROR]  " : "[WARNING]";
            sb.AppendLine($"{prefix} {issue.TableName}");
            // Ten spaces (nine-character prefix plus one space) line the detail up under the table
            // name.
            sb.AppendLine($"          {issue.Detail}");
            sb.AppendLine();
        }

        return sb.ToString();
    }
}
