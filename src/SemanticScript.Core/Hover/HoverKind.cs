namespace SemanticScript.Core.Hover
{
    /// <summary>
    /// Function is value 0, so a default HoverKind reads as Function, since there is no "none"
    /// member.
    /// </summary>
    public enum HoverKind
    {
        Function, // DAX / M function
        Table,    // table name
        Column,   // column reference
        Measure,  // measure reference
    }
}
