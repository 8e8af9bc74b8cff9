/*
 * Kinds and severities of schema issues; RenamedColumn shares MissingColumn's value, and
 * TypeChanged shares TypeMismatch's.
 */
namespace AldaNo.Core.Services;

public enum SchemaIssueKind
{
    Other,
    MissingTable,
    MissingColumn,
    TypeMismatch,
    ExtraColumn,
    Infrastructure,
    TypeChanged = TypeMismatch,
    RenamedColumn = MissingColumn
}

public enum SchemaIssueSeverity
{
    Warning,
    Error
}
