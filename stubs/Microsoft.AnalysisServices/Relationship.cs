// Stand-in for the Tabular Object Model (Microsoft.AnalysisServices), which is not served here: only the members AldaNo calls.
namespace Microsoft.AnalysisServices.Tabular;

/// <summary>A relationship between two tables of the model.</summary>
public abstract class Relationship : NamedMetadataObject
{
    public bool IsActive { get; set; } = true;
    public CrossFilteringBehavior CrossFilteringBehavior { get; set; } = CrossFilteringBehavior.OneDirection;
    public SecurityFilteringBehavior SecurityFilteringBehavior { get; set; } = SecurityFilteringBehavior.OneDirection;
    public abstract Table? FromTable { get; }
    public abstract Table? ToTable { get; }
}

/// <summary>A relationship from one column to another.</summary>
public class SingleColumnRelationship : Relationship
{
    public Column? FromColumn { get; set; }
    public Column? ToColumn { get; set; }
    public RelationshipEndCardinality FromCardinality { get; set; } = RelationshipEndCardinality.Many;
    public RelationshipEndCardinality ToCardinality { get; set; } = RelationshipEndCardinality.One;
    public override Table? FromTable => FromColumn?.Table;
    public override Table? ToTable => ToColumn?.Table;
}

public sealed class RelationshipCollection : NamedMetadataObjectCollection<Relationship>
{
    internal RelationshipCollection(MetadataObject owner) : base(owner) { }
}
