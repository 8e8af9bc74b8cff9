using System;
using System.Globalization;
using Microsoft.AnalysisServices.Tabular;
using CalculatedTableColumn = Microsoft.AnalysisServices.Tabular.CalculatedTableColumn;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Builds a Power BI what-if parameter — a calculated table over <c>GENERATESERIES</c>, its value
/// column, and a <c>SELECTEDVALUE</c> readout measure — without duplicating any of it.
/// </summary>
/// <remarks>
/// It does not write <c>ExtendedProperties["KeepUniqueRows"]</c> or
/// <c>ExtendedProperties["DisplayOrder"]</c>.
/// </remarks>
public static class WhatIfParameterBuilder
{
    /// <summary>What the new parameter's value column holds.</summary>
    public enum NumericDataType
    {
        WholeNumber,
        DecimalNumber,
        FixedDecimal,
        FixedDecimalNumber = FixedDecimal
    }

    /// <summary>
    /// The three objects a parameter comprises, so the caller can refresh just them rather than the
    /// whole model.
    /// </summary>
    public readonly record struct Result(
        Table Table,
        CalculatedTableColumn Column,
        Measure Measure);

    /// <summary>
    /// Adds a what-if parameter to <paramref name="model"/> and returns the objects it created.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="model"/> is null.</exception>
    /// <exception cref="ArgumentException">
    ///   <paramref name="maximum"/> is below <paramref name="minimum"/>, or <paramref name="increment"/>
    ///   is not positive.
    /// </exception>
    public static Result Create(
        Model model,
        string parameterName,
        decimal minimum,
        decimal maximum,
        decimal increment,
        NumericDataType dataType)
    {
        ArgumentNullException.ThrowIfNull(model);

        // A blank or whitespace-only name falls back to "Parameter"; any other name is trimmed, so
        // " Discount " and "Discount" claim the same table name.
        string name = string.IsNullOrWhiteSpace(parameterName) ? "Parameter" : parameterName.Trim();

        // The table name is uniquified with a counter suffix — "Parameter 2" — so a second parameter
        // can share a starting name. The measure starts from one fixed name and is uniquified too.
        if (maximum < minimum)
            throw new ArgumentException("Maximum must be greater than or equal to Minimum.", nameof(maximum));

        // Zero or a negative step is refused because GENERATESERIES could never reach the maximum
        // with it.
        if (increment <= 0m)
            throw new ArgumentException("Increment must be greater than zero.", nameof(increment));
        if (dataType == NumericDataType.WholeNumber && decimal.Truncate(increment) <= 0m)
            throw new ArgumentException("Increment must be at least one for a whole-number parameter.", nameof(increment));
        // The name is resolved before the table is built, so the partition and the measure
        // expression both carry the final, suffixed name.
        string tableName = UniqueTableName(model, name);
        string format = FormatFor(dataType);

        var table = new Table { Name = tableName };
        table.Partitions.Add(new Partition
        {
            Name = tableName,
            Source = new CalculatedPartitionSource
            {
                Expression = $"GENERATESERIES({Literal(minimum, dataType)}, {Literal(maximum, dataType)}, {Literal(increment, dataType)})"
            }
        });

        var valueColumn = new CalculatedTableColumn
        {
            Name = "Parameter",
            // "[Value]", without the table-qualified spelling.
            SourceColumn = "[Value]",
            SummarizeBy = AggregateFunction.None,
            FormatString = format
        };
        // Desktop writes this JsonExtendedProperty on every what-if parameter's column, and flags the
        // parameter table's summarization as user-set.
        valueColumn.ExtendedProperties.Add(new JsonExtendedProperty
        {
            Name = "ParameterMetadata",
            Value = "{\"version\":0}"
        });
        valueColumn.Annotations.Add(new Annotation { Name = "SummarizationSetBy", Value = "User" });
        table.Columns.Add(valueColumn);

        // Desktop tags the auto-generated parameter table with this id.
        table.Annotations.Add(new Annotation
        {
            Name = "PBI_Id",
            Value = Guid.NewGuid().ToString("N")
        });

        // The table joins the model before the measure is named, because the measure's uniqueness
        // check looks through the model.
        model.Tables.Add(table);

        // Uniquified because the fixed name "Parameter Value" would otherwise collide with any
        // measure already there — in this case the second what-if parameter.
        string measureName = MeasureNameValidator.UniqueName(model, table, "Parameter Value");
        Measure measure = new()
        {
            Name = measureName,
            Expression = $"SELECTEDVALUE('{tableName.Replace("'", "''")}'[Parameter])",
            FormatString = format
        };
        table.Measures.Add(measure);

        // The caller gets the three new objects so it can refresh just these rather than the whole
        // model.
        return new Result(table, valueColumn, measure);
    }

    /// <summary>A table name not already taken — "Parameter", then "Parameter 2", "Parameter 3"…</summary>
    private static string UniqueTableName(Model model, string baseName)
    {
        string candidate = baseName;
        int counter = 1;
        // The first clash jumps straight to suffix 2, so "Parameter" is followed by "Parameter 2",
        // never "Parameter 1".
        while (model.Tables.Find(candidate) != null)
            candidate = $"{baseName} {++counter}";
        return candidate;
    }

    /// <summary>
    /// WholeNumber gets "0"; DecimalNumber and FixedDecimal both show two places.
    /// </summary>
    private static string FormatFor(NumericDataType dataType) =>
        dataType == NumericDataType.WholeNumber ? "0" : "0.00";

    /// <summary>
    /// A bound formatted for a <c>GENERATESERIES</c> argument list.
    /// </summary>
    /// <remarks>
    /// A whole-number bound is truncated to an integer literal; other bounds are written in the
    /// invariant culture as they are.
    /// </remarks>
    private static string Literal(decimal value, NumericDataType dataType) =>
        dataType == NumericDataType.WholeNumber
            ? decimal.Truncate(value).ToString("0", CultureInfo.InvariantCulture)
            : value.ToString(CultureInfo.InvariantCulture);
}
