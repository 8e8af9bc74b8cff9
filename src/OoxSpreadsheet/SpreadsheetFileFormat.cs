namespace OoxSpreadsheet
{
    /// <summary>
    ///     Native spreadsheet file formats supported by OSL 1.x.
    /// </summary>
    public enum SpreadsheetFileFormat
    {
        /// <summary>OpenDocument Spreadsheet (.ods)</summary>
        ODS,

        /// <summary>
        ///    Office Open XML Workbook (.xlsx) - Microsoft Excel and
        ///    Microsoft Office 2007+ format
        /// </summary>
        XLSX,

        /// <summary>
        ///    Office Open XML Macro-Enabled Workbook (.xlsm) - Microsoft Excel File
        ///    with VBA Macros
        /// </summary>
        XLSM
    }
}
