namespace AldaNo.Core.Services.Ai;

/// <param name="Name">The column's name.</param>
/// <param name="DataType">The column's data type.</param>
/// <param name="Description">Free-form column annotation.</param>
public sealed record ProjectionColumn(string Name, string DataType, string? Description);

/// <param name="Name">The measure's name.</param>
/// <param name="Dax">The measure's DAX expression.</param>
/// <param name="Description">Free-form measure annotation.</param>
public sealed record ProjectionMeasure(string Name, string Dax, string? Description);

/// <param name="From">The table the relationship starts from.</param>
/// <param name="To">The table the relationship points to.</param>
/// <param name="Cardinality">The relationship's cardinality.</param>
public sealed record ProjectionRelationship(string From, string To, string Cardinality);
