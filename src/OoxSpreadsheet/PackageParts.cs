using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using OslSpreadsheet.Models;

namespace OoxSpreadsheet
{
    /// <summary>
    ///     Helpers shared by the XLSX and ODS packages: A1 references, number cells, style keys and
    ///     zip parts.
    /// </summary>
    internal static class PackageParts
    {
        /// <summary>The letters of a 1-based column ("AB" for 28).</summary>
        public static string ColumnName(int column)
        {
            var letters = "";
            for (; column > 0; column = (column - 1) / 26)
                letters = (char)('A' + (column - 1) % 26) + letters;
            return letters;
        }

        /// <summary>The A1 reference of a 1-based row and column ("B3").</summary>
        public static string Reference(int row, int column) => ColumnName(column) + row.ToString(CultureInfo.InvariantCulture);

        /// <summary>Splits an A1 reference ("B3") into its 1-based row and column.</summary>
        public static (int Row, int Column) ParseReference(string reference)
        {
            int column = 0, i = 0;
            for (; i < reference.Length && char.IsLetter(reference[i]); i++)
                column = column * 26 + char.ToUpperInvariant(reference[i]) - 'A' + 1;
            return (int.Parse(reference[i..], CultureInfo.InvariantCulture), column);
        }

        /// <summary>
        ///     True when the cell is written as a number: typed <see cref="CellValueType.Number"/>
        ///     and holding a finite invariant number. Anything else is written as text.
        /// </summary>
        public static bool IsNumber(oCell cell) =>
            cell.Type == CellValueType.Number
            && double.TryParse(cell.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            && double.IsFinite(number);

        /// <summary>A key equal for styles that look the same, so each look is written once.</summary>
        public static string StyleKey(CellStyle style) =>
            $"{style.BackgroundColor}|{style.FontColor}|{style.Bold}|{style.WrapText}|{style.BorderBottom?.Style}|{style.BorderBottom?.Color}";

        /// <summary>Adds an XML part to the package (UTF-8, no byte order mark).</summary>
        public static void Save(ZipArchive zip, string path, XElement root)
        {
            using var stream = zip.CreateEntry(path, CompressionLevel.Optimal).Open();
            using var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
            new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root).Save(writer);
        }

        /// <summary>Loads an XML part of the package; null when the package has no such part.</summary>
        public static XDocument? Load(ZipArchive zip, string path)
        {
            var entry = zip.GetEntry(path);
            if (entry == null) return null;
            using var stream = entry.Open();
            return XDocument.Load(stream);
        }
    }
}
