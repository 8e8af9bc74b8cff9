/*
 * Event data naming the single item that was clicked.
 */
namespace BelveFen.ModelDiagram.Blazor;

public sealed record ItemClickedEventArgs(ItemRef Item);
