/*
 * One suggestion to show or insert; a lower Priority sorts earlier.
 */
namespace SemanticScript.Core.Completion;

public record CompletionItem(
    string Label,
    string InsertText,
    CompletionKind Kind,
    string? Detail,
    string? Documentation,
    int Priority);
