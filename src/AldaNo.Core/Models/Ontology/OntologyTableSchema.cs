namespace AldaNo.Core.Models.Ontology;

/// <summary>
/// Schema of a single source table used as an entity data table feeding the Fabric ontology.
/// </summary>
public record OntologyTableSchema(
    string Name,
    System.Collections.Generic.IReadOnlyList<OntologyColumnSchema> Columns,
    bool IsRelationshipOneSide = false)
{
    /// <summary>Returns the column matching the supplied name (case-insensitive), or null when missing.</summary>
    public OntologyColumnSchema? FindColumn(string name)
        => string.IsNullOrWhiteSpace(name)
            ? null
            : Columns.FirstOrDefault(c => string.Equals(c.Name, name, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>Property names available on this table — convenience for bulk validation.</summary>
    public System.Collections.Generic.IEnumerable<string> ColumnNames
        => Columns.Select(c => c.Name);
}

/// <summary>
/// Name is matched case-insensitively by FindColumn, so two columns differing only in case resolve
/// to the first one. DataType is kept as given.
/// </summary>
public record OntologyColumnSchema(string Name, string DataType);
