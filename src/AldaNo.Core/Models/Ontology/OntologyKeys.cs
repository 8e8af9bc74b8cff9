namespace AldaNo.Core.Models.Ontology;

/// <summary>
/// A binding's key entry names one key, which may span several columns: "OrderId + LineNo" (or
/// "OrderId, LineNo") is one composite key.
/// </summary>
public static class OntologyKeys
{
    /// <summary>The column names of one key entry, trimmed, blanks dropped.</summary>
    public static IEnumerable<string> Parts(string key)
        => (key ?? "").Split(['+', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
