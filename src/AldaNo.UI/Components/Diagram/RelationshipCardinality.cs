// The diagram link reads the cardinality of the diagram contracts (part 007).
global using RelationshipCardinality = BelveFen.ModelDiagram.Blazor.Cardinality;
