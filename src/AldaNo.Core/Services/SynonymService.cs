/*
 * Moves linguistic synonyms of model tables, columns, measures and hierarchies between a TOM
 * Database and four-column CSV text. Export writes the records from SynonymHelper.GetAllSynonyms
 * as escaped rows under a fixed header. Import reads rows back through ParseCsvLine, finds each
 * row's metadata object with FindObject and appends its synonym. Both directions do nothing when
 * the Database has no Model, and import reports skipped rows only through the injected logger.
 */
using System.Text;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.Extensions.Logging;
using AldaNo.Core.Helpers;

namespace AldaNo.Core.Services;

/// <summary>
/// Service for importing and exporting linguistic schema synonyms.
/// </summary>
public class SynonymService
{
    private readonly ILogger<SynonymService> _logger;

    public SynonymService(ILogger<SynonymService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Gets all synonyms from the model.
    /// </summary>
    public IEnumerable<SynonymRecord> GetAll(Database db)
    {
        if (db.Model == null)
            return [];

        return SynonymHelper.GetAllSynonyms(db.Model);
    }

    /// <summary>
    /// Imports synonyms from a CSV stream.
    /// Format: ObjectType,TableName,ObjectName,Synonym
    /// </summary>
    /// <param name="db">The database to import into.</param>
    /// <param name="csvStream">The CSV stream.</param>
    /// <param name="replaceExisting">Whether to replace existing synonyms.</param>
    public void ImportFromCsv(Database db, Stream csvStream, bool replaceExisting)
    {
        if (db.Model == null)
        {
            _logger.LogWarning("Cannot import synonyms: Model is null");
            return;
        }

        // Disposing the reader also closes the caller's stream. The first line is read and thrown
        // away without any check, so the stream must start with a header row.
        using var reader = new StreamReader(csvStream);

        // Read header
        reader.ReadLine();
        var lineNumber = 1;

        int imported = 0;
        // Remembers objects already cleared during this import. With replaceExisting, the first
        // matching row clears an object's old synonyms, and later rows for the same object add
        // next to the new one.
        var replacedObjects = new HashSet<MetadataObject>();

        while (!reader.EndOfStream)
        {
            var line = reader.ReadLine();
            lineNumber++;

            if (string.IsNullOrWhiteSpace(line))
                continue;

            var parts = ParseCsvLine(line);

            // Rows with more than four fields are accepted, and the extra fields are ignored.
            if (parts.Length < 4)
            {
                _logger.LogWarning("Skipping line {LineNumber}: Expected 4 columns, got {Count}", lineNumber, parts.Length);
                continue;
            }

            var objectType = parts[0].Trim();
            var tableName = parts[1].Trim();
            var objectName = parts[2].Trim();
            var synonym = parts[3].Trim();

            // Empty synonyms are skipped before the replace step, so an object named only in such
            // rows keeps its existing synonyms.
            if (string.IsNullOrEmpty(synonym))
                continue;

            // Find the target object
            var target = FindObject(db.Model, objectType, tableName, objectName);
            if (target == null)
            {
                _logger.LogWarning("Skipping line {LineNumber}: Object not found - {ObjectType}/{TableName}/{ObjectName}",
                    lineNumber, objectType, tableName, objectName);
                continue;
            }

            // If replacing, clear existing synonyms first (only once per object)
            if (replaceExisting && replacedObjects.Add(target))
            {
                var existingSynonyms = SynonymHelper.GetSynonyms(target);
                // Existing synonyms are cleared once per object, so only the imported ones remain.
                if (existingSynonyms.Count > 0)
                {
                    // Clear and re-add
                    SynonymHelper.SetSynonyms(target, []);
                }
            }

            SynonymHelper.AddSynonym(target, synonym);
            imported++;
        }

        _logger.LogInformation("Imported {Count} synonyms from CSV", imported);
    }

    /// <summary>
    /// Exports all synonyms to CSV format.
    /// </summary>
    public byte[] ExportToCsv(Database db)
    {
        var sb = new StringBuilder();
        sb.AppendLine("ObjectType,TableName,ObjectName,Synonym");

        foreach (var record in GetAll(db))
        {
            sb.AppendLine($"{EscapeCsv(record.ObjectType)},{EscapeCsv(record.TableName)},{EscapeCsv(record.ObjectName)},{EscapeCsv(record.Synonym)}");
        }

        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Finds the table by name first; for type "table" the object name is ignored. The type match
    /// is case-insensitive, so "Measure" and "measure" both search Measures. An unknown type or a
    /// missing table returns null, and the import skips the row.
    /// </summary>
    private static MetadataObject? FindObject(Model model, string objectType, string tableName, string objectName)
    {
        var table = model.Tables.Find(tableName);
        if (table == null)
            return null;

        return objectType.ToLowerInvariant() switch
        {
            "table" => table,
            "measure" => table.Measures.Find(objectName),
            "column" => table.Columns.Find(objectName),
            "hierarchy" => table.Hierarchies.Find(objectName),
            _ => null
        };
    }

    /// <summary>
    /// Quotes a field only when it holds a comma, a quote or a newline, and doubles any inner
    /// quotes: Net "Rev" becomes "Net ""Rev""". ParseCsvLine reverses this.
    /// </summary>
    private static string EscapeCsv(string value)
    {
        if (value.Contains(',') || value.Contains('"') || value.Contains('\n'))
        {
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
        return value;
    }

    /// <summary>
    /// Splits one line on commas outside quotes: Column,Sales,"Net, Amount","say ""hi""" gives four
    /// fields, the last two being Net, Amount and say "hi". A doubled quote inside quotes gives one
    /// literal quote; any other quote switches quoting on or off and is dropped.
    /// </summary>
    private static string[] ParseCsvLine(string line)
    {
        var result = new List<string>();
        var inQuotes = false;
        var current = new StringBuilder();

        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];

            if (c == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }
            }
            else if (c == ',' && !inQuotes)
            {
                result.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }

        // The last field has no trailing comma, so it is added after the loop; an empty line
        // therefore gives one empty field.
        result.Add(current.ToString());
        return result.ToArray();
    }
}
