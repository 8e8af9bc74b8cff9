using OslSpreadsheet.Models;

namespace OoxSpreadsheet
{
    /// <summary>
    ///     Entry point of the spreadsheet engine: holds a <see cref="oWorkbook"/>, writes it as XLSX
    ///     or ODS and reads either format back into a workbook.
    /// </summary>
    public class Spreadsheet
    {
        /// <summary>The workbook being built, or the one last imported.</summary>
        public oWorkbook Workbook { get; private set; } = new();

        /// <summary>Writes the workbook as an Office Open XML workbook (.xlsx).</summary>
        public Task<byte[]> GenerateXlsxFileAsync() => Task.FromResult(XlsxPackage.Write(Workbook));

        /// <summary>Writes the workbook as an OpenDocument spreadsheet (.ods).</summary>
        public Task<byte[]> GenerateOdsFileAsync() => Task.FromResult(OdsPackage.Write(Workbook));

        /// <summary>Reads an .xlsx file; the result also becomes <see cref="Workbook"/>.</summary>
        public Task<oWorkbook> ImportXlsxFileAsync(byte[] fileBytes) => Task.FromResult(Workbook = XlsxPackage.Read(fileBytes));

        /// <summary>Reads an .ods file; the result also becomes <see cref="Workbook"/>.</summary>
        public Task<oWorkbook> ImportOdsFileAsync(byte[] fileBytes) => Task.FromResult(Workbook = OdsPackage.Read(fileBytes));
    }
}
