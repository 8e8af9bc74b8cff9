/*
 * Event data naming the single item that was activated.
 */
namespace BelveFen.ModelDiagram.Blazor;

public sealed record ItemActivatedEventArgs(ItemRef Item);
