namespace SemanticScript.Core.Completion
{
    /// <summary>
    /// One enum serves all three editor modes. The unprefixed kinds sit among the DAX ones, while
    /// TMDL and M kinds carry their prefix.
    /// </summary>
    public enum CompletionKind
    {
        DaxFunction,

        DaxKeyword,

        /// <summary>Table name in the current model.</summary>
        Table,

        /// <summary>Fully-qualified column reference (TableName[ColumnName]).</summary>
        Column,

        /// <summary>Measure name.</summary>
        Measure,

        /// <summary>Local VAR name declared in the current expression.</summary>
        Variable,

        TmdlObjectType,   // table, column, measure, relationship, …
        TmdlProperty,     // context-dependent property key
        TmdlEnumValue,    // e.g. dataType assignment
        MFunction,
        MKeyword,
        MTypeKeyword,
        MQueryStep
    }
}
