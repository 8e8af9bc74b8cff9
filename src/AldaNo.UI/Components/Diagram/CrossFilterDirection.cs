// The diagram link reads the cross-filter direction of the diagram contracts (BelveFen.ModelDiagram.Blazor).
global using CrossFilterDirection = BelveFen.ModelDiagram.Blazor.CrossFilter;
