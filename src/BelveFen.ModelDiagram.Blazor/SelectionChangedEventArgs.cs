/*
 * Selection event data: all selected items plus a primary item, which may be null.
 */
namespace BelveFen.ModelDiagram.Blazor;

public sealed record SelectionChangedEventArgs(IReadOnlyList<ItemRef> Items, ItemRef? Primary);
