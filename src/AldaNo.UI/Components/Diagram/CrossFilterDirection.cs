// The diagram link reads the cross-filter direction of the diagram contracts (part 007).
global using CrossFilterDirection = BelveFen.ModelDiagram.Blazor.CrossFilter;
