namespace OslSpreadsheet.Models
{
    /// <summary>
    ///     How a cell's value is stored in the file.
    /// </summary>
    public enum CellValueType
    {
        /// <summary>Text (the default).</summary>
        Text,

        /// <summary>A number, given in invariant culture.</summary>
        Number
    }
}
