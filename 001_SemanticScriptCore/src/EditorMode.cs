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
        M
    }
}
