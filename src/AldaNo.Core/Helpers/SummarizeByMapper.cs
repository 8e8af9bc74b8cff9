using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

public static class SummarizeByMapper
{
    /// <summary>Translates a UI aggregation label to the TOM AggregateFunction.</summary>
    public static AggregateFunction FromLabel(string label)
    {
        // Matching is case-sensitive. "Default" and any unknown label fall through to
        // AggregateFunction.Default.
        return label switch
        {
            "Sum" => AggregateFunction.Sum,
            "Min" => AggregateFunction.Min,
            "Max" => AggregateFunction.Max,
            "Count" => AggregateFunction.Count,
            "Average" => AggregateFunction.Average,
            "DistinctCount" => AggregateFunction.DistinctCount,
            "Do not summarize" => AggregateFunction.None,
            _ => AggregateFunction.Default
        };
    }

    /// <summary>Translates a TOM AggregateFunction to the UI aggregation label.</summary>
    public static string ToLabel(AggregateFunction af)
    {
        // Every value not listed, including Default, becomes "Default", which FromLabel maps back
        // to AggregateFunction.Default.
        return af switch
        {
            AggregateFunction.Sum => "Sum",
            AggregateFunction.Min => "Min",
            AggregateFunction.Max => "Max",
            AggregateFunction.Count => "Count",
            AggregateFunction.Average => "Average",
            AggregateFunction.DistinctCount => "DistinctCount",
            AggregateFunction.None => "Do not summarize",
            _ => "Default"
        };
    }

    /// <summary>Returns true only for numeric TOM data types (Int64, Decimal, Double).</summary>
    public static bool IsNumeric(DataType type) =>
        type is DataType.Int64 or DataType.Decimal or DataType.Double;
}
