/*
 * Edit data sent before applying; Cancel is its only settable member and starts false.
 */
namespace BelveFen.ModelDiagram.Blazor;

public sealed record ModelEditApplyingEventArgs(ModelEdit Edit, bool IsUndo) { public bool Cancel { get; set; } }
