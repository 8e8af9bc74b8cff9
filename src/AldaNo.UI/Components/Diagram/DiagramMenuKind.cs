// A context menu opens on a diagram item; its kind is the diagram contracts' item kind (part 007).
global using DiagramMenuKind = BelveFen.ModelDiagram.Blazor.ItemKind;
