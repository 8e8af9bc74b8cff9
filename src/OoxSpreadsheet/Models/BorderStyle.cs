namespace OslSpreadsheet.Models
{
    /// <summary>
    ///     Line weight of a cell border.
    /// </summary>
    public enum BorderStyle
    {
        /// <summary>Thin line (the default).</summary>
        Thin,

        /// <summary>Medium line.</summary>
        Medium
    }
}
