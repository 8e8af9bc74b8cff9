/*
 * Event data pairing an item with the IsHidden flag reported for it.
 */
namespace BelveFen.ModelDiagram.Blazor;

public sealed record ItemVisibilityChangedEventArgs(ItemRef Item, bool IsHidden);
