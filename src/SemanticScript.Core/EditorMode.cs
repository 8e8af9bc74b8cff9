namespace SemanticScript.Core
{
    /// <summary>
    /// Describes which language the editor is currently editing.
    /// </summary>
    public enum EditorMode
    {
        /// <summary>DAX expression editor.</summary>
        Dax,
        /// <summary>TMDL model editor.</summary>
        Tmdl,
        /// <summary>Power Query M editor.</summary>
        M,
        /// <summary>TMSL (JSON) viewer; no lexer or formatter, so text is shown and formatted as is.</summary>
        Tmsl,

        // Other names the hosts use for the same languages.
        DAX = Dax,
        PowerQuery = M,
        TMDL = Tmdl,
        TabularEditor = Tmdl,
        TmdlScript = Tmdl
    }
}
