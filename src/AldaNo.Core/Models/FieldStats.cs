/*
 * Holds immutable per-field metadata, compared by value as a record; DisplayFolder may be null.
 */
namespace AldaNo.Core.Models;

public record FieldStats(
    string    FieldName,
    FieldType FieldType,
    bool      IsHidden,
    bool      HasDescription,
    bool      HasFormatString,
    string    DataType,
    string?   DisplayFolder,
    bool      IsUsedInFilterCondition,
    bool      HasAmbiguousName
);
