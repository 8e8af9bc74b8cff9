// A context menu opens on a diagram item; its kind is the diagram contracts' item kind (BelveFen.ModelDiagram.Blazor).
global using DiagramMenuKind = BelveFen.ModelDiagram.Blazor.ItemKind;
