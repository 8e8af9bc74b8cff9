/*
 * Link from one table column to another, with every endpoint required and keyed by Id. Unless set,
 * it is active, Many on the From side, One on the To side, with CrossFilter Single.
 */
namespace BelveFen.ModelDiagram.Blazor;

public sealed class RelationshipModel
{
    public required string Id { get; set; }
    public required string FromTable { get; set; }
    public required string FromColumn { get; set; }
    public required string ToTable { get; set; }
    public required string ToColumn { get; set; }
    public Cardinality FromCardinality { get; set; } = Cardinality.Many;
    public Cardinality ToCardinality { get; set; } = Cardinality.One;
    public CrossFilter CrossFilter { get; set; } = CrossFilter.Single;
    public bool IsActive { get; set; } = true;
}
