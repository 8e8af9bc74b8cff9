/*
 * Edits a tabular model's perspectives and cultures in place, exports and imports one culture's
 * translations as CSV, and finds a project name for a .bim file by searching for a solution file.
 * Export writes one six-field row per table, non-RowNumber column, measure, hierarchy and level.
 * Import reads the same layout back, finding each object by its type and names, with a level given
 * as "hierarchy/level". EscapeCsv and ParseCsvLine form the quoting pair between the two.
 * TryGetProjectName parses .sln text itself and hands .slnx files to TryGetProjectNameFromSlnx;
 * all methods report through the shared _logger.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.Extensions.Logging;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

/// <summary>
/// Service for managing TOM objects, produces new objects to be saved later. - perspectives and translations (collections)
/// </summary>
public partial class ModelService : IModelService
{
    /// <summary>
    /// Rebuilds the perspective's contents from the selection. A table is included if it is named
    /// in TableNames or if any selected column, measure or hierarchy refers to it. Names that do
    /// not resolve in the model are skipped without error.
    /// </summary>
    public void UpdatePerspective(
        Database db,
        Perspective perspective,
        PerspectiveSelection selection)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(perspective);
        ArgumentNullException.ThrowIfNull(selection);

        // Clearing first makes the selection a full replacement, so anything not listed in it is
        // dropped from the perspective.
        perspective.PerspectiveTables.Clear();

        var selectedTableNames = selection.TableNames.ToHashSet();
        // Groups member names by owning table so each table is looked up once; names keep the
        // order they have in the selection.
        var columnsByTable = selection.Columns
            .GroupBy(c => c.TableName)
            .ToDictionary(g => g.Key, g => g.Select(c => c.ColumnName).ToList());
        var measuresByTable = selection.Measures
            .GroupBy(m => m.TableName)
            .ToDictionary(g => g.Key, g => g.Select(m => m.MeasureName).ToList());
        var hierarchiesByTable = selection.Hierarchies
            .GroupBy(h => h.TableName)
            .ToDictionary(g => g.Key, g => g.Select(h => h.HierarchyName).ToList());

        // Example: TableNames {Sales} and one column (Date, Year) give {Sales, Date}, so Date
        // enters the perspective with only Year even though it was not selected as a table.
        var allTableNames = selectedTableNames.Union(columnsByTable.Keys)
            .Union(measuresByTable.Keys).Union(hierarchiesByTable.Keys).ToHashSet();

        foreach (string tableName in allTableNames)
        {
            // An unknown table name also discards every column, measure and hierarchy listed under
            // it.
            Table? table = db.Model.Tables.Find(tableName);
            if (table == null)
            {
                continue;
            }

            // The perspective table is attached even when none of its listed members resolve, so
            // the table itself stays visible.
            PerspectiveTable pt = new() { Table = table };
            perspective.PerspectiveTables.Add(pt);
            if (columnsByTable.TryGetValue(tableName, out var colNames))
            {
                foreach (string colName in colNames)
                {
                    Column? column = table.Columns.Find(colName);
                    if (column != null)
                    {
                        pt.PerspectiveColumns.Add(new PerspectiveColumn { Column = column });
                    }
                }
            }

            if (measuresByTable.TryGetValue(tableName, out var measNames))
            {
                foreach (string measName in measNames)
                {
                    Measure? measure = table.Measures.Find(measName);
                    if (measure != null)
                    {
                        pt.PerspectiveMeasures.Add(new PerspectiveMeasure { Measure = measure });
                    }
                }
            }

            if (hierarchiesByTable.TryGetValue(tableName, out var hierNames))
            {
                foreach (string hierName in hierNames)
                {
                    Hierarchy? hierarchy = table.Hierarchies.Find(hierName);
                    if (hierarchy != null)
                    {
                        pt.PerspectiveHierarchies.Add(new PerspectiveHierarchy { Hierarchy = hierarchy });
                    }
                }
            }
        }

        _logger.LogInformation("Updated perspective: {Name}", perspective.Name);
    }

    /// <summary>
    /// Unlike UpdatePerspective, a missing name here is an error: it throws ArgumentException
    /// rather than being skipped.
    /// </summary>
    public void DeletePerspective(Database db, string perspectiveName)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentException.ThrowIfNullOrWhiteSpace(perspectiveName);

        Perspective persp = db.Model.Perspectives.Find(perspectiveName)
            ?? throw new ArgumentException($"Perspective not found: {perspectiveName}");

        db.Model.Perspectives.Remove(persp);
        _logger.LogInformation("Deleted perspective: {Name}", perspectiveName);
    }

    // -----------------------------------------------------------------------
    // Translations
    // -----------------------------------------------------------------------

    public Culture AddCulture(Database db, string cultureName)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentException.ThrowIfNullOrWhiteSpace(cultureName);

        // The culture is added empty; translations are attached later through SetTranslation or
        // ImportTranslationsFromCsv.
        Culture culture = new() { Name = cultureName };
        db.Model.Cultures.Add(culture);
        _logger.LogInformation("Added culture: {Name}", cultureName);
        return culture;
    }

    /// <summary>
    /// Delegates to the culture's translation collection, which creates or overwrites the entry for
    /// this object and property; value is passed through unchecked.
    /// </summary>
    public void SetTranslation(Culture culture, MetadataObject obj, TranslatedProperty property, string value)
    {
        ArgumentNullException.ThrowIfNull(culture);
        ArgumentNullException.ThrowIfNull(obj);

        culture.ObjectTranslations.SetTranslation(obj, property, value);
        _logger.LogDebug("Set translation for {ObjectType} {Property}", obj.GetType().Name, property);
    }

    public void ClearTranslation(Culture culture, MetadataObject obj, TranslatedProperty property)
    {
        ArgumentNullException.ThrowIfNull(culture);
        ArgumentNullException.ThrowIfNull(obj);

        // The indexer returns null when no translation exists, so clearing an untranslated
        // property changes nothing but is still logged.
        ObjectTranslation? translation = culture.ObjectTranslations[obj, property];
        if (translation != null)
        {
            culture.ObjectTranslations.Remove(translation);
        }

        _logger.LogDebug("Cleared translation for {ObjectType} {Property}", obj.GetType().Name, property);
    }

    public void DeleteCulture(Database db, string cultureName)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentException.ThrowIfNullOrWhiteSpace(cultureName);

        Culture culture = db.Model.Cultures.Find(cultureName)
            ?? throw new ArgumentException($"Culture not found: {cultureName}");

        db.Model.Cultures.Remove(culture);
        _logger.LogInformation("Deleted culture: {Name}", cultureName);
    }

    /// <summary>
    /// Produces UTF-8 bytes with no byte order mark and one row per object, with every value quoted
    /// and absent translations written as empty strings. Rows follow the model's order: each table,
    /// then its columns, measures and hierarchies, each hierarchy followed by its levels.
    /// </summary>
    public byte[] ExportTranslationsToCsv(Database db, string cultureName)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentException.ThrowIfNullOrWhiteSpace(cultureName);

        Culture culture = db.Model.Cultures.Find(cultureName)
            ?? throw new ArgumentException($"Culture not found: {cultureName}");

        StringBuilder sb = new();
        // Six fields; ImportTranslationsFromCsv skips this first line without checking it.
        sb.AppendLine("ObjectType,TableName,ObjectName,TranslatedCaption,TranslatedDescription,TranslatedDisplayFolder");

        foreach (Table table in db.Model.Tables)
        {
            string tCaption = culture.ObjectTranslations[table, TranslatedProperty.Caption]?.Value ?? "";
            string tDesc = culture.ObjectTranslations[table, TranslatedProperty.Description]?.Value ?? "";
            // Table rows leave TableName empty and end with a trailing comma, giving an empty
            // sixth field since tables get no display folder here.
            sb.AppendLine($"Table,,\"{EscapeCsv(table.Name)}\",\"{EscapeCsv(tCaption)}\",\"{EscapeCsv(tDesc)}\",");

            // RowNumber columns are left out, so they never appear in the export.
            foreach (Column column in table.Columns.Where(c => c.Type != ColumnType.RowNumber))
            {
                string cCaption = culture.ObjectTranslations[column, TranslatedProperty.Caption]?.Value ?? "";
                string cDesc = culture.ObjectTranslations[column, TranslatedProperty.Description]?.Value ?? "";
                string cFolder = culture.ObjectTranslations[column, TranslatedProperty.DisplayFolder]?.Value ?? "";
                sb.AppendLine($"Column,\"{EscapeCsv(table.Name)}\",\"{EscapeCsv(column.Name)}\",\"{EscapeCsv(cCaption)}\",\"{EscapeCsv(cDesc)}\",\"{EscapeCsv(cFolder)}\"");
            }

            foreach (Measure measure in table.Measures)
            {
                string mCaption = culture.ObjectTranslations[measure, TranslatedProperty.Caption]?.Value ?? "";
                string mDesc = culture.ObjectTranslations[measure, TranslatedProperty.Description]?.Value ?? "";
                string mFolder = culture.ObjectTranslations[measure, TranslatedProperty.DisplayFolder]?.Value ?? "";
                sb.AppendLine($"Measure,\"{EscapeCsv(table.Name)}\",\"{EscapeCsv(measure.Name)}\",\"{EscapeCsv(mCaption)}\",\"{EscapeCsv(mDesc)}\",\"{EscapeCsv(mFolder)}\"");
            }

            foreach (Hierarchy hierarchy in table.Hierarchies)
            {
                string hCaption = culture.ObjectTranslations[hierarchy, TranslatedProperty.Caption]?.Value ?? "";
                string hDesc = culture.ObjectTranslations[hierarchy, TranslatedProperty.Description]?.Value ?? "";
                string hFolder = culture.ObjectTranslations[hierarchy, TranslatedProperty.DisplayFolder]?.Value ?? "";
                sb.AppendLine($"Hierarchy,\"{EscapeCsv(table.Name)}\",\"{EscapeCsv(hierarchy.Name)}\",\"{EscapeCsv(hCaption)}\",\"{EscapeCsv(hDesc)}\",\"{EscapeCsv(hFolder)}\"");

                foreach (Level level in hierarchy.Levels)
                {
                    string lCaption = culture.ObjectTranslations[level, TranslatedProperty.Caption]?.Value ?? "";
                    string lDesc = culture.ObjectTranslations[level, TranslatedProperty.Description]?.Value ?? "";
                    // Levels have no display folder, and ObjectName joins hierarchy and level,
                    // e.g. hierarchy "Calendar" with level "Month" gives "Calendar/Month", which
                    // FindLevel splits back apart.
                    sb.AppendLine($"Level,\"{EscapeCsv(table.Name)}\",\"{EscapeCsv(hierarchy.Name)}/{EscapeCsv(level.Name)}\",\"{EscapeCsv(lCaption)}\",\"{EscapeCsv(lDesc)}\",");
                }
            }
        }

        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Applies rows from CSV in the export's layout to an existing culture. Rows with an unknown
    /// type, an unresolved object or fewer than six fields are ignored; extra fields are ignored as
    /// well. Empty fields leave any existing translation untouched, so import can add or overwrite
    /// but never remove.
    /// </summary>
    public void ImportTranslationsFromCsv(Database db, string cultureName, Stream csvStream)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentException.ThrowIfNullOrWhiteSpace(cultureName);
        ArgumentNullException.ThrowIfNull(csvStream);

        Culture culture = db.Model.Cultures.Find(cultureName)
            ?? throw new ArgumentException($"Culture not found: {cultureName}");

        using StreamReader reader = new(csvStream);
        // The first line is taken as the header and discarded whatever it contains.
        reader.ReadLine(); // skip header

        while (!reader.EndOfStream)
        {
            string? line = reader.ReadLine();
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            string[] parts = ParseCsvLine(line);
            // Exported rows always parse to six fields, because table and level rows keep an empty
            // last field after their trailing comma.
            if (parts.Length < 6)
            {
                continue;
            }

            string objectType = parts[0];
            string tableName = parts[1];
            string objectName = parts[2];
            string? caption = parts[3];
            string? description = parts[4];
            string? displayFolder = parts[5];

            // Table rows are resolved by ObjectName alone; their TableName field is not read.
            MetadataObject? obj = objectType switch
            {
                "Table" => db.Model.Tables.Find(objectName),
                "Column" => db.Model.Tables.Find(tableName)?.Columns.Find(objectName),
                "Measure" => db.Model.Tables.Find(tableName)?.Measures.Find(objectName),
                "Hierarchy" => db.Model.Tables.Find(tableName)?.Hierarchies.Find(objectName),
                "Level" => FindLevel(db, tableName, objectName),
                _ => null,
            };

            if (obj != null)
            {
                // An empty field means "keep what is there", not "clear".
                if (!string.IsNullOrEmpty(caption))
                {
                    culture.ObjectTranslations.SetTranslation(obj, TranslatedProperty.Caption, caption);
                }

                if (!string.IsNullOrEmpty(description))
                {
                    culture.ObjectTranslations.SetTranslation(obj, TranslatedProperty.Description, description);
                }

                // Display folders are not applied to tables, matching the export, which writes
                // none for them.
                if (!string.IsNullOrEmpty(displayFolder) && obj is not Table)
                {
                    culture.ObjectTranslations.SetTranslation(obj, TranslatedProperty.DisplayFolder, displayFolder);
                }
            }
        }

        _logger.LogInformation("Imported translations for culture: {Name}", cultureName);
    }

    /// <summary>
    /// Resolves a level from the "hierarchy/level" form written by the export. A name containing
    /// any further slash splits into more than two parts and gives null, as does an unknown table
    /// or hierarchy.
    /// </summary>
    private static Level? FindLevel(Database db, string tableName, string objectName)
    {
        var parts = objectName.Split('/');
        if (parts.Length != 2)
        {
            return null;
        }

        Hierarchy? hierarchy = db.Model.Tables.Find(tableName)?.Hierarchies.Find(parts[0]);
        return hierarchy?.Levels.Find(parts[1]);
    }

    /// <summary>
    /// Only doubles quote characters; callers add the surrounding quotes. Example: He said "hi"
    /// becomes He said ""hi"".
    /// </summary>
    private static string EscapeCsv(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }
        return value.Replace("\"", "\"\"");
    }

    /// <summary>
    /// Splits one line into fields with a quote-aware state machine; the quote characters
    /// themselves are not kept. Example: "a ""b""",c yields [a "b", c].
    /// </summary>
    private static string[] ParseCsvLine(string line)
    {
        List<string> parts = [];
        StringBuilder current = new();
        bool inQuotes = false;

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"')
            {
                // A doubled quote inside a quoted field stands for one literal quote, and the
                // second one is skipped by advancing i.
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else
                {
                    // Any other quote toggles quoted mode, so commas between quotes stay part of
                    // the field.
                    inQuotes = !inQuotes;
                }
            }
            else if (c == ',' && !inQuotes)
            {
                parts.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }

        // The last field is added after the loop, so a trailing comma yields a final empty field
        // and an empty line yields one empty field.
        parts.Add(current.ToString());
        return [.. parts];
    }

    /// <summary>
    /// Finds the project containing a .bim file by locating a solution above it and matching each
    /// project's directory against the .bim directory. Any exception is logged as a warning and
    /// returns null, as does finding no solution or no match.
    /// </summary>
    internal string? TryGetProjectName(string bimFilePath)
    {
        try
        {
            string? bimDir = Path.GetDirectoryName(bimFilePath);
            if (bimDir == null)
            {
                return null;
            }

            // Walk up from the .bim file to find the nearest .sln or .slnx file
            string? slnFile = null;
            string? currentDir = bimDir;
            // Checks the .bim directory and at most four ancestors; five loop passes in all,
            // stopping early at the root.
            for (int i = 0; i < 5 && currentDir != null; i++)
            {
                string[] slnFiles = Directory.GetFiles(currentDir, "*.sln", SearchOption.TopDirectoryOnly);
                if (slnFiles.Length > 0)
                {
                    // Within one directory a .sln is preferred over a .slnx, and among several the
                    // first returned by GetFiles is used.
                    slnFile = slnFiles[0];
                    break;
                }

                string[] slnxFiles = Directory.GetFiles(currentDir, "*.slnx", SearchOption.TopDirectoryOnly);
                if (slnxFiles.Length > 0)
                {
                    slnFile = slnxFiles[0];
                    break;
                }

                currentDir = Path.GetDirectoryName(currentDir);
            }

            if (slnFile == null)
            {
                return null;
            }

            string? solutionDir = Path.GetDirectoryName(slnFile);
            if (solutionDir == null)
            {
                return null;
            }

            if (slnFile.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase))
            {
                return TryGetProjectNameFromSlnx(slnFile, solutionDir, bimDir);
            }

            string content = File.ReadAllText(slnFile);
            // Captures the type GUID, project name and relative path from lines like
            // Project("{type}") = "Name", "Dir\Name.proj".
            Regex projectPattern = new(
                @"Project\(""(\{[^}]+\})""\)\s*=\s*""([^""]+)""\s*,\s*""([^""]+)""",
                RegexOptions.Multiline);

            foreach (Match match in projectPattern.Matches(content))
            {
                string typeGuid = match.Groups[1].Value;
                string projectName = match.Groups[2].Value;
                string relativePath = match.Groups[3].Value;

                // Skip solution folders
                if (string.Equals(typeGuid, SolutionFolderTypeGuid, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Backslashes in the solution's relative path are converted to the platform
                // separator before combining, and the project directory is the folder of the
                // project file.
                string? projectDir = Path.GetDirectoryName(Path.Combine(solutionDir, relativePath.Replace("\\", Path.DirectorySeparatorChar.ToString())));
                // A case-insensitive prefix test on the path strings; the first project in file
                // order whose directory prefixes the .bim directory wins.
                if (projectDir != null && bimDir.StartsWith(projectDir, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogInformation("Found project name '{ProjectName}' for .bim file in solution", projectName);
                    return projectName;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to extract project name from solution for {Path}", bimFilePath);
        }

        return null;
    }

    /// <summary>
    /// Reads every Project element anywhere in the .slnx XML and uses its Path attribute; elements
    /// without one are skipped. The name is the project file name without extension. Load or parse
    /// errors are logged and give null.
    /// </summary>
    internal string? TryGetProjectNameFromSlnx(string slnxPath, string solutionDir, string bimDir)
    {
        try
        {
            var doc = XDocument.Load(slnxPath);
            foreach (var projectElement in doc.Descendants("Project"))
            {
                string? relativePath = projectElement.Attribute("Path")?.Value;
                if (string.IsNullOrEmpty(relativePath))
                {
                    continue;
                }

                string? projectDir = Path.GetDirectoryName(Path.Combine(solutionDir, relativePath.Replace("\\", Path.DirectorySeparatorChar.ToString())));
                if (projectDir != null && bimDir.StartsWith(projectDir, StringComparison.OrdinalIgnoreCase))
                {
                    string? projectName = Path.GetFileNameWithoutExtension(relativePath);
                    _logger.LogInformation("Found project name '{ProjectName}' for .bim file in .slnx solution", projectName);
                    return projectName;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to extract project name from .slnx solution for {Path}", slnxPath);
        }

        return null;
    }
}
