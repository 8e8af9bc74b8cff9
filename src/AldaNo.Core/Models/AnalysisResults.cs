using System.Collections.Generic;
using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Models;

/// <summary>
/// Describes a single relationship between two tables of the model.
/// </summary>
public record RelationshipStats(
  string FromTable,
  string FromColumn,
  string ToTable,
  string ToColumn,
  bool IsActive,
  RelationshipEndCardinality FromCardinality,
  RelationshipEndCardinality ToCardinality,
  CrossFilteringBehavior CrossFilteringBehavior,
  bool IsManyToMany,
  bool IsBidirectional,
  bool IsUnusedInactive,
  IReadOnlyList<string> UseRelationshipRefs
);

/// <summary>
/// Describes the relationships of a date table in the model.
/// </summary>
public record DateDimensionStats(
  string TableName,
  bool HasOntologyRelationships,
  IReadOnlyList<string> UseRelationshipRefs
);

/// <summary>
/// Counts how many entities of an ontology are bound to this model and how many of those bindings are healthy or broken.
/// </summary>
public record OntologyMembership(
  string OntologyName,
  string FilePath,
  int TotalEntities,
  int BoundToThisModel,
  int HealthyBindings,
  int BrokenBindings
);

/// <summary>
/// Identifies a dimension table that is anchored strictly to a subset of the system's fact tables.
/// </summary>
public record GrainMismatch(
  string DimensionTable,
  IReadOnlyList<string> ConnectedFacts,
  IReadOnlyList<string> UnconnectedFacts
);
