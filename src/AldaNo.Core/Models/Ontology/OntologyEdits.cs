namespace AldaNo.Core.Models.Ontology;

/// <summary>
/// Reads of an ontology's concept hierarchy.
/// </summary>
public static class OntologyEdits
{
    /// <summary>
    /// The entities whose Broader is <paramref name="parentId"/>, in document order; null gives
    /// the top-level entities.
    /// </summary>
    public static IEnumerable<OntologyEntity> ChildrenOf(OntologyDocument doc, string? parentId)
        => doc.Entities.Where(e => e.Broader == parentId);
}
