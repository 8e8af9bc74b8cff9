/*
 * Names the two ontology kinds, and Semantic and Fabric are aliases that share their values.
 */
namespace AldaNo.Core.Models.Ontology;

public enum OntologyKind { SemanticModel, FabricIQ, Semantic = SemanticModel, Fabric = FabricIQ }
