/*
 * Converts an oWorkbook into an Office Open XML spreadsheet zip and reads one back. Write emits
 * the content types, the package and workbook relationships, and the workbook part with its sheet
 * list and hidden filter names. It then writes one worksheet per sheet and styles.xml last,
 * because building the worksheets registers each distinct look through the StyleId closure that
 * fills the list Styles writes. Read follows relationships from _rels/.rels to the workbook part,
 * then to each sheet and to any shared strings. It adds every cell that has a value through
 * oSpreadsheet.AddCell.
 */
using System.IO.Compression;
using System.Xml.Linq;
using OslSpreadsheet.Models;
using static OoxSpreadsheet.PackageParts;

namespace OoxSpreadsheet
{
    /// <summary>
    ///     Writes a workbook as an Office Open XML package (SpreadsheetML, inline strings) and reads
    ///     one back, with inline or shared strings.
    /// </summary>
    internal static class XlsxPackage
    {
        private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private static readonly XNamespace Rels = "http://schemas.openxmlformats.org/package/2006/relationships";
        private static readonly XNamespace Types = "http://schemas.openxmlformats.org/package/2006/content-types";
        /// <summary>
        /// Combined with short names such as "worksheet" to form full relationship types.
        /// </summary>
        private const string RelationshipType = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";
        /// <summary>
        /// Combined with suffixes such as "worksheet+xml" to form full content types.
        /// </summary>
        private const string ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.";

        public static byte[] Write(oWorkbook workbook)
        {
            var sheets = workbook.Sheets;
            // Cell format 0 is the default look; every distinct style gets the next index.
            var styles = new List<CellStyle>();
            var styleIds = new Dictionary<string, int>();
            // Returns the cellXfs index for a style. Null maps to 0, the default format. A new
            // look is added to styles and receives the list count, so the first look is 1 and the
            // second 2, matching its position after the default xf. The first CellStyle seen for a
            // look is the one kept.
            int StyleId(CellStyle? style)
            {
                if (style == null) return 0;
                if (!styleIds.TryGetValue(StyleKey(style), out var id))
                {
                    styles.Add(style);
                    styleIds[StyleKey(style)] = id = styles.Count;
                }
                return id;
            }

            using var buffer = new MemoryStream();
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
            {
                // Defaults cover .rels and .xml parts. Overrides give the workbook, the styles and
                // each sheet{n}.xml its SpreadsheetML type.
                Save(zip, "[Content_Types].xml", new XElement(Types + "Types",
                    new XElement(Types + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                    new XElement(Types + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                    Override("/xl/workbook.xml", "sheet.main+xml"),
                    Override("/xl/styles.xml", "styles+xml"),
                    sheets.Select((_, i) => Override($"/xl/worksheets/sheet{i + 1}.xml", "worksheet+xml"))));
                // The package root has a single relationship, rId1, pointing at the workbook part.
                Save(zip, "_rels/.rels", Relationships(new[] { ("officeDocument", "xl/workbook.xml") }));
                // Worksheets take rId1 to rIdN in sheet order and styles takes rIdN+1. The r:id
                // values written into workbook.xml below assume this order.
                Save(zip, "xl/_rels/workbook.xml.rels", Relationships(
                    sheets.Select((_, i) => ("worksheet", $"worksheets/sheet{i + 1}.xml")).Append(("styles", "styles.xml"))));

                // One hidden _xlnm._FilterDatabase name per filtered sheet. localSheetId is the
                // zero-based sheet position, and the range is absolute with the sheet name quoted:
                // 'Data'!$A$1:$C$10.
                var filters = sheets.Select((sheet, i) => sheet.AutoFilter is { } range
                    ? new XElement(Main + "definedName", new XAttribute("name", "_xlnm._FilterDatabase"), new XAttribute("localSheetId", i), new XAttribute("hidden", 1),
                        $"'{sheet.SheetName.Replace("'", "''")}'!$A$1:${ColumnName(range.LastColumn)}${range.LastRow}")
                    : null).OfType<XElement>().ToList();
                Save(zip, "xl/workbook.xml", new XElement(Main + "workbook", new XAttribute(XNamespace.Xmlns + "r", R),
                    new XElement(Main + "sheets", sheets.Select((sheet, i) => new XElement(Main + "sheet",
                        new XAttribute("name", sheet.SheetName), new XAttribute("sheetId", i + 1), new XAttribute(R + "id", $"rId{i + 1}")))),
                    filters.Count > 0 ? new XElement(Main + "definedNames", filters) : null));

                // XElement enumerates its content while it is constructed, so StyleId has
                // registered every style used by a sheet before its Save call returns.
                for (int i = 0; i < sheets.Count; i++)
                    Save(zip, $"xl/worksheets/sheet{i + 1}.xml", Worksheet(sheets[i], StyleId));
                // Written last: the worksheets collect the styles they use.
                Save(zip, "xl/styles.xml", Styles(styles));
            }
            // The archive has been disposed by this point, which writes its central directory, so
            // the bytes form a complete zip.
            return buffer.ToArray();
        }

        private static XElement Override(string part, string type) =>
            new(Types + "Override", new XAttribute("PartName", part), new XAttribute("ContentType", ContentType + type));

        /// <summary>
        /// Ids are numbered by position in targets, starting at rId1.
        /// </summary>
        private static XElement Relationships(IEnumerable<(string Type, string Target)> targets) =>
            new(Rels + "Relationships", targets.Select((t, i) => new XElement(Rels + "Relationship",
                new XAttribute("Id", $"rId{i + 1}"), new XAttribute("Type", RelationshipType + t.Type), new XAttribute("Target", t.Target))));

        /// <summary>
        /// The children follow the order the worksheet schema requires: sheetViews, cols,
        /// sheetData, autoFilter. A frozen pane splits at FreezeRows with the first free row on
        /// top: FreezeRows 1 gives topLeftCell "A2".
        /// </summary>
        private static XElement Worksheet(oSpreadsheet sheet, Func<CellStyle?, int> styleId) => new(Main + "worksheet",
            sheet.FreezeRows > 0
                ? new XElement(Main + "sheetViews", new XElement(Main + "sheetView", new XAttribute("workbookViewId", 0),
                    new XElement(Main + "pane", new XAttribute("ySplit", sheet.FreezeRows), new XAttribute("topLeftCell", Reference(sheet.FreezeRows + 1, 1)),
                        new XAttribute("activePane", "bottomLeft"), new XAttribute("state", "frozen")),
                    new XElement(Main + "selection", new XAttribute("pane", "bottomLeft"))))
                : null,
            sheet.ColumnWidths.Count > 0
                ? new XElement(Main + "cols", sheet.ColumnWidths.OrderBy(w => w.Key).Select(w => new XElement(Main + "col",
                    new XAttribute("min", w.Key), new XAttribute("max", w.Key), new XAttribute("width", w.Value), new XAttribute("customWidth", 1))))
                : null,
            new XElement(Main + "sheetData", sheet.Cells.GroupBy(c => c.Row).OrderBy(row => row.Key).Select(row =>
                new XElement(Main + "row", new XAttribute("r", row.Key), row.OrderBy(c => c.Column).Select(c => Cell(c, styleId(c.Style)))))),
            sheet.AutoFilter is { } range
                ? new XElement(Main + "autoFilter", new XAttribute("ref", $"A1:{Reference(range.LastRow, range.LastColumn)}"))
                : null);

        /// <summary>
        /// The s attribute is written only for non-default formats. A number is stored as a trimmed
        /// v element with no t attribute. Text becomes an inline string with xml:space="preserve",
        /// so leading and trailing spaces survive.
        /// </summary>
        private static XElement Cell(oCell cell, int style)
        {
            var c = new XElement(Main + "c", new XAttribute("r", Reference(cell.Row, cell.Column)), style > 0 ? new XAttribute("s", style) : null);
            // An empty text cell keeps only its position and style.
            if (IsNumber(cell))
                c.Add(new XElement(Main + "v", cell.Value.Trim()));
            else if (cell.Value.Length > 0)
                c.Add(new XAttribute("t", "inlineStr"), new XElement(Main + "is",
                    new XElement(Main + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), cell.Value)));
            return c;
        }

        /// <summary>
        /// Indexes line up with StyleId. Font 0, border 0 and xf 0 are the defaults, and fills 0
        /// and 1 are the reserved none and gray125 patterns. Style i therefore uses font i+1, fill
        /// i+2 and border i+1: the second style (i = 1) uses font 2, fill 3, border 2 and becomes
        /// xf 2.
        /// </summary>
        private static XElement Styles(List<CellStyle> styles) => new(Main + "styleSheet",
            new XElement(Main + "fonts", new XAttribute("count", styles.Count + 1), Font(null), styles.Select(Font)),
            new XElement(Main + "fills", new XAttribute("count", styles.Count + 2), Fill("none", null), Fill("gray125", null),
                styles.Select(s => Fill(s.BackgroundColor == null ? "none" : "solid", s.BackgroundColor))),
            new XElement(Main + "borders", new XAttribute("count", styles.Count + 1), Border(null), styles.Select(s => Border(s.BorderBottom))),
            new XElement(Main + "cellStyleXfs", new XAttribute("count", 1), Xf(0, 0, 0)),
            new XElement(Main + "cellXfs", new XAttribute("count", styles.Count + 1), Xf(0, 0, 0),
                styles.Select((s, i) => Xf(i + 1, i + 2, i + 1,
                    new XAttribute("xfId", 0), new XAttribute("applyFont", 1), new XAttribute("applyFill", 1), new XAttribute("applyBorder", 1),
                    s.WrapText ? new XAttribute("applyAlignment", 1) : null,
                    s.WrapText ? new XElement(Main + "alignment", new XAttribute("wrapText", 1)) : null))),
            new XElement(Main + "cellStyles", new XAttribute("count", 1),
                new XElement(Main + "cellStyle", new XAttribute("name", "Normal"), new XAttribute("xfId", 0), new XAttribute("builtinId", 0))));

        private static XElement Xf(int font, int fill, int border, params object?[] rest) => new(Main + "xf",
            new XAttribute("numFmtId", 0), new XAttribute("fontId", font), new XAttribute("fillId", fill), new XAttribute("borderId", border), rest);

        /// <summary>
        /// Every font is 11-point Calibri; only bold and colour vary.
        /// </summary>
        private static XElement Font(CellStyle? style) => new(Main + "font",
            style?.Bold == true ? new XElement(Main + "b") : null,
            new XElement(Main + "sz", new XAttribute("val", 11)),
            style?.FontColor != null ? Color(style.FontColor) : null,
            new XElement(Main + "name", new XAttribute("val", "Calibri")));

        /// <summary>
        /// A solid fill carries its colour as fgColor; "none" has no colour.
        /// </summary>
        private static XElement Fill(string pattern, string? color) => new(Main + "fill", new XElement(Main + "patternFill",
            new XAttribute("patternType", pattern), color != null ? Color(color, "fgColor") : null));

        /// <summary>
        /// All edges are present, and only the bottom one can carry a style and colour (black when
        /// none is given).
        /// </summary>
        private static XElement Border(CellBorder? bottom) => new(Main + "border",
            new XElement(Main + "left"), new XElement(Main + "right"), new XElement(Main + "top"),
            new XElement(Main + "bottom", bottom == null ? null : (object)new object[]
            {
                new XAttribute("style", bottom.Style == BorderStyle.Medium ? "medium" : "thin"),
                Color(bottom.Color ?? "#000000")
            }),
            new XElement(Main + "diagonal"));

        /// <summary>"#RRGGBB" as an opaque ARGB colour element.</summary>
        private static XElement Color(string color, string element = "color") =>
            new(Main + element, new XAttribute("rgb", "FF" + color.TrimStart('#').ToUpperInvariant()));

        public static oWorkbook Read(byte[] fileBytes)
        {
            using var zip = new ZipArchive(new MemoryStream(fileBytes), ZipArchiveMode.Read);
            // The package root is passed as "" so Relations reads _rels/.rels. If no relationship
            // type ends in /officeDocument, FirstOrDefault yields a default tuple whose Path is
            // null, and the throw fires.
            var bookPath = Relations(zip, "").Values.FirstOrDefault(r => r.Type.EndsWith("/officeDocument")).Path
                ?? throw new InvalidDataException("Not an xlsx package: no workbook part.");
            var bookRelations = Relations(zip, bookPath);
            // Shared strings are optional; without them the list is empty. Type "s" cells index
            // into it by position.
            var sharedStrings = bookRelations.Values.Where(r => r.Type.EndsWith("/sharedStrings"))
                .Select(r => Load(zip, r.Path)?.Root?.Elements(Main + "si").Select(si => Text(si)!).ToList()).FirstOrDefault() ?? new List<string>();

            var workbook = new oWorkbook();
            var book = Load(zip, bookPath) ?? throw new InvalidDataException("Not an xlsx package: workbook part missing.");
            foreach (var entry in book.Root!.Element(Main + "sheets")?.Elements(Main + "sheet") ?? [])
            {
                var sheet = workbook.AddSheet((string?)entry.Attribute("name") ?? "");
                // A sheet whose r:id has no matching relationship or part is still added, but
                // stays empty.
                var rows = bookRelations.TryGetValue((string?)entry.Attribute(R + "id") ?? "", out var part)
                    ? Load(zip, part.Path)?.Root?.Element(Main + "sheetData")?.Elements(Main + "row") : null;
                int row = 0;
                foreach (var rowElement in rows ?? [])
                {
                    // Uses the r attribute when present; otherwise the row follows the previous
                    // one.
                    row = (int?)rowElement.Attribute("r") ?? row + 1;
                    int column = 0;
                    foreach (var c in rowElement.Elements(Main + "c"))
                    {
                        // Column comes from the reference letters ("C5" gives 3); without a
                        // reference it follows the previous cell.
                        column = c.Attribute("r") is { } reference ? ParseReference(reference.Value).Column : column + 1;
                        var v = (string?)c.Element(Main + "v");
                        // Inline strings read their is element. Other cells without v give null.
                        // "s" looks up the shared string, booleans become the text TRUE or FALSE,
                        // and "str" and "e" keep v as text. Anything else keeps v as written,
                        // typed Number.
                        var (value, type) = (string?)c.Attribute("t") switch
                        {
                            "inlineStr" => (Text(c.Element(Main + "is")), CellValueType.Text),
                            _ when v == null => (null, CellValueType.Text),
                            "s" => (sharedStrings[int.Parse(v)], CellValueType.Text),
                            "b" => (v == "1" ? "TRUE" : "FALSE", CellValueType.Text),
                            "str" or "e" => (v, CellValueType.Text),
                            _ => (v, CellValueType.Number)
                        };
                        // Only cells with a value are added; a repeated position overwrites the
                        // earlier value through AddCell.
                        if (value != null) sheet.AddCell(row, column, value, type);
                    }
                }
            }
            return workbook;
        }

        /// <summary>The text of a string item (plain or rich runs, without phonetic runs).</summary>
        private static string? Text(XElement? item) => item == null ? null :
            string.Concat(item.Descendants(Main + "t").Where(t => t.Parent!.Name != Main + "rPh").Select(t => t.Value));

        /// <summary>The relationships of a part by id, with targets as package paths.</summary>
        private static Dictionary<string, (string Type, string Path)> Relations(ZipArchive zip, string part)
        {
            // The folder keeps its trailing slash: "xl/workbook.xml" gives "xl/" and the rels part
            // "xl/_rels/workbook.xml.rels", while "" gives "_rels/.rels".
            var folder = part[..(part.LastIndexOf('/') + 1)];
            // Targets resolve against a pkg:/ base URI. Relative "worksheets/sheet1.xml" becomes
            // "xl/worksheets/sheet1.xml" and absolute "/xl/styles.xml" becomes "xl/styles.xml"
            // once the leading slash is trimmed. Percent escapes are decoded.
            var source = new Uri("pkg:/" + folder);
            // A part without a relationships part yields an empty dictionary rather than null.
            return Load(zip, $"{folder}_rels/{part[folder.Length..]}.rels")?.Root?.Elements(Rels + "Relationship").ToDictionary(
                       r => (string)r.Attribute("Id")!,
                       r => ((string)r.Attribute("Type")!, Uri.UnescapeDataString(new Uri(source, (string)r.Attribute("Target")!).AbsolutePath.TrimStart('/'))))
                   ?? new();
        }
    }
}
