using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using OoxSpreadsheet;
using OslSpreadsheet.Models;
using AldaNo.Core.Models;

namespace AldaNo.Core.Services;

/// <summary>
/// Exports a <see cref="DaxQueryResult"/> grid to xlsx, ods or csv. The *Async
/// variants build the file off the calling thread to keep the UI thread free.
/// </summary>
public class DaxResultExportService
{
    private static readonly CellStyle HeaderStyle = new()
    {
        Bold = true,
        FontColor = "#FFFFFF",
        BackgroundColor = "#2196F3",
    };

    /// <summary>Exports the result to an xlsx byte array.</summary>
    public Task<byte[]> ToXlsxAsync(DaxQueryResult result)
        => Task.Run(() => Build(result).GenerateXlsxFileAsync());

    /// <summary>Exports the result to an ods byte array.</summary>
    public Task<byte[]> ToOdsAsync(DaxQueryResult result)
        => Task.Run(() => Build(result).GenerateOdsFileAsync());

    /// <summary>Exports the result to a CSV byte array (UTF-8 with BOM).</summary>
    public Task<byte[]> ToCsvAsync(DaxQueryResult result)
        => Task.Run(() => ToCsv(result));

    /// <summary>Exports the result to a CSV byte array (UTF-8 with BOM).</summary>
    public byte[] ToCsv(DaxQueryResult result)
    {
        // Scalar results flatten to one "Value" column, so every format writes the same shape.
        var (headers, rows) = Flatten(result);

        var sb = new StringBuilder();
        // Headers go through the same escaping as data, so a column name with a comma stays one
        // field.
        sb.AppendLine(string.Join(",", headers.Select(CsvEscape)));
        foreach (var row in rows)
            sb.AppendLine(string.Join(",", row.Select(v => CsvEscape(CellText(v)))));

        // BOM so Excel picks the correct encoding.
        var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
        return [.. encoding.GetPreamble(), .. encoding.GetBytes(sb.ToString())];
    }

    /// <summary>
    /// Builds an OoxSpreadsheet workbook holding the result: a single sheet named "Results",
    /// header row bolded and filled, typed numeric cells for numeric values,
    /// frozen header row, auto-fit (capped) column widths and an auto-filter.
    /// </summary>
    private static Spreadsheet Build(DaxQueryResult result)
    {
        var (headers, rows) = Flatten(result);

        var spreadsheet = new Spreadsheet();
        var sheet = spreadsheet.Workbook.AddSheet("Results");

        for (int c = 0; c < headers.Count; c++)
            sheet.AddCell(1, c + 1, headers[c]).Style = HeaderStyle;

        sheet.FreezeRows = 1;

        int r = 2;
        foreach (var row in rows)
        {
            int c = 1;
            foreach (var v in row)
            {
                if (IsNumeric(v))
                    sheet.AddCell(r, c, Convert.ToString(v, CultureInfo.InvariantCulture) ?? "", CellValueType.Number);
                else
                    sheet.AddCell(r, c, CellText(v));
                c++;
            }
            r++;
        }

        // Auto-fit measures every cell's text, which is slow when the exported result
        // grid is large — sample large results instead.
        if (rows.Count <= 2000)
        {
            // The 10 and 70 bounds match the clamp in the sampled branch, so both branches cap
            // widths the same way.
            sheet.AutoFitColumns(10, 70);
        }
        else
        {
            // Only the first 200 rows are measured; a long value further down may be cut off
            // visually.
            int sample = Math.Min(rows.Count, 200);
            for (int c = 0; c < headers.Count; c++)
            {
                int width = headers[c]?.Length ?? 0;
                for (int row = 0; row < sample; row++)
                    if (c < rows[row].Count)
                        width = Math.Max(width, CellText(rows[row][c]).Length);
                sheet.SetColumnWidth(c + 1, Math.Clamp(width, 10, 70));
            }
        }

        sheet.SetAutoFilter();

        return spreadsheet;
    }

    private static (List<string> headers, List<List<object?>> rows) Flatten(DaxQueryResult result)
    {
        // A scalar result ignores Columns and Rows entirely.
        if (result.IsScalar)
        {
            return (
                new List<string> { "Value" },
                new List<List<object?>> { new() { result.ScalarValue } });
        }

        // Null Columns or Rows become empty lists, giving a header-only or fully empty export
        // rather than an exception.
        var headers = (result.Columns ?? Array.Empty<AldaNo.Core.Connectors.ColumnSchema>())
            .Select(c => c.Name)
            .ToList();

        var rows = (result.Rows ?? Array.Empty<IEnumerable<object?>>())
            .Select(row => row.ToList())
            .ToList();

        return (headers, rows);
    }

    private static bool IsNumeric(object? v)
        => v is byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal;

    private static string CellText(object? v) => v switch
    {
        null or DBNull => "",
        DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        DateTimeOffset dto => dto.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString() ?? ""
    };

    private static string CsvEscape(string value)
    {
        // Quoting follows the usual CSV rule: a field containing a comma, quote or line break is
        // wrapped in quotes, with inner quotes doubled, so a"b becomes "a""b".
        if (value.Contains(',') || value.Contains('"') || value.Contains('\n') || value.Contains('\r'))
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        return value;
    }
}
