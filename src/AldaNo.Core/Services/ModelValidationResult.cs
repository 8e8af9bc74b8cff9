/*
 * Immutable records report validation results: a model result pairs a validity flag with its
 * issues, each graded by the shared severity enum.
 */
namespace AldaNo.Core.Services;

public record ModelValidationResult(
    bool IsValid,
    IReadOnlyList<ModelValidationIssue> Issues);

public record ValidationIssue(
    ValidationSeverity Severity,
    string Code,
    string Message,
    int Line,
    int Column);

public record ModelValidationIssue(
    ValidationSeverity Severity,
    string Code,
    string Message,
    string ObjectPath,
    string ObjectType,
    int? Line = null,
    int? Column = null);

public enum ValidationSeverity
{
    Information,
    Warning,
    Error,
    /// <summary>
    /// Alias for Information with the same value 0, so the two names compare equal.
    /// </summary>
    Info = Information
}
