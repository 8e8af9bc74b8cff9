using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Services.Interfaces;

/// <summary>
/// Represents a relationship definition for validation.
/// </summary>
public record RelationshipDefinition(
    string FromTableName,
    string FromColumnName,
    string ToTableName,
    string ToColumnName,
    RelationshipEndCardinality FromCardinality,
    RelationshipEndCardinality ToCardinality,
    CrossFilteringBehavior CrossFilteringBehavior,
    bool IsActive,
    SecurityFilteringBehavior SecurityFilteringBehavior);
