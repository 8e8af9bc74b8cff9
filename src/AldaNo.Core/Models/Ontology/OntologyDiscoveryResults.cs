using AldaNo.Core.Helpers;

namespace AldaNo.Core.Models.Ontology;

/// <summary>
/// Ordering puts High first.
/// </summary>
public enum DiscoveryConfidence
{
    High,
    Medium,
    Low
}

/// <summary>
/// What a scan proposes, capped per kind; the Omitted counts are the proposals left out.
/// </summary>
public sealed record DiscoveryResult(
    IReadOnlyList<EntitySuggestion> Entities,
    int EntitiesOmitted,
    IReadOnlyList<PredicateSuggestion> Predicates,
    int PredicatesOmitted);

/// <summary>
/// A new entity, or new bindings for an existing entity of that label.
/// </summary>
public sealed record EntitySuggestion(
    string Label,
    DiscoveryConfidence Confidence,
    IReadOnlyList<DiscoveredBinding> Bindings,
    string Reason);

/// <summary>
/// A predicate between two existing entities, found from a physical relationship.
/// </summary>
public sealed record PredicateSuggestion(
    string SubjectId,
    string SubjectLabel,
    string ObjectId,
    string ObjectLabel,
    DiscoveryConfidence Confidence,
    string Reason);
