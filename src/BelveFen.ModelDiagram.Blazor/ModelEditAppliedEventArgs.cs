/*
 * Reports an applied edit, whether it was an undo, and whether the model is at its clean state.
 */
namespace BelveFen.ModelDiagram.Blazor;

public sealed record ModelEditAppliedEventArgs(ModelEdit Edit, bool IsUndo, bool IsAtCleanState);
