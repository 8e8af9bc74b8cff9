namespace OslSpreadsheet.Models
{
    /// <summary>
    ///     One cell: its 1-based position, its value as text and how that text is typed.
    /// </summary>
    public class oCell
    {
        internal oCell(int row, int column, string value, CellValueType type)
        {
            Row = row;
            Column = column;
            Value = value;
            Type = type;
        }

        /// <summary>1-based row number.</summary>
        public int Row { get; }

        /// <summary>1-based column number.</summary>
        public int Column { get; }

        /// <summary>
        ///     The cell text. A <see cref="CellValueType.Number"/> cell holds the number in invariant
        ///     culture ("1234.5").
        /// </summary>
        public string Value { get; set; }

        /// <summary>Whether the value is written as text or as a number.</summary>
        public CellValueType Type { get; set; }

        private CellStyle? _style;

        /// <summary>
        ///     Formatting; null for the default look. The cell keeps its own copy of a style it is
        ///     given, so changing one cell's style leaves the other cells that were given it alone.
        /// </summary>
        public CellStyle? Style { get => _style; set => _style = value?.Copy(); }
    }
}
