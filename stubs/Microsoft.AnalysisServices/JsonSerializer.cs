// Stand-in for the Tabular Object Model (Microsoft.AnalysisServices), which is not served here: only the members AldaNo calls.
namespace Microsoft.AnalysisServices.Tabular;

/// <summary>Reads and writes a database as TMSL JSON (the .bim format).</summary>
public static class JsonSerializer
{
    /// <summary>The database as a TMSL JSON document.</summary>
    public static string SerializeDatabase(Database database, SerializeOptions? options = null)
        => throw new NotImplementedException();

    /// <summary>A database read from a TMSL JSON document; <paramref name="compatibilityMode"/> is set on it.</summary>
    public static Database DeserializeDatabase(string json, DeserializeOptions? options = null, CompatibilityMode compatibilityMode = CompatibilityMode.Unknown)
        => throw new NotImplementedException();
}

/// <summary>How a database is written as JSON.</summary>
public class SerializeOptions
{
    /// <summary>Multi-line expressions are written as arrays of lines.</summary>
    public bool SplitMultilineStrings { get; set; }
    /// <summary>Objects the engine inferred (such as row-number columns) are left out.</summary>
    public bool IgnoreInferredObjects { get; set; }
    /// <summary>Restricted information (such as credentials) is written too.</summary>
    public bool IncludeRestrictedInformation { get; set; }
}

/// <summary>How a database is read from JSON.</summary>
public class DeserializeOptions { }
