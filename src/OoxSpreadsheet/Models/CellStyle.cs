namespace OslSpreadsheet.Models
{
    /// <summary>
    ///     Cell formatting. Colours are "#RRGGBB"; null leaves the default.
    /// </summary>
    public class CellStyle
    {
        /// <summary>Fill colour.</summary>
        public string? BackgroundColor { get; set; }

        /// <summary>Text colour.</summary>
        public string? FontColor { get; set; }

        /// <summary>Bold text.</summary>
        public bool Bold { get; set; }

        /// <summary>Wraps long text onto several lines within the column width.</summary>
        public bool WrapText { get; set; }

        /// <summary>Border along the bottom edge of the cell.</summary>
        public CellBorder? BorderBottom { get; set; }

        internal CellStyle Copy() => (CellStyle)MemberwiseClone();
    }
}
