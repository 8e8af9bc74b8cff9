/*
 * Converts a PBIX archive into an OpenModelState by trying three layouts in a fixed order. A
 * DataModelSchema entry is extracted to a temporary .bim file and opened by the model service.
 * Failing that, any .tmdl entries are extracted into a temporary folder and opened as TMDL.
 * Otherwise the DataModel entry is buffered, everything from the first SQLite header onward is
 * written to a temporary database, and the Load* methods rebuild a TOM Database from its metadata
 * tables, sharing table and column ID maps. Connections recognised in partition M queries become
 * data sources of an "Imported" environment, and each temporary file or folder is removed in a
 * finally block.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;
using DataType = Microsoft.AnalysisServices.Tabular.DataType;

namespace AldaNo.Core.Services;

public class PbixImportService : IPbixImportService
{
    /// <summary>
    /// Matches the 15 ASCII characters of the standard SQLite file header text, without its
    /// terminating null byte; the u8 literal yields exactly those bytes.
    /// </summary>
    private static readonly byte[] SqliteSignature = "SQLite format 3"u8.ToArray();

    private readonly IModelService _modelService;
    private readonly IEnvironmentService _environmentService;
    private readonly ILogger<PbixImportService> _logger;

    public PbixImportService(
        IModelService modelService,
        IEnvironmentService environmentService,
        ILogger<PbixImportService> logger)
    {
        _modelService = modelService;
        _environmentService = environmentService;
        _logger = logger;
    }

    /// <summary>
    /// Throws ArgumentException for a null or blank path, FileNotFoundException for a missing file,
    /// and InvalidOperationException when none of the three layouts can be read. On every
    /// successful path the result has FilePath null and DisplayName set to the PBIX file name
    /// without extension.
    /// </summary>
    public async Task<OpenModelState> ImportAsync(string pbixPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pbixPath);

        if (!File.Exists(pbixPath))
        {
            throw new FileNotFoundException("PBIX file not found.", pbixPath);
        }

        _logger.LogInformation("Importing PBIX: {Path}", pbixPath);

        // The archive stays open until the method returns, so every entry must be extracted or
        // copied before then.
        using var zip = ZipFile.OpenRead(pbixPath);

        // Newer PBIX files store the model as DataModelSchema (BIM JSON) instead of DataModel
        var schemaEntry = zip.GetEntry("DataModelSchema");
        if (schemaEntry is not null)
        {
            _logger.LogInformation("PBIX contains DataModelSchema entry — parsing as BIM JSON");
            // A Guid-based name keeps concurrent imports from overwriting each other's temporary
            // file.
            var tempBim = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".bim");
            try
            {
                schemaEntry.ExtractToFile(tempBim, true);
                var schemaModelState = await _modelService.OpenBimAsync(tempBim);
                // The temporary .bim is deleted in the finally block, so the path the model
                // service saw must not stay on the returned state.
                schemaModelState.FilePath = null;
                schemaModelState.DisplayName = Path.GetFileNameWithoutExtension(pbixPath);
                return schemaModelState;
            }
            finally
            {
                // Runs whether OpenBimAsync succeeds or throws, so no temporary file is left
                // behind in either case.
                if (File.Exists(tempBim)) File.Delete(tempBim);
            }
        }

        // Some PBIX files store the model as TMDL (*.tmdl entries)
        var tmdlEntries = zip.Entries.Where(e =>
            e.FullName.EndsWith(".tmdl", StringComparison.OrdinalIgnoreCase)).ToList();
        // Reached only when there is no DataModelSchema entry, which therefore takes precedence
        // over TMDL.
        if (tmdlEntries.Count > 0)
        {
            _logger.LogInformation("PBIX contains {Count} TMDL entries — extracting and parsing", tmdlEntries.Count);
            var tempTmdlDir = Path.Combine(Path.GetTempPath(), $"pbix-tmdl-{Guid.NewGuid()}");
            try
            {
                Directory.CreateDirectory(tempTmdlDir);
                // The trailing separator makes the prefix check exact: with base
                // "/tmp/pbix-tmdl-a/" a path under "/tmp/pbix-tmdl-ab/" no longer passes as inside
                // the folder.
                var tmdlBaseDir = Path.GetFullPath(tempTmdlDir);
                if (!Path.EndsInDirectorySeparator(tmdlBaseDir))
                    tmdlBaseDir += Path.DirectorySeparatorChar;
                foreach (var entry in zip.Entries.Where(e =>
                    e.FullName.EndsWith(".tmdl", StringComparison.OrdinalIgnoreCase) ||
                    e.FullName.EndsWith(".tmdl/", StringComparison.OrdinalIgnoreCase)))
                {
                    // Entry.Name is the text after the last slash, so directory entries have an
                    // empty Name and produce no file; folders are created below as needed.
                    if (string.IsNullOrEmpty(entry.Name)) continue;
                    // Combining with FullName keeps the archive's subfolder layout, and
                    // GetFullPath resolves ".." segments, so an entry such as "../x.tmdl" resolves
                    // outside the base folder and is skipped by the check below.
                    var targetPath = Path.GetFullPath(Path.Combine(tempTmdlDir, entry.FullName));
                    if (!targetPath.StartsWith(tmdlBaseDir, StringComparison.Ordinal))
                    {
                        _logger.LogWarning("Skipping TMDL entry outside extraction folder: {Entry}", entry.FullName);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
                    entry.ExtractToFile(targetPath, true);
                }

                var tmdlModelState = await _modelService.OpenTmdlFolderAsync(tempTmdlDir);
                tmdlModelState.FilePath = null;
                tmdlModelState.DisplayName = Path.GetFileNameWithoutExtension(pbixPath);
                // The extracted folder is deleted on return, so the state is reported as BIM and
                // dirty, matching what the SQLite path sets.
                tmdlModelState.Format = ModelFormat.Bim;
                tmdlModelState.IsDirty = true;
                return tmdlModelState;
            }
            finally
            {
                if (Directory.Exists(tempTmdlDir))
                {
                    // Deletion failures are swallowed so a cleanup error never replaces the
                    // returned state or an exception already thrown from the try block.
                    try { Directory.Delete(tempTmdlDir, recursive: true); } catch { }
                }
            }
        }

        // Last layout: the DataModel entry must exist or the import fails with a message naming a
        // likely cause.
        var dataModelEntry = zip.GetEntry("DataModel")
            ?? throw new InvalidOperationException(
                "PBIX file does not contain a DataModel entry. It may be a report-only file linked to a remote dataset.");

        // The whole entry is held in memory because both the header scan and the
        // compatibility-level search need random access to its bytes.
        byte[] dataModelBytes;
        using (var stream = dataModelEntry.Open())
        using (var ms = new MemoryStream())
        {
            await stream.CopyToAsync(ms);
            dataModelBytes = ms.ToArray();
        }

        // The offset is the first position where the SQLite header text appears; -1 means no match
        // anywhere in the buffer.
        var sqliteOffset = FindSqliteOffset(dataModelBytes);
        if (sqliteOffset < 0)
        {
            throw new InvalidOperationException(
                "Could not locate the embedded SQLite metadata database in the PBIX DataModel. " +
                "The file may use an unsupported format.");
        }

        var modelName = Path.GetFileNameWithoutExtension(pbixPath);
        // The compatibility level is read from the start of the full DataModel buffer, not from
        // the SQLite slice.
        var compatibilityLevel = ExtractCompatibilityLevel(dataModelBytes);

        var tempDb = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".db");
        try
        {
            // Microsoft.Data.Sqlite opens databases by path, so the slice from the header to the
            // end of the buffer is written to a file first; the connection below opens it
            // read-only.
            await File.WriteAllBytesAsync(tempDb, dataModelBytes[sqliteOffset..]);

            var csb = new SqliteConnectionStringBuilder
            {
                DataSource = tempDb,
                Mode = SqliteOpenMode.ReadOnly
            };

            Database database;
            List<(string Id, DataSourceConnection Connection)> connections;

            // Both the model build and the connection parsing use this one connection, which is
            // disposed before the state is assembled.
            using (var conn = new SqliteConnection(csb.ToString()))
            {
                conn.Open();
                database = BuildDatabaseFromSqlite(conn, modelName, compatibilityLevel);
                connections = ParseConnections(conn);
            }

            var modelState = new OpenModelState
            {
                DisplayName = modelName,
                FilePath = null,
                Format = ModelFormat.Bim,
                IsDirty = true,
                TomModel = database,
            };

            // The environment is attached to the state, so the state must exist before its data
            // sources are registered.
            CreateDefaultEnvironment(modelState, connections);
            return modelState;
        }
        finally
        {
            // The temporary database is removed whether building the model succeeded or threw.
            if (File.Exists(tempDb))
                File.Delete(tempDb);
        }
    }

    /// <summary>
    /// Naive byte-by-byte search returning the first match; an input shorter than the 15-byte
    /// signature skips the loop and returns -1. If the header begins at byte 0, the result is 0.
    /// </summary>
    private static int FindSqliteOffset(byte[] data)
    {
        for (int i = 0; i <= data.Length - SqliteSignature.Length; i++)
        {
            bool match = true;
            for (int j = 0; j < SqliteSignature.Length; j++)
            {
                if (data[i + j] != SqliteSignature[j])
                {
                    match = false;
                    break;
                }
            }
            if (match) return i;
        }
        return -1;
    }

    /// <summary>
    /// Example: a prefix containing "CompatibilityLevel&gt;1567&lt;" yields 1567. The pattern needs
    /// digits between "&gt;" and "&lt;"; when it is absent, or the digits overflow int as in
    /// "99999999999", 1550 is returned.
    /// </summary>
    private static int ExtractCompatibilityLevel(byte[] dataModelBytes)
    {
        // Search the first 16 KB for the compatibility level
        int searchLength = Math.Min(dataModelBytes.Length, 16384);
        // ASCII decoding maps any non-ASCII byte to '?', so only plain ASCII text within the first
        // 16384 bytes can match.
        var header = Encoding.ASCII.GetString(dataModelBytes, 0, searchLength);
        var match = Regex.Match(header, @"CompatibilityLevel>(\d+)<");
        return match.Success && int.TryParse(match.Groups[1].Value, out var level)
            ? level
            : 1550;
    }

    /// <summary>
    /// Order matters: LoadTables and LoadColumns build the ID maps that every later loader uses to
    /// attach measures, partitions, hierarchy levels, relationships and role filters. Rows pointing
    /// at an unmapped ID are silently dropped.
    /// </summary>
    private Database BuildDatabaseFromSqlite(SqliteConnection conn, string modelName, int compatibilityLevel)
    {
        var database = new Database
        {
            Name = modelName,
            CompatibilityLevel = compatibilityLevel,
            Model = new Model { Name = modelName },
        };

        var tableMap = LoadTables(conn, database.Model);
        var columnMap = LoadColumns(conn, database.Model, tableMap);
        LoadMeasures(conn, database.Model, tableMap);
        LoadPartitions(conn, database.Model, tableMap);
        LoadHierarchies(conn, database.Model, tableMap, columnMap);
        LoadRelationships(conn, database.Model, tableMap, columnMap);
        LoadRoles(conn, database.Model, tableMap, columnMap);

        _logger.LogInformation(
            "Imported model '{Name}': {Tables} tables, {Measures} measures, {Relationships} relationships",
            modelName,
            database.Model.Tables.Count,
            database.Model.Tables.Sum(t => t.Measures.Count),
            database.Model.Relationships.Count);

        return database;
    }

    /// <summary>
    /// Only rows with SystemFlags = 0 are loaded, so rows belonging to any excluded table vanish
    /// from every later loader as well. The map is keyed by the SQLite row ID.
    /// </summary>
    private static Dictionary<int, Table> LoadTables(SqliteConnection conn, Model model)
    {
        var tableMap = new Dictionary<int, Table>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT ID, Name, Description, IsHidden
            FROM [Table]
            WHERE SystemFlags = 0
            ORDER BY ID
            """;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var id = reader.GetInt32(0);
            var table = new Table
            {
                Name = reader.GetString(1),
                Description = reader.IsDBNull(2) ? null : reader.GetString(2),
                IsHidden = !reader.IsDBNull(3) && reader.GetInt32(3) == 1,
            };
            model.Tables.Add(table);
            tableMap[id] = table;
        }
        return tableMap;
    }

    /// <summary>
    /// Reads columns in table and display order, so each table's Columns collection keeps the
    /// stored DisplayOrdinal sequence. RowNumber columns are excluded, and rows whose TableID is
    /// not in the table map are skipped.
    /// </summary>
    private static Dictionary<int, Column> LoadColumns(
        SqliteConnection conn, Model model, Dictionary<int, Table> tableMap)
    {
        var columnMap = new Dictionary<int, Column>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT ID, TableID, ExplicitName, ExplicitDataType, IsHidden,
                   Type, Expression, FormatString, Description, DisplayFolder,
                   SummarizeBy, SourceColumn
            FROM [Column]
            WHERE Type != 3                            -- skip internal RowNumber columns
              AND ExplicitName NOT LIKE 'RowNumber-%'  -- belt-and-suspenders
            ORDER BY TableID, DisplayOrdinal, ID
            """;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var colId = reader.GetInt32(0);
            var tableId = reader.GetInt32(1);

            if (!tableMap.TryGetValue(tableId, out var table))
                continue;

            // A NULL Type is treated as 1, which can never select the calculated branch below.
            var colType = reader.IsDBNull(5) ? 1 : reader.GetInt32(5);
            var expression = reader.IsDBNull(6) ? null : reader.GetString(6);

            Column column;
            // Only Type 2 with a non-empty Expression becomes a CalculatedColumn; a Type 2 row
            // without an expression falls through to a DataColumn with its SourceColumn.
            if (colType == 2 && !string.IsNullOrEmpty(expression))
            {
                column = new CalculatedColumn { Expression = expression };
            }
            else
            {
                column = new DataColumn
                {
                    SourceColumn = reader.IsDBNull(11) ? null : reader.GetString(11),
                };
            }

            column.Name = reader.GetString(2);
            // A NULL data type becomes 0, which MapDataType turns into Unknown.
            column.DataType = MapDataType(reader.IsDBNull(3) ? 0 : reader.GetInt32(3));
            column.IsHidden = !reader.IsDBNull(4) && reader.GetInt32(4) == 1;
            column.FormatString = reader.IsDBNull(7) ? null : reader.GetString(7);
            column.Description = reader.IsDBNull(8) ? null : reader.GetString(8);
            column.DisplayFolder = reader.IsDBNull(9) ? null : reader.GetString(9);
            // A NULL SummarizeBy becomes 1, which maps to Default.
            column.SummarizeBy = MapSummarizeBy(reader.IsDBNull(10) ? 1 : reader.GetInt32(10));

            table.Columns.Add(column);
            columnMap[colId] = column;
        }
        return columnMap;
    }

    /// <summary>
    /// Every measure row is read without filtering; those on unmapped tables are skipped, and a
    /// NULL expression becomes an empty string.
    /// </summary>
    private static void LoadMeasures(
        SqliteConnection conn, Model model, Dictionary<int, Table> tableMap)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT TableID, Name, Expression, FormatString, Description, IsHidden, DisplayFolder
            FROM [Measure]
            ORDER BY TableID, ID
            """;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var tableId = reader.GetInt32(0);
            if (!tableMap.TryGetValue(tableId, out var table))
                continue;

            var measure = new Measure
            {
                Name = reader.GetString(1),
                Expression = reader.IsDBNull(2) ? "" : reader.GetString(2),
                FormatString = reader.IsDBNull(3) ? null : reader.GetString(3),
                Description = reader.IsDBNull(4) ? null : reader.GetString(4),
                IsHidden = !reader.IsDBNull(5) && reader.GetInt32(5) == 1,
                DisplayFolder = reader.IsDBNull(6) ? null : reader.GetString(6),
            };
            table.Measures.Add(measure);
        }
    }

    /// <summary>
    /// Type 2 yields a calculated partition source, while NULL (read as 4) and every other value
    /// yields an M source. A NULL QueryDefinition becomes an empty expression in either case.
    /// </summary>
    private static void LoadPartitions(
        SqliteConnection conn, Model model, Dictionary<int, Table> tableMap)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT TableID, Name, QueryDefinition, Type
            FROM [Partition]
            ORDER BY TableID, ID
            """;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var tableId = reader.GetInt32(0);
            if (!tableMap.TryGetValue(tableId, out var table))
                continue;

            var queryDef = reader.IsDBNull(2) ? null : reader.GetString(2);
            var partType = reader.IsDBNull(3) ? 4 : reader.GetInt32(3);

            PartitionSource source;
            if (partType == 2)
                source = new CalculatedPartitionSource { Expression = queryDef ?? "" };
            else
                source = new MPartitionSource { Expression = queryDef ?? "" };

            var partition = new Partition
            {
                Name = reader.GetString(1),
                Source = source,
            };
            table.Partitions.Add(partition);
        }
    }

    /// <summary>
    /// Two passes: hierarchies are created first and mapped by ID, then levels are attached. The
    /// first reader is closed in its own block before the level query executes.
    /// </summary>
    private static void LoadHierarchies(
        SqliteConnection conn, Model model,
        Dictionary<int, Table> tableMap, Dictionary<int, Column> columnMap)
    {
        var hierarchyMap = new Dictionary<int, Hierarchy>();

        using var hierCmd = conn.CreateCommand();
        hierCmd.CommandText = """
            SELECT ID, TableID, Name, Description FROM [Hierarchy] ORDER BY TableID, ID
            """;
        using (var reader = hierCmd.ExecuteReader())
        {
            while (reader.Read())
            {
                var tableId = reader.GetInt32(1);
                if (!tableMap.TryGetValue(tableId, out var table))
                    continue;

                var hierarchy = new Hierarchy
                {
                    Name = reader.GetString(2),
                    Description = reader.IsDBNull(3) ? null : reader.GetString(3),
                };
                table.Hierarchies.Add(hierarchy);
                hierarchyMap[reader.GetInt32(0)] = hierarchy;
            }
        }

        using var levelCmd = conn.CreateCommand();
        levelCmd.CommandText = """
            SELECT HierarchyID, Ordinal, Name, ColumnID FROM [Level] ORDER BY HierarchyID, Ordinal
            """;
        using var levelReader = levelCmd.ExecuteReader();
        while (levelReader.Read())
        {
            var hierarchyId = levelReader.GetInt32(0);
            if (!hierarchyMap.TryGetValue(hierarchyId, out var hierarchy))
                continue;

            // A level is dropped when its ColumnID is NULL or names a column that was not loaded,
            // such as a skipped RowNumber column. The stored Ordinal is copied unchanged, so
            // skipped levels can leave gaps.
            if (levelReader.IsDBNull(3) || !columnMap.TryGetValue(levelReader.GetInt32(3), out var column))
                continue;

            var level = new Level
            {
                Name = levelReader.GetString(2),
                Ordinal = levelReader.GetInt32(1),
                Column = column,
            };
            hierarchy.Levels.Add(level);
        }
    }

    /// <summary>
    /// A relationship is added only when both tables and both columns were loaded; otherwise the
    /// row is skipped without any log entry.
    /// </summary>
    private static void LoadRelationships(
        SqliteConnection conn, Model model,
        Dictionary<int, Table> tableMap, Dictionary<int, Column> columnMap)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT Name, IsActive, FromTableID, FromColumnID, FromCardinality,
                   ToTableID, ToColumnID, ToCardinality, CrossFilteringBehavior
            FROM [Relationship]
            ORDER BY ID
            """;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var fromTableId = reader.GetInt32(2);
            var toTableId = reader.GetInt32(5);

            if (!tableMap.ContainsKey(fromTableId) || !tableMap.ContainsKey(toTableId))
                continue;

            var fromColId = reader.GetInt32(3);
            var toColId = reader.GetInt32(6);

            if (!columnMap.TryGetValue(fromColId, out var fromColumn) ||
                !columnMap.TryGetValue(toColId, out var toColumn))
                continue;

            var rel = new SingleColumnRelationship
            {
                Name = reader.GetString(0),
                IsActive = !reader.IsDBNull(1) && reader.GetInt32(1) == 1,
                FromColumn = fromColumn,
                FromCardinality = MapCardinality(reader.IsDBNull(4) ? 2 : reader.GetInt32(4)),
                ToColumn = toColumn,
                ToCardinality = MapCardinality(reader.IsDBNull(7) ? 1 : reader.GetInt32(7)),
                CrossFilteringBehavior = MapCrossFilter(reader.IsDBNull(8) ? 1 : reader.GetInt32(8)),
            };
            model.Relationships.Add(rel);
        }
    }

    /// <summary>
    /// Roles are optional: when sqlite_master lists no Role table, the method returns before
    /// querying it. COUNT(*) comes back as a 64-bit integer, hence the cast to long.
    /// </summary>
    private static void LoadRoles(
        SqliteConnection conn, Model model,
        Dictionary<int, Table> tableMap, Dictionary<int, Column> columnMap)
    {
        using var tableCheck = conn.CreateCommand();
        tableCheck.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='Role'";
        if ((long)(tableCheck.ExecuteScalar() ?? 0L) == 0L)
            return;

        var roleMap = new Dictionary<int, ModelRole>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT ID, Name, ModelPermission FROM [Role] ORDER BY ID";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var role = new ModelRole
                {
                    Name = reader.GetString(1),
                    ModelPermission = MapModelPermission(reader.IsDBNull(2) ? 0 : reader.GetInt32(2)),
                };
                model.Roles.Add(role);
                roleMap[reader.GetInt32(0)] = role;
            }
        }

        // Only table permissions with a non-empty filter expression are loaded, and each is
        // attached when both its role and its table were loaded.
        using var tpCmd = conn.CreateCommand();
        tpCmd.CommandText = """
            SELECT RoleID, TableID, FilterExpression
            FROM [TablePermission]
            WHERE FilterExpression IS NOT NULL AND FilterExpression != ''
            """;
        using var tpReader = tpCmd.ExecuteReader();
        while (tpReader.Read())
        {
            var roleId = tpReader.GetInt32(0);
            var tableId = tpReader.GetInt32(1);

            if (!roleMap.TryGetValue(roleId, out var role) ||
                !tableMap.TryGetValue(tableId, out var table))
                continue;

            role.TablePermissions.Add(new TablePermission
            {
                Table = table,
                FilterExpression = tpReader.GetString(2),
            });
        }
    }

    /// <summary>
    /// Collects one connection per distinct set of property values, keyed by joining them with "|".
    /// For example, Server "srv1" and Database "Sales" give the key "srv1|Sales". Each kept
    /// connection gets a fresh Guid, so its IDs differ on every import.
    /// </summary>
    private static List<(string Id, DataSourceConnection Connection)> ParseConnections(SqliteConnection conn)
    {
        var seen = new Dictionary<string, (string Id, DataSourceConnection Conn)>();

        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT QueryDefinition FROM [Partition] WHERE QueryDefinition IS NOT NULL";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var mQuery = reader.GetString(0);
            var ds = TryParseMConnection(mQuery);
            if (ds is not null)
            {
                var key = string.Join("|", ds.Properties.Values);
                if (!seen.ContainsKey(key))
                    seen[key] = (Guid.NewGuid().ToString(), ds);
            }
        }

        return seen.Values.ToList();
    }

    /// <summary>
    /// Patterns are tried in a fixed order and the first match wins. Only literal double-quoted
    /// arguments without embedded quotes match, so Sql.Database("srv","db") gives Server "srv" and
    /// Database "db", while a call passing a variable returns null.
    /// </summary>
    private static DataSourceConnection? TryParseMConnection(string mQuery)
    {
        var match = Regex.Match(mQuery, @"Sql\.Database\s*\(\s*""([^""]+)""\s*,\s*""([^""]+)""");
        if (match.Success)
        {
            return new DataSourceConnection
            {
                ConnectorType = "SqlServer",
                Properties = new Dictionary<string, string>
                {
                    ["Server"] = match.Groups[1].Value,
                    ["Database"] = match.Groups[2].Value,
                }
            };
        }

        match = Regex.Match(mQuery, @"PostgreSQL\.Database\s*\(\s*""([^""]+)""\s*,\s*""([^""]+)""");
        if (match.Success)
        {
            return new DataSourceConnection
            {
                ConnectorType = "PostgreSql",
                Properties = new Dictionary<string, string>
                {
                    ["Server"] = match.Groups[1].Value,
                    ["Database"] = match.Groups[2].Value,
                }
            };
        }

        // Only the first argument is captured, stored as Server.
        match = Regex.Match(mQuery, @"Snowflake\.Databases\s*\(\s*""([^""]+)""");
        if (match.Success)
        {
            return new DataSourceConnection
            {
                ConnectorType = "Snowflake",
                Properties = new Dictionary<string, string>
                {
                    ["Server"] = match.Groups[1].Value,
                }
            };
        }

        match = Regex.Match(mQuery, @"OData\.Feed\s*\(\s*""([^""]+)""");
        if (match.Success)
        {
            return new DataSourceConnection
            {
                ConnectorType = "OData",
                Properties = new Dictionary<string, string>
                {
                    ["Url"] = match.Groups[1].Value,
                }
            };
        }

        return null;
    }

    /// <summary>
    /// The environment uses the fixed EnvironmentService.AutoCreatedEnvironmentId and becomes
    /// active even when no connections were found. Each connection is registered under its
    /// generated ID.
    /// </summary>
    private void CreateDefaultEnvironment(
        OpenModelState modelState,
        List<(string Id, DataSourceConnection Connection)> connections)
    {
        // Create an "Imported" environment with a fixed ID holding all data source bindings.
        var env = _environmentService.AddEnvironment(
            modelState, "Imported", EnvironmentService.AutoCreatedEnvironmentId);

        foreach (var (dsId, conn) in connections)
        {
            _environmentService.UpdateDataSource(modelState, env.Id, dsId, conn);
        }

        modelState.ActiveEnvironmentId = env.Id;

        _logger.LogInformation(
            "Created default environment with {Count} data source connection(s)",
            connections.Count);
    }

    /// <summary>
    /// Any code not listed, including the 0 used for NULL, maps to Unknown.
    /// </summary>
    private static DataType MapDataType(int code) => code switch
    {
        2 => DataType.String,
        6 => DataType.Int64,
        8 => DataType.Double,
        9 => DataType.DateTime,
        10 => DataType.Decimal,
        11 => DataType.Boolean,
        17 => DataType.Binary,
        _ => DataType.Unknown,
    };

    /// <summary>
    /// Codes outside 1 to 8 fall back to Default, the same as code 1.
    /// </summary>
    private static AggregateFunction MapSummarizeBy(int code) => code switch
    {
        1 => AggregateFunction.Default,
        2 => AggregateFunction.None,
        3 => AggregateFunction.Sum,
        4 => AggregateFunction.Min,
        5 => AggregateFunction.Max,
        6 => AggregateFunction.Count,
        7 => AggregateFunction.Average,
        8 => AggregateFunction.DistinctCount,
        _ => AggregateFunction.Default,
    };

    /// <summary>
    /// Only code 1 yields One; every other value, including unknown ones, yields Many.
    /// </summary>
    private static RelationshipEndCardinality MapCardinality(int code) => code switch
    {
        1 => RelationshipEndCardinality.One,
        2 => RelationshipEndCardinality.Many,
        _ => RelationshipEndCardinality.Many,
    };

    /// <summary>
    /// Only code 2 yields BothDirections; all other values yield OneDirection.
    /// </summary>
    private static CrossFilteringBehavior MapCrossFilter(int code) => code switch
    {
        1 => CrossFilteringBehavior.OneDirection,
        2 => CrossFilteringBehavior.BothDirections,
        _ => CrossFilteringBehavior.OneDirection,
    };

    /// <summary>
    /// Unlisted codes, including the 0 used for NULL, map to Read rather than None.
    /// </summary>
    private static ModelPermission MapModelPermission(int code) => code switch
    {
        1 => ModelPermission.None,
        2 => ModelPermission.Read,
        3 => ModelPermission.ReadRefresh,
        4 => ModelPermission.Refresh,
        5 => ModelPermission.Administrator,
        _ => ModelPermission.Read,
    };
}
