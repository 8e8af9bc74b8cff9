/*
 * Builds a four-sheet data dictionary spreadsheet (tables, columns, measures, relationships) from
 * a tabular model and reads an edited copy back to change descriptive metadata on that same
 * in-memory model. Export runs BuildDataDictionary, which calls one sheet builder per sheet, and
 * each builder writes a header row, data rows sorted by name, and then shared formatting. Import
 * parses the file, maps each sheet's header names to column positions, finds model objects by the
 * names in each row, and changes only non-empty cells that differ from the current value. The
 * Relationships sheet and any column other than description, display folder, category, synonyms
 * and format string are written on export but never read back.
 */
using OslSpreadsheet.Models;
using OoxSpreadsheet;

using Microsoft.AnalysisServices;
using Microsoft.AnalysisServices.Tabular;

using AldaNo.Core.Helpers;

namespace AldaNo.Core.Services;

/// <summary>
/// Exports model metadata to a data dictionary spreadsheet.
/// </summary>
public class ExportService
{
    /// <summary>
    /// Exports metadata to a data dictionary as XLSX bytes.
    /// </summary>
    /// <param name="database">The current model (already has user edits in memory).</param>
    /// <returns>XLSX file bytes ready for download.</returns>
    public async Task<byte[]> ExportDataDictionaryXlsx(Database database)
    {
        // The same workbook builder serves both formats, so XLSX and ODS exports hold identical
        // sheets and data.
        var wb = BuildDataDictionary(database);
        return await wb.GenerateXlsxFileAsync();
    }

    /// <summary>
    /// Exports metadata to a data dictionary as ODS bytes.
    /// </summary>
    public async Task<byte[]> ExportDataDictionaryOds(Database database)
    {
        var wb = BuildDataDictionary(database);
        return await wb.GenerateOdsFileAsync();
    }

    /// <summary>
    /// Reads a data dictionary and applies metadata updates to the in-memory model.
    /// Does NOT save to the server.
    /// </summary>
    /// <param name="database">The current model.</param>
    /// <param name="fileBytes">XLSX or ODS file bytes.</param>
    /// <param name="fileExtension">File extension (.xlsx or .ods).</param>
    /// <returns>Import result with counts and any warnings.</returns>
    public async Task<ImportResult> ImportDataDictionaryAsync(
        Database database,
        byte[] fileBytes,
        string fileExtension)
    {
        int tablesUpdated = 0;
        int columnsUpdated = 0;
        int measuresUpdated = 0;
        var warnings = new List<string>();

        // 1. Parse the file using OSL-Spreadsheet
        var sheet = new OoxSpreadsheet.Spreadsheet();
        oWorkbook workbook;
        // The extension is lower-cased first, so ".XLSX" is accepted, but the leading dot is
        // required. Any other value throws before the model is touched.
        switch (fileExtension.ToLowerInvariant())
        {
            case ".xlsx":
                workbook = await sheet.ImportXlsxFileAsync(fileBytes);
                break;
            case ".ods":
                workbook = await sheet.ImportOdsFileAsync(fileBytes);
                break;
            default:
                throw new ArgumentException($"Unsupported file format: {fileExtension}");
        }

        // All changes below are made directly on the model objects, so they take effect in memory
        // as soon as each setter runs.
        var model = database.Model;

        // 2. Apply table changes from "Tables" worksheet
        var tablesWs = workbook.Sheets.FirstOrDefault(s => s.SheetName.Equals("Tables", StringComparison.OrdinalIgnoreCase));
        if (tablesWs != null)
        {
            var hdr = BuildHeaderMap(tablesWs);

            // Row 1 holds the headers, so data starts at row 2. RowCount sets the last row read.
            for (int r = 2; r <= tablesWs.RowCount; r++)
            {
                var tableName = GetCellValue(tablesWs, r, hdr, "Table");
                // Rows with no table name, such as blank spacer rows, are skipped without a
                // warning.
                if (string.IsNullOrEmpty(tableName)) continue;

                var table = model.Tables.Find(tableName);
                if (table == null)
                {
                    // A name with no matching table is reported with a "Table: " prefix and the
                    // row is skipped, so one bad row does not stop the import.
                    warnings.Add($"Table: {tableName}");
                    continue;
                }
                // Only the description is imported for tables, even though export also writes
                // hidden state, data category, mode and partition count.
                if (TryUpdateString(tablesWs, r, hdr, "Description", v => table.Description = v, table.Description))
                    tablesUpdated++;
            }
        }

        // 3. Apply column changes from "Columns" worksheet
        var columnsWs = workbook.Sheets.FirstOrDefault(s => s.SheetName.Equals("Columns", StringComparison.OrdinalIgnoreCase));
        if (columnsWs != null)
        {
            var hdr = BuildHeaderMap(columnsWs);

            for (int r = 2; r <= columnsWs.RowCount; r++)
            {
                var tableName = GetCellValue(columnsWs, r, hdr, "Table");
                var colName = GetCellValue(columnsWs, r, hdr, "Column");
                // Both names are needed to find a column, because column names are only unique
                // inside one table.
                if (string.IsNullOrEmpty(tableName) || string.IsNullOrEmpty(colName)) continue;

                var table = model.Tables.Find(tableName);
                // If the table is missing, the null-conditional makes column null, so a bad table
                // name and a bad column name give the same "Column: Table.Column" warning.
                var column = table?.Columns.Find(colName);
                if (column == null)
                {
                    warnings.Add($"Column: {tableName}.{colName}");
                    continue;
                }

                // Each field is checked on its own and the results are OR-ed, so a row with three
                // changed fields still counts as one updated column.
                bool changed = false;
                changed |= TryUpdateString(columnsWs, r, hdr, "Description", v => column.Description = v, column.Description);
                changed |= TryUpdateString(columnsWs, r, hdr, "Display Folder", v => column.DisplayFolder = v, column.DisplayFolder);
                changed |= TryUpdateString(columnsWs, r, hdr, "Category", v => column.DataCategory = v, column.DataCategory);

                // Synonyms (comma-separated)
                if (hdr.ContainsKey("synonyms"))
                {
                    var synonymsStr = GetCellValue(columnsWs, r, hdr, "Synonyms");
                    // An empty synonyms cell leaves the existing synonyms as they are, in the same
                    // way TryUpdateString treats empty cells.
                    if (!string.IsNullOrEmpty(synonymsStr))
                    {
                        // Export joins synonyms with ", ", and this split removes empty entries
                        // and trims spaces, so an unedited cell reads back as the same list.
                        var newSynonyms = synonymsStr.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                        var existing = SynonymHelper.GetSynonyms(column);
                        // Both lists are sorted before the case-insensitive comparison, so a
                        // reordering or a change of case alone is not a change. For example,
                        // "sales, Revenue" against stored ["revenue", "Sales"] sorts to the same
                        // order and leaves the column untouched.
                        if (!newSynonyms.OrderBy(s => s).SequenceEqual(existing.OrderBy(s => s), StringComparer.OrdinalIgnoreCase))
                        {
                            SynonymHelper.SetSynonyms(column, newSynonyms);
                            changed = true;
                        }
                    }
                }

                if (changed) columnsUpdated++;
            }
        }

        // 4. Apply measure changes from "Measures" worksheet
        var measuresWs = workbook.Sheets.FirstOrDefault(s => s.SheetName.Equals("Measures", StringComparison.OrdinalIgnoreCase));
        if (measuresWs != null)
        {
            var hdr = BuildHeaderMap(measuresWs);

            for (int r = 2; r <= measuresWs.RowCount; r++)
            {
                var tableName = GetCellValue(measuresWs, r, hdr, "Table");
                var measureName = GetCellValue(measuresWs, r, hdr, "Measure");
                if (string.IsNullOrEmpty(tableName) || string.IsNullOrEmpty(measureName)) continue;

                var table = model.Tables.Find(tableName);
                var measure = table?.Measures.Find(measureName);
                if (measure == null)
                {
                    warnings.Add($"Measure: {tableName}.{measureName}");
                    continue;
                }

                bool changed = false;
                changed |= TryUpdateString(measuresWs, r, hdr, "Description", v => measure.Description = v, measure.Description);
                changed |= TryUpdateString(measuresWs, r, hdr, "Display Folder", v => measure.DisplayFolder = v, measure.DisplayFolder);
                // The comparison uses the cell text as written, and the setter stores the form
                // returned by ToTomFormatString.
                changed |= TryUpdateString(measuresWs, r, hdr, "Format String", v => measure.FormatString = FormatStringHelper.ToTomFormatString(v), measure.FormatString);

                if (changed) measuresUpdated++;
            }
        }

        // Warnings list only objects that could not be found. The count is passed alongside the
        // list itself.
        return new ImportResult(tablesUpdated, columnsUpdated, measuresUpdated, warnings.Count, warnings);
    }

    // ===== Import helpers =====

    private static Dictionary<string, int> BuildHeaderMap(oSpreadsheet sheet)
    {
        // The keys ignore case, which lets the code look up "synonyms" while the file says
        // "Synonyms". Headers are trimmed, and if two header cells share a name, the later column
        // wins.
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var cell in sheet.GetRow(1))
        {
            if (!string.IsNullOrWhiteSpace(cell.Value))
                map[cell.Value.Trim()] = cell.Column;
        }
        return map;
    }

    /// <summary>
    /// Returns null both when the header is absent and when the row has no cell under it. Callers
    /// cannot tell these cases apart, and both mean "no change".
    /// </summary>
    private static string? GetCellValue(oSpreadsheet sheet, int row, Dictionary<string, int> headers, string headerName)
    {
        if (!headers.TryGetValue(headerName, out int col)) return null;
        // This is a linear scan of every cell in the sheet for each lookup.
        return sheet.Cells.FirstOrDefault(c => c.Row == row && c.Column == col)?.Value;
    }

    /// <summary>
    /// Reads a cell value and calls the setter only if the value changed. Returns true if changed.
    /// </summary>
    private static bool TryUpdateString(oSpreadsheet sheet, int row, Dictionary<string, int> headers, string headerName, Action<string> setter, string? currentValue)
    {
        var newValue = GetCellValue(sheet, row, headers, headerName);
        if (newValue == null) return false; // Column not present in this sheet
        // A blank cell never clears a value, so removing text from the model cannot be done
        // through this import.
        if (string.IsNullOrEmpty(newValue)) return false; // Empty = don't clear
        // The comparison is ordinal, so a change in case alone is treated as an edit and applied.
        if (string.Equals(newValue, currentValue, StringComparison.Ordinal)) return false;
        setter(newValue);
        return true;
    }

    // ===== Export helpers =====

    // Cell styles
    private static readonly CellStyle HeaderStyle = new()
    {
        Bold = true,
        FontColor = "#FFFFFF",
        BackgroundColor = "#2196F3",
        BorderBottom = new CellBorder { Style = BorderStyle.Medium, Color = "#1565C0" }
    };

    /// <summary>
    /// Only this background colour is read; FormatSheet copies it onto each striped cell's own
    /// style.
    /// </summary>
    private static readonly CellStyle ZebraStyle = new()
    {
        BackgroundColor = "#F5F5F5"
    };

    private static Spreadsheet BuildDataDictionary(Database database)
    {
        var model = database.Model;
        // The Spreadsheet is returned instead of the workbook, because the generate methods used
        // for export are called on it.
        var sheet = new Spreadsheet();
        var wb = sheet.Workbook;

        // The call order sets the order of the sheet tabs in the output file.
        AddTablesSheet(wb, model);
        AddColumnsSheet(wb, model);
        AddMeasuresSheet(wb, model);
        AddRelationshipsSheet(wb, model);

        return sheet;
    }

    private static void AddTablesSheet(oWorkbook wb, Model model)
    {
        var ws = wb.AddSheet("Tables");
        var headers = new[] { "Table", "Description", "Hidden", "Data Category", "Mode", "Partition Count" };

        WriteHeaderRow(ws, headers);
        int row = 2;
        foreach (var table in model.Tables.OrderBy(t => t.Name))
        {
            // Mode is taken from the first partition only, and a table with no partitions shows an
            // empty mode.
            var partition = table.Partitions.FirstOrDefault();
            string mode = partition?.Mode.ToString() ?? "";

            ws.AddCell(row, 1, table.Name);
            ws.AddCell(row, 2, table.Description ?? "");
            ws.AddCell(row, 3, table.IsHidden ? "Yes" : "No");
            ws.AddCell(row, 4, table.DataCategory ?? "");
            ws.AddCell(row, 5, mode);
            // Marked as a number so spreadsheet tools can sort and filter it numerically instead
            // of as text.
            ws.AddCell(row, 6, table.Partitions.Count.ToString(), CellValueType.Number);
            row++;
        }

        FormatSheet(ws, headers.Length);
    }

    private static void AddColumnsSheet(oWorkbook wb, Model model)
    {
        var ws = wb.AddSheet("Columns");
        var headers = new[] { "Table", "Column", "Source Column", "Data Type", "Category", "Key", "Hidden", "Display Folder", "Description", "Synonyms", "Expression (Calc)" };

        WriteHeaderRow(ws, headers);
        int row = 2;
        foreach (var table in model.Tables.OrderBy(t => t.Name))
        {
            // Row-number columns are internal to the model and are left out, so the Columns sheet
            // lists only columns a user can see.
            foreach (var column in table.Columns.Where(c => c.Type != ColumnType.RowNumber).OrderBy(c => c.Name))
            {
                // Only calculated columns have an expression and only data columns have a source
                // column. All other kinds leave both cells empty.
                string expression = column is CalculatedColumn calc ? calc.Expression : "";
                string sourceColumn = column is DataColumn dc ? (dc.SourceColumn ?? "") : "";
                var synonyms = SynonymHelper.GetSynonyms(column);
                // The ", " separator matches the comma split used on import, so synonyms
                // round-trip unchanged.
                string synonymsStr = synonyms.Count > 0 ? string.Join(", ", synonyms) : "";

                ws.AddCell(row, 1, table.Name);
                ws.AddCell(row, 2, column.Name);
                ws.AddCell(row, 3, sourceColumn);
                ws.AddCell(row, 4, column.DataType.ToString());
                ws.AddCell(row, 5, column.DataCategory ?? "");
                ws.AddCell(row, 6, column.IsKey ? "Yes" : "No");
                ws.AddCell(row, 7, column.IsHidden ? "Yes" : "No");
                ws.AddCell(row, 8, column.DisplayFolder ?? "");
                ws.AddCell(row, 9, column.Description ?? "");
                ws.AddCell(row, 10, synonymsStr);
                ws.AddCell(row, 11, expression);
                row++;
            }
        }

        FormatSheet(ws, headers.Length);
    }

    private static void AddMeasuresSheet(oWorkbook wb, Model model)
    {
        var ws = wb.AddSheet("Measures");
        var headers = new[] { "Table", "Measure", "Expression", "Format String", "Hidden", "Display Folder", "Description" };

        WriteHeaderRow(ws, headers);
        int row = 2;
        foreach (var table in model.Tables.OrderBy(t => t.Name))
        {
            foreach (var measure in table.Measures.OrderBy(m => m.Name))
            {
                ws.AddCell(row, 1, table.Name);
                ws.AddCell(row, 2, measure.Name);
                ws.AddCell(row, 3, measure.Expression ?? "");
                ws.AddCell(row, 4, measure.FormatString ?? "");
                ws.AddCell(row, 5, measure.IsHidden ? "Yes" : "No");
                ws.AddCell(row, 6, measure.DisplayFolder ?? "");
                ws.AddCell(row, 7, measure.Description ?? "");
                row++;
            }
        }

        // Column 3 holds the DAX expression, which is often long, so it is wrapped at a fixed
        // width.
        FormatSheet(ws, headers.Length, wrapColumn: 3); // Wrap expression column
    }

    private static void AddRelationshipsSheet(oWorkbook wb, Model model)
    {
        var ws = wb.AddSheet("Relationships");
        var headers = new[] { "From Table", "From Column", "To Table", "To Column", "Cardinality", "Cross-filter", "Active" };

        WriteHeaderRow(ws, headers);
        int row = 2;
        // Only single-column relationships are exported, and they are sorted by from-table name.
        // Other relationship kinds are omitted.
        foreach (var rel in model.Relationships.OfType<SingleColumnRelationship>().OrderBy(r => r.FromTable?.Name))
        {
            // Both ends together give the label. For example, FromCardinality Many with
            // ToCardinality One gives "Many-to-One"; any pair not listed becomes "Unknown".
            string cardinality = (rel.FromCardinality, rel.ToCardinality) switch
            {
                (RelationshipEndCardinality.Many, RelationshipEndCardinality.One) => "Many-to-One",
                (RelationshipEndCardinality.One, RelationshipEndCardinality.Many) => "One-to-Many",
                (RelationshipEndCardinality.One, RelationshipEndCardinality.One) => "One-to-One",
                (RelationshipEndCardinality.Many, RelationshipEndCardinality.Many) => "Many-to-Many",
                _ => "Unknown"
            };
            // Any behaviour other than BothDirections is shown as "Single".
            string crossFilter = rel.CrossFilteringBehavior == CrossFilteringBehavior.BothDirections ? "Both" : "Single";

            ws.AddCell(row, 1, rel.FromTable?.Name ?? "");
            ws.AddCell(row, 2, rel.FromColumn?.Name ?? "");
            ws.AddCell(row, 3, rel.ToTable?.Name ?? "");
            ws.AddCell(row, 4, rel.ToColumn?.Name ?? "");
            ws.AddCell(row, 5, cardinality);
            ws.AddCell(row, 6, crossFilter);
            ws.AddCell(row, 7, rel.IsActive ? "Yes" : "No");
            row++;
        }

        FormatSheet(ws, headers.Length);
    }

    // ===== Shared formatting helpers =====

    /// <summary>
    /// Writes a header row with bold styling.
    /// </summary>
    private static void WriteHeaderRow(oSpreadsheet ws, string[] headers)
    {
        // The array is 0-based and spreadsheet columns are 1-based, hence col + 1.
        for (int col = 0; col < headers.Length; col++)
        {
            // Every header cell is given the one shared HeaderStyle instance.
            var cell = ws.AddCell(1, col + 1, headers[col]);
            cell.Style = HeaderStyle;
        }

        // Freeze header row
        ws.FreezeRows = 1;
    }

    /// <summary>
    /// Applies standard formatting to a sheet: column widths, autofilter, zebra striping.
    /// </summary>
    /// <param name="ws">Sheet to format</param>
    /// <param name="columnCount">Number of columns</param>
    /// <param name="wrapColumn">Optional column number (1-based) to apply text wrapping and max width</param>
    private static void FormatSheet(oSpreadsheet ws, int columnCount, int? wrapColumn = null)
    {
        // Widths are fitted to content and limited to 10–60 before the wrap column is widened, so
        // the later SetColumnWidth takes precedence for that column.
        ws.AutoFitColumns(minWidth: 10, maxWidth: 60);
        // The autofilter is added on every sheet, so users can filter rows by any header.
        ws.SetAutoFilter();

        // Text wrapping for long text columns
        if (wrapColumn.HasValue)
        {
            ws.SetColumnWidth(wrapColumn.Value, 60);
            // This matches every cell in the column, including the header cell in row 1.
            foreach (var cell in ws.Cells.Where(c => c.Column == wrapColumn.Value))
            {
                // A cell with no style gets a new one, so setting WrapText changes only that cell.
                cell.Style ??= new CellStyle();
                cell.Style.WrapText = true;
            }
        }

        // Apply zebra striping to data rows (even rows only, skip header)
        int maxRow = ws.RowCount;
        // Rows 2, 4, 6 and so on are shaded, which leaves row 1 with its header style and row 3
        // plain.
        for (int row = 2; row <= maxRow; row++)
        {
            if (row % 2 == 0)
            {
                for (int col = 1; col <= columnCount; col++)
                {
                    // A row can lack a cell in some columns, so a missing cell is skipped instead
                    // of created.
                    var cell = ws.Cells.FirstOrDefault(c => c.Row == row && c.Column == col);
                    if (cell != null)
                    {
                        // A new style is made only when the cell has none, so an existing style
                        // such as the wrap setting keeps its other settings when the background is
                        // added.
                        cell.Style ??= new CellStyle();
                        cell.Style.BackgroundColor = ZebraStyle.BackgroundColor;
                    }
                }
            }
        }
    }
}
