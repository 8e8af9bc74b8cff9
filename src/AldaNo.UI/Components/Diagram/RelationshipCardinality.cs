// The diagram link reads the cardinality of the diagram contracts (BelveFen.ModelDiagram.Blazor).
global using RelationshipCardinality = BelveFen.ModelDiagram.Blazor.Cardinality;
