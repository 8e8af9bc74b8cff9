/*
 * Builds display text for a single-column relationship from its table names, column names and end
 * cardinalities. Each end is written as Table[Column].
 */
using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

/// <summary>How a relationship is described across the app.</summary>
public static class RelationshipDisplay
{
    public static string FromEnd(SingleColumnRelationship relationship) =>
        End(relationship.FromTable?.Name, relationship.FromColumn?.Name);

    /// <summary>
    /// The to-end text is prefixed with the cardinality and two spaces, for example "* → 1
    /// Date[DateKey]".
    /// </summary>
    public static string ToEnd(SingleColumnRelationship relationship) =>
        $"{Cardinality(relationship)}  {End(relationship.ToTable?.Name, relationship.ToColumn?.Name)}";

    /// <summary>The relationship as one run of text.</summary>
    public static string OneLine(SingleColumnRelationship relationship) =>
        $"{FromEnd(relationship)} → {End(relationship.ToTable?.Name, relationship.ToColumn?.Name)}";

    public static string Cardinality(SingleColumnRelationship relationship) =>
        $"{Symbol(relationship.FromCardinality)} → {Symbol(relationship.ToCardinality)}";

    /// <summary>
    /// Any value other than One, including None, shows as "*".
    /// </summary>
    private static string Symbol(RelationshipEndCardinality cardinality) =>
        cardinality == RelationshipEndCardinality.One ? "1" : "*";

    /// <summary>
    /// A missing name interpolates as empty text, giving for example "Sales[]".
    /// </summary>
    private static string End(string? table, string? column) => $"{table}[{column}]";
}
