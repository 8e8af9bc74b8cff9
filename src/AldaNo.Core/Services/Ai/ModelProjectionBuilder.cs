using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Services.Ai;

/// <summary>
/// The model's schema as compact JSON for an AI prompt: its tables with their columns and
/// measures, and its relationships. No data leaves the model, only names, types, DAX and
/// descriptions.
/// </summary>
public static class ModelProjectionBuilder
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// RowNumber columns are left out, as in the health scan's schema. Relationships read
    /// "Table[Column]" from the many side to the one side, with the cardinality as From:To.
    /// </summary>
    public static string BuildModelJson(Model model)
    {
        var projection = new
        {
            Tables = model.Tables.Select(t => new
            {
                t.Name,
                Description = NullIfBlank(t.Description),
                Columns = t.Columns.Where(c => c.Type != ColumnType.RowNumber)
                    .Select(c => new ProjectionColumn(c.Name, c.DataType.ToString(), NullIfBlank(c.Description))),
                Measures = t.Measures.Select(m => new ProjectionMeasure(m.Name, m.Expression ?? "", NullIfBlank(m.Description))),
            }),
            Relationships = model.Relationships.OfType<SingleColumnRelationship>().Select(r => new ProjectionRelationship(
                $"{r.FromTable?.Name}[{r.FromColumn?.Name}]",
                $"{r.ToTable?.Name}[{r.ToColumn?.Name}]",
                $"{r.FromCardinality}:{r.ToCardinality}")),
        };
        return System.Text.Json.JsonSerializer.Serialize(projection, Json);
    }

    private static string? NullIfBlank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text;
}
