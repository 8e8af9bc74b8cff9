/*
 * Event data pairing the renamed item with its new name string.
 */
namespace BelveFen.ModelDiagram.Blazor;

public sealed record ItemRenamedEventArgs(ItemRef Item, string NewName);
