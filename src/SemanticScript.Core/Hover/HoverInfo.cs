using SemanticScript.Core.Completion;

namespace SemanticScript.Core.Hover;

/// <summary>
/// Describes the hover information available at a cursor position.
/// </summary>
public sealed record HoverInfo(
    HoverKind Kind,
    string Title,
    string? DataTypeLabel,
    string? Description,
    string? Signature,
    int StartIndex,
    int Length);
