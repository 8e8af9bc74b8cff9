/*
 * Event data for the item whose rename has just begun.
 */
namespace BelveFen.ModelDiagram.Blazor;

public sealed record ItemRenameStartedEventArgs(ItemRef Item);
