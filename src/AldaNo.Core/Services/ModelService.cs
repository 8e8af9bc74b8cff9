using System.Text.Json;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.Extensions.Logging;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;
using SystemJsonSerializer = System.Text.Json.JsonSerializer;
using CompatibilityMode = Microsoft.AnalysisServices.CompatibilityMode;

namespace AldaNo.Core.Services;

/// <summary>
/// Service for managing semantic models (BIM/TMDL).
/// </summary>
public partial class ModelService : IModelService
{
    private readonly ILogger<ModelService> _logger;
    private readonly ISettingsService _settingsService;
    private readonly IEnvironmentService _environmentService;
    private readonly DebugLogService? _debugLog;
    private const string SolutionFolderTypeGuid = "{2150E333-8FDC-42A3-9474-1A3956D46DE8}";

    public event Action<OpenModelState>? ModelSaved;

    public ModelService(
        ILogger<ModelService> logger,
        ISettingsService settingsService,
        IEnvironmentService environmentService,
        DebugLogService? debugLog = null)
    {
        _logger = logger;
        _settingsService = settingsService;
        _environmentService = environmentService;
        _debugLog = debugLog;
    }

    public Task<OpenModelState> CreateNewModelAsync(
        string displayName,
        ModelFormat format,
        int compatibilityLevel = ModelOptions.RecommendedCompatibilityLevel,
        string? culture = null)
    {
        _logger.LogInformation("Creating new model: {DisplayName}, Format: {Format}, Level: {Level}",
            displayName, format, compatibilityLevel);

        var database = new Database
        {
            Name = displayName,
            ID = "SemanticModel",
            CompatibilityLevel = compatibilityLevel,
            Model = new Model
            {
                Name = displayName,
                DefaultMode = ModeType.Import,
                Culture = string.IsNullOrWhiteSpace(culture)
                    ? _settingsService.Settings.DefaultModelCulture
                    : culture
            }
        };

        var model = new OpenModelState
        {
            DisplayName = displayName,
            Format = format,
            IsDirty = true,
            IsNewlyCreated = true,
            TomModel = database
        };

        // Every model gets a default "Development" environment.
        _environmentService.AddEnvironment(model, "Development", EnvironmentService.AutoCreatedEnvironmentId);

        return Task.FromResult(model);
    }

    public async Task<OpenModelState> OpenBimAsync(string filePath)
    {
        _logger.LogInformation("Opening BIM file: {Path}", filePath);

        var jsonContent = await File.ReadAllTextAsync(filePath);

        // The ProcessWorkspace annotation rides on the model in a .bim file;
        // read it before deserialization.
        var processWorkspace = ProcessWorkspaceAnnotation.Read(jsonContent);

        // Repair a missing or truncated database name.
        jsonContent = BimDatabaseName.Ensure(jsonContent, ModelPathDisplay.NameFor(filePath), out _);

        var database = Microsoft.AnalysisServices.Tabular.JsonSerializer.DeserializeDatabase(jsonContent);

        var model = new OpenModelState
        {
            DisplayName = ModelIdentity.Resolve(database),
            Format = ModelFormat.Bim,
            IsDirty = false,
            IsNewlyCreated = false,
            TomModel = database,
            FilePath = filePath,
            ProcessWorkspace = processWorkspace,
        };

        model.Environments = await ModelEnvironmentUpgrader.UpgradeAsync(
            processWorkspace, _environmentService, _logger);
        // Reconciliation runs after the upgrade, because it works on the upgraded environment
        // list.
        var reconciled = ReconcileDevelopmentEnvironment(model.Environments, ModelPathDisplay.NameFor(filePath));

        _logger.LogInformation(
            "Opened BIM: {Model}, Backfill={Backfill}, Reconciled={Reconciled}",
            model.DisplayName,
            new { model.Environments.Created, model.Environments.Skipped, model.Environments.AlreadyPaired, model.Environments.SchemaVersion, model.Environments.Migrated },
            reconciled);

        return model;
    }

    /// <summary>
    /// Whether the model's Development environment is in step with its working workspace after the
    /// open's upgrade; when it is not, the save fills it.
    /// </summary>
    private bool ReconcileDevelopmentEnvironment(EnvironmentUpgradeReport environments, string modelName)
    {
        var reconciled = environments.AlreadyPaired > 0 || environments.Created > 0;
        if (!reconciled)
            _logger.LogInformation("Development environment of {Model} is filled at the next save", modelName);
        return reconciled;
    }

    /// <summary>
    /// Best-effort read of <c>.platform</c>'s <c>metadata.displayName</c>,
    /// trimmed, or null if absent/unreadable. Looks in
    /// <paramref name="folderPath"/> itself first and, when that is a
    /// <c>definition</c> folder, in its parent. Never throws — a
    /// missing/garbled file just leaves the caller to fall back.
    /// </summary>
    private string? TryReadPlatformDisplayName(string folderPath)
    {
        try
        {
            // For …/Model.SemanticModel/definition/ the parent is the
            // *.SemanticModel project folder that holds .platform.
            var platformPath = System.IO.Path.Combine(folderPath, ".platform");
            // The parent is tried only when .platform is not in the folder itself and the folder
            // is named "definition" in any case; a trailing separator is trimmed first, otherwise
            // GetFileName would return an empty string.
            if (!File.Exists(platformPath)
                && System.IO.Path.GetFileName(folderPath.TrimEnd(
                    System.IO.Path.DirectorySeparatorChar,
                    System.IO.Path.AltDirectorySeparatorChar))
                    .Equals("definition", StringComparison.OrdinalIgnoreCase))
            {
                var projectDir = System.IO.Path.GetDirectoryName(
                    folderPath.TrimEnd(
                        System.IO.Path.DirectorySeparatorChar,
                        System.IO.Path.AltDirectorySeparatorChar));
                if (projectDir is not null)
                {
                    platformPath = System.IO.Path.Combine(projectDir, ".platform");
                }
            }

            if (!File.Exists(platformPath))
            {
                return null;
            }

            using var doc = JsonDocument.Parse(File.ReadAllText(platformPath));
            if (doc.RootElement.TryGetProperty("metadata", out var metadata)
                && metadata.TryGetProperty("displayName", out var displayNameProp)
                && displayNameProp.ValueKind == JsonValueKind.String)
            {
                var name = displayNameProp.GetString();
                // A whitespace-only display name counts as absent, so the caller falls back just
                // as if the file were missing.
                return string.IsNullOrWhiteSpace(name) ? null : name.Trim();
            }

            return null;
        }
        catch (Exception ex)
        {
            // Surface the failure to the debug log and still fall back.
            _debugLog?.LogError("ModelService",
                $"Could not read .platform displayName for {folderPath} — falling back to the stored/folder name", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Saves the model to its path, backfilling every environment's ids first;
    /// see <see cref="ModelEnvironmentUpgrader.BackfillAzureIdsForSaveAsync"/>.
    /// </summary>
    public async Task SaveAsync(OpenModelState model)
    {
        if (model.TomModel == null)
        {
            throw new InvalidOperationException("Model has no TOM database object.");
        }

        _logger.LogInformation("Saving model: {DisplayName} to {Path}", model.DisplayName, model.FilePath);

        await ModelEnvironmentUpgrader.BackfillAzureIdsForSaveAsync(
            model.TomModel, model.DisplayName, model.Environments, _environmentService, _logger);

        // FilePath is assumed set; a newly created model with no path reaches the writer with
        // null.
        await WriteDatabaseToPathAsync(model.TomModel, model.FilePath!, model.Format);
    }

    public async Task SaveAsAsync(OpenModelState model, string path, ModelFormat format)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        if (model.TomModel == null)
        {
            throw new InvalidOperationException("Model has no TOM database object.");
        }

        _logger.LogInformation("Saving model as: {DisplayName} to {Path} as {Format}",
            model.DisplayName, path, format);

        // Snapshot identity and mutate first, then save under a try/catch that
        // restores it on any exception, so a retry doesn't target the failed path.
        var previousPath = model.FilePath;
        // All four identity fields are captured before any is changed, because the catch below
        // must put back every one of them together.
        var previousSerializationPath = model.SerializationPath;
        var previousFormat = model.Format;
        var previousDisplayName = model.DisplayName;

        model.FilePath = path;
        model.SerializationPath = null;
        model.Format = format;

        // Re-derive the display name from the new target.
        var modelName = Path.GetFileNameWithoutExtension(path);
        // For a .bim named "Model" the display name comes from the parent folder, e.g.
        // C:\x\Sales\Model.bim gives "Sales"; D:\m\Orders.bim gives "Orders". For a folder target
        // the last path segment is used, e.g. C:\x\Sales\ gives "Sales".
        model.DisplayName = format == ModelFormat.Bim
            ? (modelName.Equals("Model", StringComparison.OrdinalIgnoreCase)
                ? Path.GetFileName(Path.GetDirectoryName(path)?.TrimEnd(Path.DirectorySeparatorChar) ?? modelName)
                : modelName)
            : Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));

        try
        {
            await SaveModelAsync(model);
        }
        catch
        {
            model.FilePath = previousPath;
            model.SerializationPath = previousSerializationPath;
            model.Format = previousFormat;
            model.DisplayName = previousDisplayName;
            throw;
        }

        // The recent-path list and settings are touched only after a successful save; a failed
        // save rethrows before reaching here.
        _settingsService.AddRecentPath(path);
        await _settingsService.SaveAsync();
    }

    public async Task<OpenModelState> DuplicateAsync(
        OpenModelState source,
        string path,
        ModelFormat format,
        string? newName = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        if (source.TomModel == null)
        {
            throw new InvalidOperationException("Model has no TOM database object.");
        }

        _logger.LogInformation("Duplicating model: {DisplayName} to {Path} as {Format}",
            source.DisplayName, path, format);

        // Stamp the source's ProcessWorkspace onto the model annotations so the copy carries it.
        ProcessWorkspaceAnnotation.Write(source.TomModel.Model, source.ProcessWorkspace);

        await WriteDatabaseToPathAsync(source.TomModel, path, format);

        _settingsService.AddRecentPath(path);
        await _settingsService.SaveAsync();

        // The copy is re-opened from disk instead of reusing the source object, so it gets its own
        // database and environment upgrade.
        var copy = format == ModelFormat.Bim
            ? await OpenBimFileAsync(path)
            : await OpenTmdlFolderAsync(path);

        // With no newName the copy is named from the path: D:\m\Copy.bim gives "Copy",
        // D:\m\CopyFolder gives "CopyFolder". A trailing separator on a folder path makes
        // GetFileName return an empty string, which skips the rename.
        var renamed = string.IsNullOrWhiteSpace(newName)
            ? (format == ModelFormat.Bim ? Path.GetFileNameWithoutExtension(path) : Path.GetFileName(path))
            : newName.Trim();

        if (!string.IsNullOrWhiteSpace(renamed))
        {
            copy.DisplayName = renamed;
            if (copy.TomModel != null)
            {
                copy.TomModel.Name = renamed;
                if (copy.TomModel.Model != null)
                {
                    copy.TomModel.Model.Name = renamed;
                }
                // The rename is saved back to disk so the copy's file matches its in-memory name.
                await SaveModelAsync(copy);
            }
        }

        return copy;
    }

    /// <summary>
    /// Converts an existing semantic model on disk between <c>.bim</c> and the
    /// TMDL folder format. Returns the destination path.
    /// </summary>
    /// <remarks>
    /// Validates the converted output (table count matches) and deletes the
    /// source only on a successful round-trip. <paramref name="displayName"/>
    /// seeds the database <c>name</c> when the source has none.
    /// </remarks>
    public async Task<string> ConvertModelOnDiskAsync(
        string sourcePath,
        ModelFormat sourceFormat,
        string? displayName = null)
    {
        // Conversion always flips the format: Bim becomes Tmdl, anything else becomes Bim.
        var targetFormat = sourceFormat == ModelFormat.Bim ? ModelFormat.Tmdl : ModelFormat.Bim;
        var destination = sourceFormat == ModelFormat.Bim
            ? PathHelper.BimOutputPathFor(sourcePath)   // sibling, extension swapped
            : sourcePath;                               // TMDL → BIM, in place

        // A collision may race a concurrent writer; retry once, bounded.
        const int maxAttempts = 2;
        // Loops until a return or throw; only the no-replace publish collision path continues, and
        // only while attempt is below maxAttempts, so at most two passes run.
        for (var attempt = 1; ; attempt++)
        {
            // Re-derived every attempt: the retry mutates sourcePath below.
            var sourceInFlight = sourcePath + PathHelper.ConvertInFlightSuffix;
            var destInFlight = destination + PathHelper.ConvertInFlightSuffix;

            // Sweep in-flight leftovers of earlier runs first.
            DeleteConvertInFlight(sourceInFlight);
            DeleteConvertInFlight(destInFlight);

            Database database;
            if (sourceFormat == ModelFormat.Bim)
            {
                var json = await File.ReadAllTextAsync(sourcePath);
                // ProcessWorkspace rides the model annotation in .bim; capture
                // it before deserialization.
                var processWorkspace = ProcessWorkspaceAnnotation.Read(json);
                bool databaseNameWasMissing;
                json = BimDatabaseName.Ensure(json, ModelPathDisplay.NameFor(sourcePath), out databaseNameWasMissing);
                // A name-less source gets the caller's display name, if any.
                if (databaseNameWasMissing && !string.IsNullOrWhiteSpace(displayName))
                {
                    json = BimDatabaseName.Set(json, displayName);
                    _logger.LogInformation("Seeded database name '{Name}' for the .bim → .tmdl convert of {Path}", displayName, sourcePath);
                }
                database = Microsoft.AnalysisServices.Tabular.JsonSerializer.DeserializeDatabase(json);
                database.ProcessWorkspace(processWorkspace);   // no-op on null
            }
            else
            {
                // Composite models can't round-trip to .bim; refuse before a
                // broken .bim is written.
                if (DatabaseIsComposite(TmdlSerializer.DeserializeDatabaseFromFolder(sourcePath)))
                {
                    throw new NotSupportedException(
                        "Converting a Composite-mode TMDL folder to .bim is not supported — " +
                        "composite models require PBI Desktop's live engine state and " +
                        "the round-trip loses the compatibilityMode marker. " +
                        "Open the folder in PBI Desktop and Save As .bim.");
                }
                // The .bim serializer can't represent DAX UDFs; refuse with an
                // actionable message rather than a raw serializer stack trace.
                if (DatabaseDeclaresDaxUdfs(TmdlSerializer.DeserializeDatabaseFromFolder(sourcePath)))
                {
                    throw new NotSupportedException(
                        "Converting a TMDL folder that declares DAX UDFs/UDF-parameters to .bim is not " +
                        "supported — the .bim serializer cannot represent those entities (they are what " +
                        "canonical TMDL is for in the first place). The folder is already ready to ship as-is.");
                }
                database = TmdlSerializer.DeserializeDatabaseFromFolder(sourcePath);
            }

            // Fill missing lineage tags before the name stamp below.
            AldaNo.Core.Helpers.LineageTagFiller.FillMissing(database.Model);

            // For a .bim source the name falls back to the path-derived name; for a TMDL source it
            // falls back to the caller's displayName, which may be null.
            BimDatabaseName.EnsureOn(
                database,
                sourceFormat == ModelFormat.Bim
                    ? ModelPathDisplay.NameFor(sourcePath)
                    : displayName);

            // Captured before the write and dispose; a null Model gives -1, and validation then
            // expects -1 back, so a model-less source still passes only if the output is
            // model-less too.
            var sourceTables = database.Model?.Tables.Count ?? -1;

            await WriteDatabaseToPathAsync(database, destInFlight, targetFormat);
            // The database is disposed right after writing, so nothing later in this pass may
            // touch it; validation reloads from disk instead.
            database.Dispose();

            try
            {
                ValidateOnDisk(destInFlight, targetFormat, sourceTables);
            }
            catch (InvalidOperationException ex)
            {
                // Output tables != input tables: discard the in-flight output.
                if (!ReferenceEquals(destInFlight, destination)) DeleteConvertInFlight(destInFlight);
                if (!ReferenceEquals(sourceInFlight, sourcePath)) DeleteConvertInFlight(sourceInFlight);
                throw;
            }

            // Commit: destination first, then the source is removed.
            // A destination separate from the source is published without replacing; an in-place
            // destination takes the File.Move branch.
            if (!string.Equals(destination, sourcePath, StringComparison.Ordinal))
            {
                // A destination that appeared meanwhile must not be clobbered:
                // retry once from the latest state, then surface the race.
                if (!await AtomicFile.TryPublishNoReplaceAsync(destInFlight, destination, default))
                {
                    if (attempt < maxAttempts)
                    {
                        // Re-probe from the latest folder state, then retry.
                        sourceFormat = PathHelper.DetectFormat(sourcePath);
                        sourcePath = PathHelper.ConvertSource(sourcePath)
                            ?? throw new InvalidOperationException(
                                $"Source model vanished during a collision race: {sourcePath}");
                        destination = sourceFormat == ModelFormat.Bim
                            ? PathHelper.BimOutputPathFor(sourcePath)
                            : sourcePath;
                        // The expected table count is refreshed from the re-probed source, so the
                        // next validation compares against the latest state rather than the first
                        // read.
                        sourceTables = (await ReadProbeAsync(sourcePath, sourceFormat)).TableCount;
                        continue;
                    }
                    DeleteConvertInFlight(destInFlight);
                    throw new InvalidOperationException(
                        $"Destination '{destination}' appeared while {sourcePath} was converting — refusing to clobber. " +
                        "PBI Desktop may have refreshed the .pbip while this ran (it edits the folder's sibling .pbip " +
                        "file): close PBI Desktop and rerun the convert, or rename one of the two intentionally-paired models.");
                }
            }
            else
            {
                // In place: the source folder makes way for the converted file, which takes its path;
                // should the move fail, the checked file stays at its in-flight path.
                Directory.Delete(sourcePath, recursive: true);
                File.Move(destInFlight, destination, overwrite: true);
                return destination;
            }

            // The source is removed only after validation passed and the destination was published;
            // any throw above leaves the source file in place.
            File.Delete(sourcePath);
            return destination;
        }
    }

    private static Database LoadDatabaseFromDisk(string path, ModelFormat format)
    {
        if (format == ModelFormat.Bim)
        {
            // Same name contract as OpenBimAsync: a name-less .bim gets one
            // from its path before deserialization.
            var json = File.ReadAllText(path);
            // The PowerBI compatibility mode is passed explicitly so validation reads the output
            // the same way for every .bim.
            return Microsoft.AnalysisServices.Tabular.JsonSerializer.DeserializeDatabase(
                BimDatabaseName.Ensure(json, ModelPathDisplay.NameFor(path), out _),
                null,
                CompatibilityMode.PowerBI);
        }

        return TmdlSerializer.DeserializeDatabaseFromFolder(path);
    }

    private static void ValidateOnDisk(string path, ModelFormat format, int expectedTables)
    {
        var database = LoadDatabaseFromDisk(path, format);
        try
        {
            var tables = database.Model?.Tables.Count ?? -1;
            // Any mismatch, including -1 for a missing model against a real count, aborts with
            // InvalidOperationException, which the caller catches to clean up.
            if (tables != expectedTables)
            {
                throw new InvalidOperationException(
                    $"Converted model has {tables} table(s) but the original had {expectedTables} — conversion aborted.");
            }
        }
        finally
        {
            database.Dispose();
        }
    }

    /// <summary>
    /// Deletes every *.tmdl file under the folder, then removes the
    /// directories left empty, deepest first. Other files are not touched.
    /// </summary>
    private static void DeleteTmdlArtifacts(string folder)
    {
        foreach (var file in Directory.GetFiles(folder, "*.tmdl", SearchOption.AllDirectories))
        {
            File.Delete(file);
        }

        // Ordering by path length descending visits children before parents, so a parent emptied
        // by deleting its children is removed in the same pass.
        foreach (var directory in Directory.GetDirectories(folder, "*", SearchOption.AllDirectories)
                     .OrderByDescending(dir => dir.Length))
        {
            if (!Directory.EnumerateFileSystemEntries(directory).Any())
            {
                Directory.Delete(directory);
            }
        }
    }

    /// <summary>
    /// Fills missing lineage tags before a save; Analysis Services models are left as they are.
    /// </summary>
    internal static int FillLineageTagsForSave(Database database)
    {
        // Analysis Services mode databases return 0 and keep their tags untouched; every other
        // mode gets missing tags filled.
        if (database.CompatibilityMode == CompatibilityMode.AnalysisServices)
        {
            return 0;
        }

        return LineageTagFiller.FillMissing(database.Model);
    }

    private static async Task WriteDatabaseToPathAsync(Database database, string path, ModelFormat format)
    {
        // Lineage tags are filled and a name is ensured on every write, so saves, duplicates and
        // conversions all mutate the in-memory database before serializing.
        FillLineageTagsForSave(database);
        BimDatabaseName.EnsureOn(database, ModelPathDisplay.NameFor(path));

        if (format == ModelFormat.Bim)
        {
            var directory = Path.GetDirectoryName(path);
            // A bare file name has an empty directory part, so nothing is created and the write
            // goes to the working directory.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var json = Microsoft.AnalysisServices.Tabular.JsonSerializer.SerializeDatabase(
                database,
                new SerializeOptions { SplitMultilineStrings = true });
            await AtomicFile.WriteAllTextAsync(path, json, default);
        }
        else
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            // Existing files in the folder are not removed here; the serializer writes into
            // whatever is already there.
            TmdlSerializer.SerializeDatabaseToFolder(database, path);
        }
    }

    public IEnumerable<string> DiscoverModelsInFolder(string rootFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootFolder);

        if (!Directory.Exists(rootFolder))
        {
            yield break;
        }

        _logger.LogInformation("Discovering models in folder: {Path}", rootFolder);

        // Every .bim is yielded, including several in one folder; only TMDL folders are
        // de-duplicated.
        foreach (var bimFile in Directory.EnumerateFiles(rootFolder, "*.bim", SearchOption.AllDirectories))
        {
            _logger.LogDebug("Found BIM file: {Path}", bimFile);
            yield return bimFile;
        }

        // Use a set to track unique parent folders with semantic model markers
        var seenFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        
        var markers = new[]
        {
            "model.tmdl",    // TMDL format
            "database.tmdl"  // TMDL format
        };

        foreach (var marker in markers)
        {
            foreach (var filePath in Directory.EnumerateFiles(rootFolder, marker, SearchOption.AllDirectories))
            {
                var modelFolder = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(modelFolder) && seenFolders.Add(modelFolder))
                {
                    _logger.LogDebug("Found TMDL folder: {Path}", modelFolder);
                    yield return modelFolder;
                }
            }
        }
    }

    /// <summary>
    /// Serializes a TOM object to TMDL format.
    /// </summary>
    public string SerializeObjectToTmdl(object tomObject)
    {
        ArgumentNullException.ThrowIfNull(tomObject);

        return tomObject switch
        {
            Measure measure => SerializeMeasureToTmdl(measure),
            Column column => SerializeColumnToTmdl(column),
            Table table => SerializeTableToTmdl(table),
            Hierarchy hierarchy => SerializeHierarchyToTmdl(hierarchy),
            Partition partition => SerializePartitionToTmdl(partition),
            _ => throw new NotSupportedException($"Serialization not supported for type: {tomObject.GetType().Name}")
        };
    }

    /// <summary>
    /// Serializes a <see cref="Table"/> to TMDL using the official
    /// <c>Microsoft.AnalysisServices.Tabular.TmdlSerializer.SerializeObject</c>,
    /// falling back to the custom serializer if that fails.
    /// </summary>
    /// <remarks>
    /// Returns LF-normalized output.
    /// </remarks>
    public string SerializeTableToOfficialTmdl(Table table)
    {
        ArgumentNullException.ThrowIfNull(table);

        try
        {
            var tmdl = TmdlSerializer.SerializeObject(table, false);
            // CRLF is replaced first, then lone CR, so "a\r\nb\rc" becomes "a\nb\nc" without
            // doubled breaks.
            return tmdl.Replace("\r\n", "\n").Replace("\r", "\n");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                "SerializeTableToOfficialTmdl: official serializer failed, falling back to custom: {Error}",
                ex.Message);
            // The fallback uses Environment.NewLine, so on Windows its output is not LF-normalized
            // like the official path.
            return SerializeTableToTmdl(table);
        }
    }

    private static string SerializeMeasureToTmdl(Measure measure)
    {
        var lines = new List<string>();
        lines.Add($"measure '{measure.Name}' =");
        if (!string.IsNullOrEmpty(measure.Expression))
        {
            // Expressions are split on LF only, and TrimEnd strips any trailing CR, so CRLF text
            // yields the same lines.
            foreach (var line in measure.Expression.Split('\n'))
            {
                lines.Add($"\t{line.TrimEnd()}");
            }
        }
        if (!string.IsNullOrEmpty(measure.FormatString))
            lines.Add($"\tformatString: {measure.FormatString}");
        if (!string.IsNullOrEmpty(measure.DisplayFolder))
            lines.Add($"\tdisplayFolder: '{measure.DisplayFolder}'");
        if (!string.IsNullOrEmpty(measure.Description))
            lines.Add($"\tdescription: '''{measure.Description}'''");
        if (measure.IsHidden)
            lines.Add($"\tisHidden: true");
        if (!string.IsNullOrEmpty(measure.LineageTag))
            lines.Add($"\tlineageTag: {measure.LineageTag}");

        return string.Join(Environment.NewLine, lines);
    }

    private static string SerializeColumnToTmdl(Column column)
    {
        var lines = new List<string>();

        if (column is CalculatedColumn calcCol)
        {
            lines.Add($"column '{column.Name}' =");
            if (!string.IsNullOrEmpty(calcCol.Expression))
            {
                foreach (var line in calcCol.Expression.Split('\n'))
                {
                    lines.Add($"\t{line.TrimEnd()}");
                }
            }
        }
        else
        {
            lines.Add($"column '{column.Name}'");
        }

        lines.Add($"\tdataType: {column.DataType}");
        if (!string.IsNullOrEmpty(column.FormatString))
            lines.Add($"\tformatString: {column.FormatString}");
        if (!string.IsNullOrEmpty(column.DisplayFolder))
            lines.Add($"\tdisplayFolder: '{column.DisplayFolder}'");
        if (!string.IsNullOrEmpty(column.Description))
            lines.Add($"\tdescription: '''{column.Description}'''");
        if (column.IsHidden)
            lines.Add($"\tisHidden: true");
        if (column.SummarizeBy != AggregateFunction.Default)
            lines.Add($"\tsummarizeBy: {column.SummarizeBy}");
        if (column.IsKey)
            lines.Add($"\tisKey");
        if (!string.IsNullOrEmpty(column.LineageTag))
            lines.Add($"\tlineageTag: {column.LineageTag}");
        if (column is DataColumn dataCol && !string.IsNullOrEmpty(dataCol.SourceColumn))
            lines.Add($"\tsourceColumn: {dataCol.SourceColumn}");

        return string.Join(Environment.NewLine, lines);
    }

    private static string SerializeTableToTmdl(Table table)
    {
        var parts = new List<string>
        {
            $"table '{table.Name}'",
        };
        if (!string.IsNullOrEmpty(table.Description))
            parts.Add($"\tdescription: '''{table.Description}'''");
        if (table.IsHidden)
            parts.Add($"\tisHidden: true");
        if (!string.IsNullOrEmpty(table.LineageTag))
            parts.Add($"\tlineageTag: {table.LineageTag}");

        // Child order: columns → measures → hierarchies → partitions.
        // Each child follows an empty line and is indented one tab.
        foreach (var column in table.Columns)
        {
            // The row-number column is skipped in this rendering.
            if (column.Type == ColumnType.RowNumber)
                continue;

            parts.Add("");
            // Each inner newline gets a tab appended, so every line of the child block is indented
            // one extra level, not just the first.
            parts.Add($"\t{SerializeColumnToTmdl(column).Replace(Environment.NewLine, Environment.NewLine + "\t")}");
        }

        foreach (var measure in table.Measures)
        {
            parts.Add("");
            parts.Add($"\t{SerializeMeasureToTmdl(measure).Replace(Environment.NewLine, Environment.NewLine + "\t")}");
        }

        foreach (var hierarchy in table.Hierarchies)
        {
            parts.Add("");
            parts.Add($"\t{SerializeHierarchyToTmdl(hierarchy).Replace(Environment.NewLine, Environment.NewLine + "\t")}");
        }

        foreach (var partition in table.Partitions)
        {
            parts.Add("");
            parts.Add($"\t{SerializePartitionToTmdl(partition).Replace(Environment.NewLine, Environment.NewLine + "\t")}");
        }

        return string.Join(Environment.NewLine, parts);
    }

    private static string SerializePartitionToTmdl(Partition partition)
    {
        var lines = new List<string>
        {
            $"partition '{partition.Name}'",
        };
        // Import partitions omit the mode line; any other mode is written.
        if (partition.Mode != ModeType.Import)
            lines.Add($"\tmode: {partition.Mode}");

        // source is a block with its type and, per type, the expression or query.
        switch (partition.Source)
        {
            case MPartitionSource m:
                lines.Add("\tsource");
                lines.Add("\t\ttype: m");
                if (!string.IsNullOrEmpty(m.Expression))
                {
                    lines.Add("\t\texpression =");
                    foreach (var line in m.Expression.Split('\n'))
                        lines.Add($"\t\t\t{line.TrimEnd()}");
                }
                break;
            case QueryPartitionSource q:
                lines.Add("\tsource");
                lines.Add("\t\ttype: query");
                if (!string.IsNullOrEmpty(q.Query))
                    lines.Add($"\t\tquery: '{q.Query}'");
                break;
            case CalculatedPartitionSource c:
                lines.Add("\tsource");
                lines.Add("\t\ttype: calculated");
                if (!string.IsNullOrEmpty(c.Expression))
                    lines.Add($"\t\texpression: {c.Expression}");
                break;
            case EntityPartitionSource e:
                lines.Add("\tsource");
                lines.Add("\t\ttype: entity");
                lines.Add($"\t\tentityName: '{e.EntityName}'");
                if (!string.IsNullOrEmpty(e.SchemaName))
                    lines.Add($"\t\tschemaName: '{e.SchemaName}'");
                if (e.ExpressionSource is not null)
                    lines.Add($"\t\texpressionSource: '{e.ExpressionSource.Name}'");
                break;
        }

        return string.Join(Environment.NewLine, lines);
    }

    private static string SerializeHierarchyToTmdl(Hierarchy hierarchy)
    {
        var lines = new List<string>
        {
            $"hierarchy '{hierarchy.Name}'",
        };
        if (!string.IsNullOrEmpty(hierarchy.Description))
            lines.Add($"\tdescription: '''{hierarchy.Description}'''");

        // Each level is its own `level '<LevelName>'` block.
        foreach (var level in hierarchy.Levels)
        {
            lines.Add($"\tlevel '{level.Name}'");
            // Level identifies its underlying column via `column: '<Column>'`
            lines.Add($"\t\tcolumn: '{level.Column?.Name}'");
        }

        return string.Join(Environment.NewLine, lines);
    }
}
