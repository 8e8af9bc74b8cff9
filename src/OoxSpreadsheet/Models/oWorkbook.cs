namespace OslSpreadsheet.Models
{
    /// <summary>
    ///     A workbook: an ordered list of named sheets.
    /// </summary>
    public class oWorkbook
    {
        private readonly List<oSpreadsheet> _sheets = new();

        /// <summary>The sheets in workbook order.</summary>
        public IReadOnlyList<oSpreadsheet> Sheets => _sheets;

        /// <summary>Appends an empty sheet with the given name and returns it.</summary>
        public oSpreadsheet AddSheet(string sheetName)
        {
            var sheet = new oSpreadsheet(sheetName);
            _sheets.Add(sheet);
            return sheet;
        }
    }
}
