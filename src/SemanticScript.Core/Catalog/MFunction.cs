namespace SemanticScript.Core.Catalog;

/// <summary>
/// Name is the full dotted name matched against the typed prefix. Signature becomes the item Detail.
/// </summary>
public record MFunction(string Name, string Signature, string Description);
