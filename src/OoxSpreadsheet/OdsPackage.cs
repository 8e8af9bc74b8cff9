/*
 * Converts an oWorkbook into an OpenDocument spreadsheet zip and reads one back. Write builds one
 * table element per sheet through TableElement. While it walks the cells it calls two local
 * lookups that register each automatic cell or column style on first use, so the style lists are
 * complete only after every table is built. It then zips the mimetype, the manifest, content.xml
 * and, only when some sheet freezes rows, settings.xml. Read walks the tables in content.xml,
 * expands repeated rows and cells into positions, and hands each value to oSpreadsheet.AddCell.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using OslSpreadsheet.Models;
using static OoxSpreadsheet.PackageParts;

namespace OoxSpreadsheet
{
    /// <summary>
    ///     Writes a workbook as an OpenDocument spreadsheet package and reads one back.
    /// </summary>
    internal static class OdsPackage
    {
        /// <summary>
        /// The same string is written into the mimetype entry and into the manifest's "/" entry, so
        /// the two always agree.
        /// </summary>
        private const string MimeType = "application/vnd.oasis.opendocument.spreadsheet";
        /// <summary>
        /// ODF namespace URIs. Document declares prefixes for all of them except Manifest, whose
        /// root element declares its own prefix.
        /// </summary>
        private static readonly XNamespace Office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
        private static readonly XNamespace Style = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
        private static readonly XNamespace Table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
        private static readonly XNamespace Text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
        private static readonly XNamespace Fo = "urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0";
        private static readonly XNamespace Config = "urn:oasis:names:tc:opendocument:xmlns:config:1.0";
        private static readonly XNamespace Manifest = "urn:oasis:names:tc:opendocument:xmlns:manifest:1.0";

        public static byte[] Write(oWorkbook workbook)
        {
            // Automatic styles: one per distinct cell look (ce1...) and per column width (co1...).
            var cellStyles = new Dictionary<string, XElement>();
            // Keyed by the width value itself, so columns with equal widths share one co style.
            var columnStyles = new Dictionary<double, XElement>();
            string CellStyleName(CellStyle style)
            {
                // Keyed by StyleKey rather than by object, so separate CellStyle instances with
                // the same look share one element. The name is taken from Count + 1 before
                // insertion: the first look becomes ce1, the second ce2.
                if (!cellStyles.TryGetValue(StyleKey(style), out var element))
                    cellStyles[StyleKey(style)] = element = CellStyleElement($"ce{cellStyles.Count + 1}", style);
                // The name is read back from the stored element, so a cache hit returns the name
                // given on first use.
                return (string)element.Attribute(Style + "name")!;
            }
            string ColumnStyleName(double width)
            {
                // A width of one character is written as 0.2 cm: a width of 12.5 becomes "2.5cm".
                // The invariant culture keeps the decimal point a '.' on any machine culture.
                if (!columnStyles.TryGetValue(width, out var element))
                    columnStyles[width] = element = new XElement(Style + "style",
                        new XAttribute(Style + "name", $"co{columnStyles.Count + 1}"), new XAttribute(Style + "family", "table-column"),
                        new XElement(Style + "table-column-properties",
                            new XAttribute(Style + "column-width", (width * 0.2).ToString("0.###", CultureInfo.InvariantCulture) + "cm")));
                return (string)element.Attribute(Style + "name")!;
            }

            // ToList runs TableElement for every sheet now, which fills cellStyles and
            // columnStyles. The automatic-styles element below is built first and would otherwise
            // capture empty collections.
            var tables = workbook.Sheets.Select(sheet => TableElement(sheet, CellStyleName, ColumnStyleName)).ToList();
            // Auto-filters are anonymous sheet database ranges, named the way LibreOffice names them.
            var filters = workbook.Sheets.Select((sheet, i) => sheet.AutoFilter is { } range
                ? new XElement(Table + "database-range", new XAttribute(Table + "name", $"__Anonymous_Sheet_DB__{i}"),
                    new XAttribute(Table + "target-range-address", $"{Quote(sheet)}.A1:{Quote(sheet)}.{Reference(range.LastRow, range.LastColumn)}"),
                    new XAttribute(Table + "display-filter-buttons", "true"))
                : null).OfType<XElement>().ToList();
            // Column styles precede cell styles. The database-ranges element is left out when no
            // sheet has a filter, because XElement ignores null content.
            var content = Document("document-content",
                new XElement(Office + "automatic-styles", columnStyles.Values, cellStyles.Values),
                new XElement(Office + "body", new XElement(Office + "spreadsheet", tables,
                    filters.Count > 0 ? new XElement(Table + "database-ranges", filters) : null)));
            // Null when no sheet freezes rows; both the manifest entry and the zip entry for
            // settings.xml then drop out.
            var settings = Settings(workbook);

            using var buffer = new MemoryStream();
            // The archive must be disposed before buffer.ToArray, since disposing it writes the
            // zip central directory; reading the buffer earlier would give an incomplete package.
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
            {
                // The mimetype comes first and stored, so the package type is readable at a fixed offset.
                using (var stream = zip.CreateEntry("mimetype", CompressionLevel.NoCompression).Open())
                    stream.Write(Encoding.ASCII.GetBytes(MimeType));
                // The manifest lists the package root with its mime type and version, then
                // content.xml, and settings.xml only when it exists.
                Save(zip, "META-INF/manifest.xml", new XElement(Manifest + "manifest",
                    new XAttribute(XNamespace.Xmlns + "manifest", Manifest), new XAttribute(Manifest + "version", "1.3"),
                    FileEntry("/", MimeType, new XAttribute(Manifest + "version", "1.3")),
                    FileEntry("content.xml", "text/xml"),
                    settings != null ? FileEntry("settings.xml", "text/xml") : null));
                Save(zip, "content.xml", content);
                if (settings != null) Save(zip, "settings.xml", settings);
            }
            return buffer.ToArray();
        }

        /// <summary>
        /// The version attribute is optional; a null argument adds nothing to the element.
        /// </summary>
        private static XElement FileEntry(string path, string mediaType, XAttribute? version = null) => new(Manifest + "file-entry",
            new XAttribute(Manifest + "full-path", path), version, new XAttribute(Manifest + "media-type", mediaType));

        /// <summary>
        /// Declaring every prefix on the root lets descendants serialize as office:, table: and the
        /// like, without repeated xmlns attributes.
        /// </summary>
        private static XElement Document(string root, params object?[] content) => new(Office + root,
            new XAttribute(XNamespace.Xmlns + "office", Office), new XAttribute(XNamespace.Xmlns + "style", Style),
            new XAttribute(XNamespace.Xmlns + "table", Table), new XAttribute(XNamespace.Xmlns + "text", Text),
            new XAttribute(XNamespace.Xmlns + "fo", Fo), new XAttribute(XNamespace.Xmlns + "config", Config),
            new XAttribute(Office + "version", "1.3"), content);

        /// <summary>
        /// Wraps the name in single quotes and doubles any inner quote: It's becomes 'It''s'.
        /// </summary>
        private static string Quote(oSpreadsheet sheet) => $"'{sheet.SheetName.Replace("'", "''")}'";

        /// <summary>
        /// Only properties that are set become attributes. A style with nothing set yields empty
        /// property elements. A medium border becomes 1.75pt, a thin one 0.75pt, and a missing
        /// border colour becomes black. Bold is set for the western, asian and complex font weights
        /// together.
        /// </summary>
        private static XElement CellStyleElement(string name, CellStyle style) => new(Style + "style",
            new XAttribute(Style + "name", name), new XAttribute(Style + "family", "table-cell"),
            new XElement(Style + "table-cell-properties",
                style.BackgroundColor != null ? new XAttribute(Fo + "background-color", style.BackgroundColor) : null,
                style.BorderBottom is { } border
                    ? new XAttribute(Fo + "border-bottom", $"{(border.Style == BorderStyle.Medium ? "1.75pt" : "0.75pt")} solid {border.Color ?? "#000000"}")
                    : null,
                style.WrapText ? new XAttribute(Fo + "wrap-option", "wrap") : null),
            new XElement(Style + "text-properties",
                style.FontColor != null ? new XAttribute(Fo + "color", style.FontColor) : null,
                style.Bold ? new object[]
                {
                    new XAttribute(Fo + "font-weight", "bold"), new XAttribute(Style + "font-weight-asian", "bold"),
                    new XAttribute(Style + "font-weight-complex", "bold")
                } : null));

        private static XElement TableElement(oSpreadsheet sheet, Func<CellStyle, string> cellStyle, Func<double, string> columnStyle)
        {
            var table = new XElement(Table + "table", new XAttribute(Table + "name", sheet.SheetName));
            // Covers both the used cells and any width set beyond them, with at least one column.
            // Cells up to column 3 plus a width on column 5 give five columns, and column 4
            // carries no style. DefaultIfEmpty supplies 0 when no widths exist.
            int columns = Math.Max(1, Math.Max(sheet.ColumnCount, sheet.ColumnWidths.Keys.DefaultIfEmpty().Max()));
            for (int c = 1; c <= columns; c++)
                table.Add(new XElement(Table + "table-column",
                    sheet.ColumnWidths.TryGetValue(c, out var width) ? new XAttribute(Table + "style-name", columnStyle(width)) : null));

            // Empty rows and cells between the written ones are repeated blanks.
            int next = 1;
            // Grouped and sorted here because Cells keeps insertion order, while the table must
            // list rows top to bottom.
            foreach (var row in sheet.Cells.GroupBy(c => c.Row).OrderBy(row => row.Key))
            {
                // Fills a gap with one repeated blank row. After row 2 (next = 3), a row keyed 6
                // adds one row element repeated 3 times for rows 3 to 5.
                if (row.Key > next)
                    table.Add(new XElement(Table + "table-row", new XAttribute(Table + "number-rows-repeated", row.Key - next), new XElement(Table + "table-cell")));
                var rowElement = new XElement(Table + "table-row");
                int column = 1;
                foreach (var cell in row.OrderBy(c => c.Column))
                {
                    // The same for columns. A cell in column 4 that follows column 1 (column = 2)
                    // adds one blank cell repeated 2 times.
                    if (cell.Column > column)
                        rowElement.Add(new XElement(Table + "table-cell", new XAttribute(Table + "number-columns-repeated", cell.Column - column)));
                    // The style lookup runs only for styled cells, so unstyled cells never
                    // register an automatic style.
                    rowElement.Add(CellElement(cell, cell.Style == null ? null : cellStyle(cell.Style)));
                    column = cell.Column + 1;
                }
                table.Add(rowElement);
                next = row.Key + 1;
            }
            // A sheet with no cells still receives one row holding one cell, so the table is not
            // left without rows.
            if (next == 1) table.Add(new XElement(Table + "table-row", new XElement(Table + "table-cell")));
            return table;
        }

        private static XElement CellElement(oCell cell, string? style)
        {
            // A number goes into office:value and into the visible paragraph, trimmed in both.
            // Text has CRLF folded to LF and each line becomes its own paragraph.
            var element = new XElement(Table + "table-cell", style != null ? new XAttribute(Table + "style-name", style) : null);
            // An empty text cell keeps only its position and style.
            if (IsNumber(cell))
                element.Add(new XAttribute(Office + "value-type", "float"), new XAttribute(Office + "value", cell.Value.Trim()),
                    new XElement(Text + "p", cell.Value.Trim()));
            else if (cell.Value.Length > 0)
                element.Add(new XAttribute(Office + "value-type", "string"), cell.Value.Replace("\r\n", "\n").Split('\n').Select(Paragraph));
            return element;
        }

        /// <summary>
        ///     One line of text as a paragraph. ODF collapses white space, so tabs become text:tab and
        ///     every space after the first of a run (or any at the line start or after a tab) text:s.
        /// </summary>
        private static XElement Paragraph(string line)
        {
            var paragraph = new XElement(Text + "p");
            var run = new StringBuilder();
            void Flush()
            {
                // An empty run is skipped so no empty text nodes are added.
                if (run.Length > 0) paragraph.Add(run.ToString());
                run.Clear();
            }
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == '\t') { Flush(); paragraph.Add(new XElement(Text + "tab")); continue; }
                if (line[i] != ' ') { run.Append(line[i]); continue; }
                // Worked example: in "a  b", the run holds "a" when the two spaces arrive. One
                // space is appended to the run (spaces drops to 1), the run is flushed, and a bare
                // text:s follows, giving "a ", text:s, "b". For a leading "  x" the run is empty,
                // so a text:s with c = 2 is written.
                int spaces = 1;
                while (i + spaces < line.Length && line[i + spaces] == ' ') spaces++;
                // Skips to the last space of the run; the loop's i++ then moves past it.
                i += spaces - 1;
                if (run.Length > 0) { run.Append(' '); spaces--; }
                if (spaces == 0) continue;
                Flush();
                paragraph.Add(new XElement(Text + "s", spaces > 1 ? new XAttribute(Text + "c", spaces) : null));
            }
            Flush();
            return paragraph;
        }

        /// <summary>Frozen header rows live in the view settings; null when no sheet freezes rows.</summary>
        private static XElement? Settings(oWorkbook workbook)
        {
            // Only sheets that freeze rows get an entry in the view settings; other sheets are not
            // listed.
            var frozen = workbook.Sheets.Where(s => s.FreezeRows > 0).ToList();
            if (frozen.Count == 0) return null;
            XElement Item(string name, string type, int value) => new(Config + "config-item",
                new XAttribute(Config + "name", name), new XAttribute(Config + "type", type), value);
            // Entries are matched to tables by sheet name. FreezeRows is written as both
            // VerticalSplitPosition and PositionBottom.
            return Document("document-settings", new XElement(Office + "settings",
                new XElement(Config + "config-item-set", new XAttribute(Config + "name", "ooo:view-settings"),
                    new XElement(Config + "config-item-map-indexed", new XAttribute(Config + "name", "Views"),
                        new XElement(Config + "config-item-map-entry",
                            new XElement(Config + "config-item", new XAttribute(Config + "name", "ViewId"), new XAttribute(Config + "type", "string"), "view1"),
                            new XElement(Config + "config-item-map-named", new XAttribute(Config + "name", "Tables"),
                                frozen.Select(s => new XElement(Config + "config-item-map-entry", new XAttribute(Config + "name", s.SheetName),
                                    Item("VerticalSplitMode", "short", 2), Item("VerticalSplitPosition", "int", s.FreezeRows),
                                    Item("ActiveSplitRange", "short", 2), Item("PositionTop", "int", 0),
                                    Item("PositionBottom", "int", s.FreezeRows)))))))));
        }

        public static oWorkbook Read(byte[] fileBytes)
        {
            using var zip = new ZipArchive(new MemoryStream(fileBytes), ZipArchiveMode.Read);
            // A zip without content.xml throws InvalidDataException; a missing body or spreadsheet
            // element yields an empty workbook.
            var content = Load(zip, "content.xml") ?? throw new InvalidDataException("Not an ods package: content.xml missing.");
            var workbook = new oWorkbook();
            foreach (var table in content.Root?.Element(Office + "body")?.Element(Office + "spreadsheet")?.Elements(Table + "table") ?? [])
            {
                // A table without a name produces a sheet named "".
                var sheet = workbook.AddSheet((string?)table.Attribute(Table + "name") ?? "");
                int row = 1;
                // Rows may sit in header-row or group elements; blank rows and cells come repeated.
                foreach (var rowElement in table.Descendants(Table + "table-row"))
                {
                    // row advances by the repeat count even for blank rows, so later rows keep
                    // their true numbers.
                    int rows = (int?)rowElement.Attribute(Table + "number-rows-repeated") ?? 1, column = 1;
                    var cells = new List<(int Column, string Value, CellValueType Type)>();
                    // Covered cells under a merge still use up columns; skipping them would shift
                    // later cells to the left.
                    foreach (var cell in rowElement.Elements().Where(e => e.Name == Table + "table-cell" || e.Name == Table + "covered-table-cell"))
                    {
                        int repeat = (int?)cell.Attribute(Table + "number-columns-repeated") ?? 1;
                        // CellValue returns null for cells without a value type. Such cells add
                        // nothing, but column still advances by their repeat count.
                        if (CellValue(cell) is { } value)
                            for (int i = 0; i < repeat; i++) cells.Add((column + i, value.Value, value.Type));
                        column += repeat;
                    }
                    // A row with values repeated N times writes the same cells into each of the N
                    // rows. Blank repeated rows are never looped through, because cells.Count is
                    // 0.
                    for (int i = 0; i < rows && cells.Count > 0; i++)
                        foreach (var cell in cells) sheet.AddCell(row + i, cell.Column, cell.Value, cell.Type);
                    row += rows;
                }
            }
            return workbook;
        }

        /// <summary>A cell's value: numbers from office:value, anything else as its text; null when blank.</summary>
        private static (string Value, CellValueType Type)? CellValue(XElement cell) => (string?)cell.Attribute(Office + "value-type") switch
        {
            null => null,
            "float" or "percentage" or "currency" => ((string?)cell.Attribute(Office + "value") ?? "", CellValueType.Number),
            _ => (string.Join("\n", cell.Elements(Text + "p").Select(ParagraphText)), CellValueType.Text)
        };

        /// <summary>
        /// Inverse of Paragraph. text:s expands to c spaces (1 when absent), tabs and line breaks
        /// become characters, and spans and other elements are read recursively. A bare text:s
        /// written for "a  b" reads back as two spaces.
        /// </summary>
        private static string ParagraphText(XElement element) => string.Concat(element.Nodes().Select(node => node switch
        {
            XText text => text.Value,
            XElement e when e.Name == Text + "s" => new string(' ', (int?)e.Attribute(Text + "c") ?? 1),
            XElement e when e.Name == Text + "tab" => "\t",
            XElement e when e.Name == Text + "line-break" => "\n",
            XElement e => ParagraphText(e),
            _ => ""
        }));
    }
}
