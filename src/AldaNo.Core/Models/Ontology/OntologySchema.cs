using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Models.Ontology;

/// <summary>
/// The tables and relationships of one member model, as ontology bindings and discovery see them.
/// </summary>
public sealed record OntologySchema(
    string ModelName,
    IReadOnlyList<OntologyTableSchema> Tables,
    IReadOnlyList<OntologyRelationshipEdge> RelationshipEdges)
{
    /// <summary>The table of that name, ignoring case, or null.</summary>
    public OntologyTableSchema? FindTable(string? name)
        => string.IsNullOrWhiteSpace(name)
            ? null
            : Tables.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Reads the schema from a TOM model under <paramref name="modelName"/>. Row-number columns are
    /// left out; a table is a one side when a relationship's "one" end is on it.
    /// </summary>
    public static OntologySchema FromTom(string modelName, Model model)
    {
        var relationships = model.Relationships.OfType<SingleColumnRelationship>()
            .Where(r => r.FromTable is not null && r.ToTable is not null)
            .ToList();
        var oneSides = relationships
            .SelectMany(r => new[]
            {
                r.FromCardinality == RelationshipEndCardinality.One ? r.FromTable.Name : null,
                r.ToCardinality == RelationshipEndCardinality.One ? r.ToTable.Name : null,
            })
            .OfType<string>()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var tables = model.Tables
            .Select(t => new OntologyTableSchema(
                t.Name,
                t.Columns.Where(c => c.Type != ColumnType.RowNumber)
                    .Select(c => new OntologyColumnSchema(c.Name, c.DataType.ToString()))
                    .ToList(),
                oneSides.Contains(t.Name)))
            .ToList();
        var edges = relationships
            .Select(r => new OntologyRelationshipEdge(r.FromTable.Name, r.ToTable.Name))
            .ToList();
        return new OntologySchema(modelName, tables, edges);
    }
}

/// <summary>
/// A relationship between two tables of a model, from its many side to its one side.
/// </summary>
public sealed record OntologyRelationshipEdge(string FromTable, string ToTable);
