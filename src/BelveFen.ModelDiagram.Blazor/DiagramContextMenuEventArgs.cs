/*
 * Context-menu data: an optional target item, the selection list, and client pointer coordinates.
 */
namespace BelveFen.ModelDiagram.Blazor;

public sealed record DiagramContextMenuEventArgs(
    ItemRef? Item,
    IReadOnlyList<ItemRef> Selection,
    double ClientX,
    double ClientY);
