/*
 * Writes workbooks with the app's export services and reads them back with the OoxSpreadsheet
 * library, checking sheet names, header rows, cell text and cell types. One test exports an
 * in-memory DAX result to XLSX, ODS and CSV. One computes model statistics and a best-practice
 * report on the sample before exporting them. The last exports a data dictionary, edits it as a
 * user would and imports it into the same model.
 */
using System.Text;
using AldaNo.Core.Connectors;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Tests.Core;
using OoxSpreadsheet;
using OslSpreadsheet.Models;

namespace AldaNo.Tests.Export;

/// <summary>Workbooks written by the exports and read back with the spreadsheet library (M1–M3).</summary>
public sealed class ExportTests : IDisposable
{
    private readonly CoreHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// The importer is chosen by extension, so one loop body can check both formats.
    /// </summary>
    private static Task<oWorkbook> Read(byte[] bytes, string ext) =>
        ext == ".ods" ? new Spreadsheet().ImportOdsFileAsync(bytes) : new Spreadsheet().ImportXlsxFileAsync(bytes);

    /// <summary>
    /// Rows come back as cell text, so numbers and dates are compared as strings.
    /// </summary>
    private static string[] Row(oSpreadsheet sheet, int row) => sheet.GetRow(row).Select(c => c.Value).ToArray();

    [Fact]
    public async Task DaxResultsExportToXlsxOdsAndCsv()
    {
        // The first data row has a comma inside text, and the second has a null date. The CSV
        // check relies on both for quoting and for an empty last field.
        var result = DaxQueryResult.TableResult(
            [new ColumnSchema("Product", "String"), new ColumnSchema("Amount", "Decimal"), new ColumnSchema("Sold", "DateTime")],
            [["Bike, red", 10.5m, new DateTime(2024, 3, 1)], ["Ball", 20m, null]],
            TimeSpan.Zero);
        var export = new DaxResultExportService();

        foreach (var (bytes, ext) in new[] { (await export.ToXlsxAsync(result), ".xlsx"), (await export.ToOdsAsync(result), ".ods") })
        {
            var sheet = Assert.Single((await Read(bytes, ext)).Sheets);
            Assert.Equal("Results", sheet.SheetName);
            Assert.Equal(["Product", "Amount", "Sold"], Row(sheet, 1));
            // The decimal is written as 10.5 without trailing zeros, and the date is written with
            // a time part.
            Assert.Equal(["Bike, red", "10.5", "2024-03-01 00:00:00"], Row(sheet, 2));
            // In row 3 the second cell, the 20m amount, is stored as a number, not text.
            Assert.Equal(CellValueType.Number, sheet.GetRow(3).ElementAt(1).Type);
        }
        var csv = await export.ToCsvAsync(result);
        // The CSV starts with the UTF-8 byte order mark, and the rest is compared after those
        // three bytes.
        Assert.Equal(Encoding.UTF8.GetPreamble(), csv[..3]);
        // Line endings are normalized before the comparison, so the check does not depend on the
        // newline the writer used.
        Assert.Equal("Product,Amount,Sold\n\"Bike, red\",10.5,2024-03-01 00:00:00\nBall,20,\n", Encoding.UTF8.GetString(csv[3..]).ReplaceLineEndings("\n"));
    }

    [Fact]
    public async Task ModelHealthExportsItsSummaryTablesAndFindings()
    {
        var model = await _host.Models.OpenBimAsync(_host.CopySample().Bim);
        var stats = await _host.Get<ModelHealthService>().ComputeWorkingModelAsync(model, null);
        var report = _host.Get<BestPracticeAnalyzerService>().Analyze(stats, model.TomModel!.Model, new BpaOptions());
        var export = new ModelHealthXlsxService();

        foreach (var (bytes, ext) in new[] { (await export.ExportXlsxAsync(stats, report), ".xlsx"), (await export.ExportOdsAsync(stats, report), ".ods") })
        {
            var book = await Read(bytes, ext);
            Assert.Equal(["Summary", "Tables", "Findings"], book.Sheets.Select(s => s.SheetName));
            // Row 2 of the summary sheet pairs a label with the model's name.
            Assert.Equal(["Model", "Sample"], Row(book.Sheets[0], 2));
            // After the header in row 1, rows 2 and 3 of the tables sheet start with Sales and
            // then Product.
            Assert.Equal(["Sales", "Product"], Enumerable.Range(2, 2).Select(r => Row(book.Sheets[1], r)[0]));
            // The findings sheet holds one header row plus one row for each finding.
            Assert.Equal(report.Findings.Count + 1, book.Sheets[2].RowCount);
        }
    }

    [Theory]
    [InlineData(".xlsx")]
    [InlineData(".ods")]
    public async Task DataDictionaryRoundTripsAnEditedDescriptionIntoTheModel(string ext)
    {
        var model = await _host.Models.OpenTmdlFolderAsync(_host.CopySample().Tmdl);
        var db = model.TomModel!;
        var export = new ExportService();
        var bytes = ext == ".ods" ? await export.ExportDataDictionaryOds(db) : await export.ExportDataDictionaryXlsx(db);

        // The user edits the workbook: a measure and a column description.
        var book = new Spreadsheet();
        var sheets = (ext == ".ods" ? await book.ImportOdsFileAsync(bytes) : await book.ImportXlsxFileAsync(bytes)).Sheets;
        // One measure description and one column description are edited. The import should
        // therefore report one of each, no table and nothing missing.
        Edit(sheets.Single(s => s.SheetName == "Measures"), "Total Sales", "Revenue after returns");
        Edit(sheets.Single(s => s.SheetName == "Columns"), "Amount", "Line amount");
        var edited = ext == ".ods" ? await book.GenerateOdsFileAsync() : await book.GenerateXlsxFileAsync();

        // The import goes into the same database that was exported, so the descriptions land on
        // its existing objects.
        var result = await export.ImportDataDictionaryAsync(db, edited, ext);

        Assert.Equal((0, 1, 1, 0), (result.TablesUpdated, result.ColumnsUpdated, result.MeasuresUpdated, result.ObjectsNotFound));
        Assert.Equal("Revenue after returns", db.Model.Tables["Sales"].Measures["Total Sales"].Description);
        Assert.Equal("Line amount", db.Model.Tables["Sales"].Columns["Amount"].Description);
    }

    /// <summary>Writes <paramref name="text"/> into the Description cell of the row naming <paramref name="name"/> in column 2.</summary>
    private static void Edit(oSpreadsheet sheet, string name, string text)
    {
        // Row 1 is the header, and the Description column is located by its heading text.
        var column = sheet.GetRow(1).Single(c => c.Value == "Description").Column;
        // Column 2 holds object names, and Single throws if the name appears on more than one row.
        var row = sheet.Cells.Single(c => c.Column == 2 && c.Value == name).Row;
        sheet.AddCell(row, column, text);
    }
}
