/*
 * Immutable catalog entry pairing a DAX function's name with its signature and description.
 */
namespace SemanticScript.Core.Catalog;

public record DaxFunction(string Name, string Signature, string Description);
