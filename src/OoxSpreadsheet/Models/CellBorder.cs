namespace OslSpreadsheet.Models
{
    /// <summary>
    ///     One edge of a cell border.
    /// </summary>
    public class CellBorder
    {
        /// <summary>Line weight.</summary>
        public BorderStyle Style { get; set; }

        /// <summary>Line colour, "#RRGGBB"; null for black.</summary>
        public string? Color { get; set; }
    }
}
