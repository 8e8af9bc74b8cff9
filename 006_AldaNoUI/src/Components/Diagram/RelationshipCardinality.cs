namespace AldaNo.UI.Components.Diagram;

/// <summary>The cardinality of one end of a relationship link, drawn as "1" or "*".</summary>
public enum RelationshipCardinality
{
    One,
    Many
}
