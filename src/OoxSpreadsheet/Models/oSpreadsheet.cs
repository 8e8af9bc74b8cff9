namespace OslSpreadsheet.Models
{
    /// <summary>
    ///     One sheet of a workbook. Rows and columns are 1-based.
    /// </summary>
    public class oSpreadsheet
    {
        private readonly List<oCell> _cells = new();
        private readonly Dictionary<(int Row, int Column), oCell> _byPosition = new();

        internal oSpreadsheet(string sheetName) => SheetName = sheetName;

        /// <summary>The sheet (tab) name.</summary>
        public string SheetName { get; }

        /// <summary>All cells in the order they were added.</summary>
        public IReadOnlyList<oCell> Cells => _cells;

        /// <summary>The highest row number holding a cell (0 for an empty sheet).</summary>
        public int RowCount { get; private set; }

        /// <summary>The highest column number holding a cell (0 for an empty sheet).</summary>
        internal int ColumnCount { get; private set; }

        /// <summary>Number of top rows kept in view while scrolling (0 = none).</summary>
        public int FreezeRows { get; set; }

        /// <summary>Column widths in characters, by 1-based column number.</summary>
        internal Dictionary<int, double> ColumnWidths { get; } = new();

        /// <summary>The auto-filter range (A1 to the last row and column), once set.</summary>
        internal (int LastRow, int LastColumn)? AutoFilter { get; private set; }

        /// <summary>
        ///     Writes a cell and returns it. Writing to an occupied position replaces its value and type
        ///     and keeps its style.
        /// </summary>
        public oCell AddCell(int row, int column, string value, CellValueType valueType = CellValueType.Text)
        {
            if (_byPosition.TryGetValue((row, column), out var cell))
            {
                cell.Value = value;
                cell.Type = valueType;
                return cell;
            }
            cell = new oCell(row, column, value, valueType);
            _cells.Add(cell);
            _byPosition[(row, column)] = cell;
            RowCount = Math.Max(RowCount, row);
            ColumnCount = Math.Max(ColumnCount, column);
            return cell;
        }

        /// <summary>The cells of one row, left to right.</summary>
        public IEnumerable<oCell> GetRow(int row) => _cells.Where(c => c.Row == row).OrderBy(c => c.Column);

        /// <summary>Sets a column's width in characters.</summary>
        public void SetColumnWidth(int column, double width) => ColumnWidths[column] = width;

        /// <summary>
        ///     Sets every used column's width to its longest cell text (longest line), clamped
        ///     between <paramref name="minWidth"/> and <paramref name="maxWidth"/>.
        /// </summary>
        public void AutoFitColumns(double minWidth, double maxWidth)
        {
            foreach (var column in _cells.GroupBy(c => c.Column))
            {
                int longest = column.Max(c => c.Value.Split('\n').Max(line => line.TrimEnd('\r').Length));
                ColumnWidths[column.Key] = Math.Clamp(longest, minWidth, maxWidth);
            }
        }

        /// <summary>Puts an auto-filter on the used range as it stands now (header in row 1).</summary>
        public void SetAutoFilter() => AutoFilter = RowCount > 0 ? (RowCount, ColumnCount) : null;
    }
}
