using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Maps the Measure Studio's human-friendly data type labels to TOM types and TMDL DataType values.
///
/// Automatic (inferred) is represented by DataType.Automatic or DataType.Unknown; TOM callers must treat that as
/// "not set" instead of rendering dataType: unknown. "Decimal Number" maps to Double.
///
/// Several TOM types are not one-to-one with their TMDL label:
///   DataType.String  ↔ "string"   (text)
///   DataType.Boolean ↔ "boolean"  (bool/logical)
///   DataType.Decimal ↔ "currency" (fixed decimal)
/// </summary>
public static class MeasureDataTypeMapper
{
    public const string AutomaticLabel = "Automatic (inferred)";
    public const string DataTypeAnnotation = "SME_DataType";

    /// <summary>
    /// Combo box order; Automatic comes first.
    /// </summary>
    public static readonly IReadOnlyList<string> Labels = new[]
    {
        AutomaticLabel, "Whole Number", "Decimal Number", "Currency", "Text", "Boolean", "Date"
    };

    public static string ToLabel(DataType dataType) => dataType switch
    {
        DataType.Int64 => "Whole Number",
        DataType.Double => "Decimal Number",
        DataType.Decimal => "Currency",
        DataType.String => "Text",
        DataType.Boolean => "Boolean",
        DataType.DateTime => "Date",
        _ => AutomaticLabel
    };

    /// <summary>
    /// "TRUE/FALSE" is accepted as a second name for Boolean; anything unknown, including null,
    /// falls back to Automatic.
    /// </summary>
    public static DataType FromLabel(string? label) => label switch
    {
        "Whole Number" => DataType.Int64,
        "Decimal Number" => DataType.Double,
        "Currency" => DataType.Decimal,
        "Text" => DataType.String,
        "Boolean" or "TRUE/FALSE" => DataType.Boolean,
        "Date" => DataType.DateTime,
        _ => DataType.Automatic
    };

    /// <summary>
    /// The label the format-string control should work from. Automatic measures are treated as a
    /// decimal number so that column has something it can offer.
    /// </summary>
    public static string ToFormatFilter(DataType dataType) => dataType switch
    {
        DataType.Int64 => "Whole Number",
        DataType.Double => "Decimal Number",
        DataType.Decimal => "Currency",
        DataType.DateTime => "Date",
        DataType.Boolean => "Boolean",
        DataType.String => "Text",
        _ => "Decimal Number"
    };

    /// <summary>
    /// Unknown and Variant are treated like Automatic, so none of the three is shown or stored as a
    /// chosen type.
    /// </summary>
    public static bool IsAutomatic(DataType dataType) =>
        dataType == DataType.Automatic || dataType is DataType.Unknown or DataType.Variant;

    /// <summary>
    /// The type a measure actually has, whether or not the serializer persisted it. The annotation is the
    /// authoritative record of what the user chose; without this the combo snaps back to Automatic.
    /// </summary>
    public static DataType GetEffectiveDataType(this Measure measure)
    {
        // The annotation wins only when it parses to a concrete type; an Automatic, Unknown or
        // unparseable value falls through to the measure's own type.
        var annotation = measure.Annotations.Find(DataTypeAnnotation)?.Value;
        if (annotation != null && Enum.TryParse<DataType>(annotation, out var stored) && !IsAutomatic(stored))
        {
            return stored;
        }
        // Every automatic form is reported as Unknown, so callers can check a single value for
        // "not set".
        return IsAutomatic(measure.DataType) ? DataType.Unknown : measure.DataType;
    }

    /// <summary>
    /// Returns whether the measure changed, so callers can skip marking the model dirty on a no-op.
    /// </summary>
    public static bool SetDataTypeAnnotation(Measure measure, DataType dataType)
    {
        var annotation = measure.Annotations.Find(DataTypeAnnotation);
        if (IsAutomatic(dataType))
        {
            if (annotation == null)
            {
                return false;
            }
            measure.Annotations.Remove(annotation);
            return true;
        }

        // Stored as the enum name, e.g. "Int64", which Enum.TryParse reads back in
        // GetEffectiveDataType.
        var value = dataType.ToString();
        if (annotation != null)
        {
            if (annotation.Value == value)
            {
                return false;
            }
            annotation.Value = value;
            return true;
        }

        measure.Annotations.Add(new Annotation { Name = DataTypeAnnotation, Value = value });
        return true;
    }

    /// <summary>
    /// Best-effort type for Evaluate result values.
    /// </summary>
    public static DataType InferFromValue(object? value)
    {
        switch (value)
        {
            case null:
                return DataType.Unknown;
            case bool:
                return DataType.Boolean;
            // Every integer width widens to Int64, the only whole-number type offered.
            case int or long or short or byte:
                return DataType.Int64;
            case double or float:
                return DataType.Double;
            case decimal:
                return DataType.Decimal;
            case DateTime:
                return DataType.DateTime;
            case string s:
                // An ISO date string becomes DateTime; other strings stay text, e.g. "2024-01-31"
                // is a date but "31/01/2024" is not.
                return IsIsoDateTime(s) ? DataType.DateTime : DataType.String;
            case JsonElement je:
                return InferFromJson(je);
            default:
                return DataType.Unknown;
        }
    }

    private static DataType InferFromJson(JsonElement je) => je.ValueKind switch
    {
        JsonValueKind.True or JsonValueKind.False => DataType.Boolean,
        JsonValueKind.Number => je.TryGetInt64(out _) ? DataType.Int64 : DataType.Double,
        JsonValueKind.String => InferFromValue(je.GetString()),
        _ => DataType.Unknown
    };

    private static bool IsIsoDateTime(string s) =>
        DateTime.TryParseExact(s, new[] { "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-dd" },
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out _);
}
