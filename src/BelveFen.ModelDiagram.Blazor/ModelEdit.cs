/*
 * One edit: its kind, target item, member name, and an optional value that defaults to null.
 */
namespace BelveFen.ModelDiagram.Blazor;

public sealed record ModelEdit(EditKind Kind, ItemRef Item, string MemberName, string? Value = null);
