using Blazor.Diagrams.Core.Models;

namespace AldaNo.UI.Components.Diagram;

/// <summary>
/// One relationship drawn between two column ports; RelationshipLinkWidget draws it from these
/// values. <see cref="RelationshipName"/> is the model relationship's name.
/// </summary>
public class RelationshipLinkModel : LinkModel
{
    public RelationshipLinkModel(ColumnPortModel source, ColumnPortModel target) : base(source, target) { }

    public required string RelationshipName { get; init; }
    public required string FromTable { get; init; }
    public required string FromColumn { get; init; }
    public required string ToTable { get; init; }
    public required string ToColumn { get; init; }
    public RelationshipCardinality FromCardinality { get; init; } = RelationshipCardinality.Many;
    public RelationshipCardinality ToCardinality { get; init; } = RelationshipCardinality.One;
    public CrossFilterDirection CrossFilterDirection { get; init; }
    public bool IsActive { get; init; } = true;
}
