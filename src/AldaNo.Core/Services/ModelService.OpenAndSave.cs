using Microsoft.AnalysisServices.Tabular;
using Microsoft.AnalysisServices.Tabular.Serialization;
using Microsoft.AnalysisServices.Tabular.Tmdl;
using Microsoft.Extensions.Logging;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

public partial class ModelService : IModelService
{
    public async Task<string> ConvertFormatAsync(string sourcePath, ModelFormat sourceFormat, string? displayName = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);

        // a .bim converts into its own folder; a TMDL folder receives the .bim itself
        var modelDirectory = sourceFormat == ModelFormat.Bim
            ? Path.GetDirectoryName(sourcePath) ?? throw new InvalidOperationException($"Cannot resolve folder for '{sourcePath}'.")
            : sourcePath;
        var targetFormat = sourceFormat == ModelFormat.Bim ? ModelFormat.Tmdl : ModelFormat.Bim;

        using var database = LoadDatabaseFromDisk(sourcePath, sourceFormat);
        if (!string.IsNullOrWhiteSpace(displayName))
        {
            database.Name = displayName.Trim();
        }

        // The table count is taken before writing and passed to the on-disk check as the expected
        // value for the reloaded copy.
        var tableCount = database.Model?.Tables.Count ?? 0;

        // Converting to TMDL writes the folder beside the .bim first and deletes the source only
        // after the written copy validates. If validation fails, only the TMDL output is removed,
        // so the .bim stays as the one intact copy.
        if (targetFormat == ModelFormat.Tmdl)
        {
            await WriteDatabaseToPathAsync(database, modelDirectory, ModelFormat.Tmdl);
            try
            {
                ValidateOnDisk(modelDirectory, ModelFormat.Tmdl, tableCount);
            }
            catch
            {
                DeleteTmdlArtifacts(modelDirectory);
                throw;
            }

            File.Delete(sourcePath);
            _logger.LogInformation("Converted '{Path}' from BIM to TMDL", sourcePath);
            return modelDirectory;
        }

        // Converting TMDL to BIM always writes a file named Model.bim inside the TMDL folder,
        // replacing any file of that name already there. The TMDL files are removed only after
        // that file validates.
        var bimFilePath = Path.Combine(modelDirectory, "Model.bim");
        await WriteDatabaseToPathAsync(database, bimFilePath, ModelFormat.Bim);
        try
        {
            ValidateOnDisk(bimFilePath, ModelFormat.Bim, tableCount);
        }
        catch
        {
            if (File.Exists(bimFilePath))
            {
                File.Delete(bimFilePath);
            }
            throw;
        }

        DeleteTmdlArtifacts(modelDirectory);
        _logger.LogInformation("Converted '{Path}' from TMDL to BIM", sourcePath);
        return bimFilePath;
    }

    // IModelService opens and saves through the fuller of each pair; the older OpenBimAsync/SaveAsync stay.
    Task<OpenModelState> IModelService.OpenBimAsync(string filePath) => OpenBimFileAsync(filePath);
    Task IModelService.SaveAsync(OpenModelState model) => SaveModelAsync(model);
    // Converting on disk is the same job under two names; ConvertFormatAsync does what the convert prompt
    // describes in the project's model-folder layout, while ConvertModelOnDiskAsync (which stays) moves a TMDL
    // folder's .bim onto the folder's own path.
    Task<string> IModelService.ConvertModelOnDiskAsync(string sourcePath, ModelFormat sourceFormat, string? displayName) =>
        ConvertFormatAsync(sourcePath, sourceFormat, displayName);

    public async Task<OpenModelState> OpenBimFileAsync(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        _logger.LogInformation("Opening BIM file: {Path}", filePath);

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException($"BIM file not found: {filePath}");
        }

        var json = await File.ReadAllTextAsync(filePath);
        // Pre-2016 XML-format .bim (SSAS 2012/2014) is not the JSON metadata model
        // this app parses; surface a clear error instead of a cryptic parser exception.
        if (CompatibilityLevelGate.IsLegacyXmlBim(json))
        {
            _debugLog?.LogError("ModelService", $"Refused pre-1200 XML-format .bim: {filePath}");
            throw new InvalidOperationException("This .bim file is in the pre-2016 XML format (compatibility level 1103 or older — SSAS 2012/2014), which predates the modern tabular metadata model. Upgrade the model to compatibility level 1200 or higher in Visual Studio (SSDT) first, then open it here.");
        }
        // The name check runs on the raw JSON before deserialization. A name assigned here sets
        // databaseNameAssigned, and that alone makes the opened model dirty.
        json = BimDatabaseName.Ensure(json, ModelPathDisplay.NameFor(filePath), out var databaseNameAssigned, _debugLog);
        if (databaseNameAssigned) _debugLog?.Log("ModelService", $"The file has no database name — using '{ModelPathDisplay.NameFor(filePath)}' — {filePath}");

        // The TOM compatibility mode the database is loaded in.
        var loadMode = TomCompatibilityMode.Resolve(_settingsService.Settings, filePath);
        Database tomDatabase;
        try
        {
            tomDatabase = JsonSerializer.DeserializeDatabase(json, compatibilityMode: loadMode)!;
        }
        catch (Exception exception) when (loadMode == Microsoft.AnalysisServices.CompatibilityMode.AnalysisServices)
        {
            // The strict Analysis Services load failed: retry in Power BI mode to
            // tell whether the model only violates the stricter contract. If it
            // loads there, the strict-mode error is surfaced as such.
            Database? probe = null;
            try
            {
                probe = JsonSerializer.DeserializeDatabase(
                    json, compatibilityMode: Microsoft.AnalysisServices.CompatibilityMode.PowerBI);
            }
            catch
            {
                // Fails in Power BI mode too: the original error stands.
            }

            // The probe is used only to classify the failure. The database it loads is never
            // returned, so a model that breaks only the strict contract still fails to open, just
            // with a clearer message.
            if (probe != null)
            {
                // Only the first line of the library message is kept. For example, "X is
                // invalid\nat ..." is reduced to "X is invalid" before it is wrapped.
                var strictMessage = TomCompatibilityMode.StrictModeError(
                    exception.Message.Split('\n', StringSplitOptions.None)[0]);
                _debugLog?.LogError("ModelService", $"Strict AS-mode open failed for {filePath}", strictMessage);
                throw new InvalidOperationException(strictMessage, exception);
            }

            // A bare throw keeps the original strict-mode exception and its stack when the Power
            // BI probe fails as well.
            throw;
        }

        // Cloud data sources without a credential get the interactive-sign-in placeholder.
        var serializationFixups = ModelDataSourceFactory.EnsureCloudCredentials(tomDatabase.Model);
        if (serializationFixups > 0)
            _debugLog?.Log("ModelService", $"Set the OAuth2 credential placeholder on {serializationFixups} cloud data source(s) — {filePath}");

        // the legacy 'General' format string is scrubbed on load
        var formatStringScrubbed = FormatStringHelper.NormalizeGeneralFormatStrings(tomDatabase.Model);
        if (formatStringScrubbed > 0)
            _debugLog?.Log("ModelService", $"Removed legacy 'General' format string from {formatStringScrubbed} object(s) in {filePath}");

        // Broken relationships are removed before lineage tags are filled, so tags are never
        // generated for relationships that are about to be deleted.
        var brokenRelationships = CleanBrokenRelationships(tomDatabase);

        // missing lineage tags are filled unless the model is loaded in Analysis Services mode
        var lineageFixups = loadMode == Microsoft.AnalysisServices.CompatibilityMode.AnalysisServices
            ? 0
            : LineageTagFiller.FillMissing(tomDatabase.Model);
        if (lineageFixups > 0)
            _debugLog?.Log("ModelService", $"Filled a lineage tag on {lineageFixups} object(s) in {filePath}");

        var displayName = ResolveDisplayName(tomDatabase, filePath, isTmdl: false);

        var openModelState = new OpenModelState
        {
            DisplayName = displayName,
            FilePath = filePath,
            Format = ModelFormat.Bim,
            IsDirty = false,
            TomModel = tomDatabase
        };

        openModelState.ProcessWorkspace = ProcessWorkspaceAnnotation.Read(tomDatabase.Model);

        var environments = _environmentService.GetEnvironments(openModelState);
        // A null environment result and an empty profile list are treated the same: both create a
        // default environment and mark the model dirty.
        if (environments == null || environments.Profiles.Count == 0)
        {
            _logger.LogInformation("No environments found, creating default environment");
            await CreateDefaultEnvironmentAsync(openModelState, filePath);
        }

        // The model's lakehouse expressions that no environment knows yet are registered as they read now.
        var oneLakeAdded = _environmentService.AddMissingOneLakeConnections(openModelState).Count > 0;

        // Any repair made during load sets the dirty flag, so the user is prompted to save it.
        // IsDirty starts false and is only ever raised here.
        if (formatStringScrubbed > 0 || environments == null || environments.Profiles.Count == 0 || brokenRelationships.Count > 0 || lineageFixups > 0 || databaseNameAssigned || oneLakeAdded)
        {
            openModelState.IsDirty = true;
        }

        foreach (var removed in brokenRelationships)
        {
            openModelState.LoadWarnings.Add($"Deleted broken relationship {removed.Description} — {removed.Reason}");
        }

        var sameTableWarning = RelationshipRules.SameTableWarning(openModelState.TomModel?.Model);
        if (sameTableWarning != null)
        {
            openModelState.LoadWarnings.Add(sameTableWarning);
        }

        // The recent-path list is updated and saved only after every earlier step has succeeded,
        // so a file that fails to open is never recorded.
        _settingsService.AddRecentPath(filePath);
        await _settingsService.SaveAsync();

        _logger.LogInformation("Successfully opened BIM file: {Path}, Tables: {TableCount}", filePath, tomDatabase.Model?.Tables.Count ?? 0);
        return openModelState;
    }

    public string ResolveDisplayName(Database database, string path, bool isTmdl) =>
        isTmdl
            ? TryReadPlatformDisplayName(path)
              ?? (ModelPathDisplay.IsGenericModelName(database.Name) ? null : database.Name)
              ?? ModelPathDisplay.TmdlFolderDisplayName(path)
            // the project name comes first; fall back to the model name, the database
            // name, then the file name
            : TryGetProjectName(path)
              ?? (ModelPathDisplay.IsGenericModelName(database.Model?.Name) ? null : database.Model?.Name)
              ?? (ModelPathDisplay.IsGenericModelName(database.Name) ? null : database.Name)
              ?? ModelPathDisplay.NameFor(path);

    public async Task<OpenModelState> OpenTmdlFolderAsync(string folderPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folderPath);
        _logger.LogInformation("Opening TMDL folder: {Path}", folderPath);

        if (!Directory.Exists(folderPath))
        {
            throw new DirectoryNotFoundException($"TMDL folder not found: {folderPath}");
        }

        string rootDirectory;
        // The root files are first looked for directly in the folder, then in a "definition"
        // subfolder. If neither place has them, the open fails before any parse is attempted.
        if (File.Exists(Path.Combine(folderPath, "model.tmdl")) || File.Exists(Path.Combine(folderPath, "database.tmdl")))
        {
            rootDirectory = folderPath;
        }
        else if (File.Exists(Path.Combine(folderPath, "definition", "model.tmdl")) || File.Exists(Path.Combine(folderPath, "definition", "database.tmdl")))
        {
            rootDirectory = Path.Combine(folderPath, "definition");
        }
        else
        {
            throw new FileNotFoundException($"No TMDL root file (model.tmdl or database.tmdl) found in folder: {folderPath}");
        }

        Database tomDatabase;
        try
        {
            tomDatabase = TmdlSerializer.DeserializeDatabaseFromFolder(rootDirectory);
        }
        catch (TmdlDeserializationWithReferenceErrorsException withReferenceErrors) when (
            withReferenceErrors.ResolutionErrors.Count > 0 &&
            withReferenceErrors.ResolutionErrors.All(error => error.SourceObject?.Contains("Relationship:") ?? false))
        {
            // Every unresolved reference belongs to a relationship: open without
            // failing on unresolved links; CleanBrokenRelationships then removes
            // those relationships, marks the model dirty and warns the user.
            _debugLog?.LogWarning("ModelService", $"TMDL has unresolvable relationship references — opening tolerantly and removing them: {folderPath}", withReferenceErrors.Message);
            var tolerant = new MetadataDeserializationOptionsBuilder(MetadataSerializationStyle.Tmdl)
                .WithoutErrorOnUnresolvedLinks().GetOptions();
            // The second load ignores unresolved links. CleanBrokenRelationships runs right after
            // it, so the dangling relationships are gone before any other repair or any caller
            // sees the model.
            tomDatabase = TmdlSerializer.DeserializeDatabaseFromFolder(rootDirectory, tolerant);
        }
        var brokenRelationships = CleanBrokenRelationships(tomDatabase);

        // Cloud data sources without a credential get the interactive-sign-in placeholder.
        var serializationFixups = ModelDataSourceFactory.EnsureCloudCredentials(tomDatabase.Model);
        if (serializationFixups > 0)
            _debugLog?.Log("ModelService", $"Set the OAuth2 credential placeholder on {serializationFixups} cloud data source(s) — {folderPath}");


        // the legacy 'General' format string is scrubbed on load
        var formatStringScrubbed = FormatStringHelper.NormalizeGeneralFormatStrings(tomDatabase.Model);
        if (formatStringScrubbed > 0)
            _debugLog?.Log("ModelService", $"Removed legacy 'General' format string from {formatStringScrubbed} object(s) in {folderPath}");

        // missing lineage tags are filled unless the database is in Analysis Services mode
        var lineageFixups = tomDatabase.CompatibilityMode == Microsoft.AnalysisServices.CompatibilityMode.AnalysisServices
            ? 0
            : LineageTagFiller.FillMissing(tomDatabase.Model);
        if (lineageFixups > 0)
            _debugLog?.Log("ModelService", $"Filled a lineage tag on {lineageFixups} object(s) in {folderPath}");

        var displayName = ResolveDisplayName(tomDatabase, folderPath, isTmdl: true);

        var openModelState = new OpenModelState
        {
            DisplayName = displayName,
            FilePath = folderPath,
            SerializationPath = !string.Equals(rootDirectory, folderPath, StringComparison.OrdinalIgnoreCase) ? rootDirectory : null,
            Format = ModelFormat.Tmdl,
            IsDirty = false,
            TomModel = tomDatabase
        };

        openModelState.ProcessWorkspace = ProcessWorkspaceAnnotation.Read(tomDatabase.Model);

        var environments = _environmentService.GetEnvironments(openModelState);
        if (environments == null || environments.Profiles.Count == 0)
        {
            _logger.LogInformation("No environments found, creating default environment");
            await CreateDefaultEnvironmentAsync(openModelState, folderPath);
        }

        // The model's lakehouse expressions that no environment knows yet are registered as they read now.
        var oneLakeAdded = _environmentService.AddMissingOneLakeConnections(openModelState).Count > 0;

        // Unlike the BIM path, a newly assigned database name plays no part here, since the TMDL
        // load never runs the name check.
        if (formatStringScrubbed > 0 || environments == null || environments.Profiles.Count == 0 || brokenRelationships.Count > 0 || lineageFixups > 0 || oneLakeAdded)
        {
            openModelState.IsDirty = true;
        }

        foreach (var removed in brokenRelationships)
        {
            openModelState.LoadWarnings.Add($"Deleted broken relationship {removed.Description} — {removed.Reason}");
        }

        var sameTableWarning = RelationshipRules.SameTableWarning(openModelState.TomModel?.Model);
        if (sameTableWarning != null)
        {
            openModelState.LoadWarnings.Add(sameTableWarning);
        }

        _settingsService.AddRecentPath(folderPath);
        await _settingsService.SaveAsync();

        _logger.LogInformation("Successfully opened TMDL folder: {Path}, Tables: {TableCount}", folderPath, tomDatabase.Model?.Tables.Count ?? 0);
        return openModelState;
    }

    public async Task SaveModelAsync(OpenModelState model)
    {
        ArgumentNullException.ThrowIfNull(model);

        if (string.IsNullOrEmpty(model.FilePath))
        {
            throw new InvalidOperationException("Model has no file path. Use SaveAsAsync instead.");
        }

        if (model.TomModel == null)
        {
            throw new InvalidOperationException("Model has no TOM database object.");
        }

        // serialize to the actual on-disk file for .pbip folders, else the folder itself
        var targetPath = model.SerializationPath ?? model.FilePath;

        // persist the workspace designation on the model
        ProcessWorkspaceAnnotation.Write(model.TomModel.Model, model.ProcessWorkspace);

        // the Q&A linguistic schema is brought up to date before writing; a
        // failure here does not stop the save
        try
        {
            // A projection result of null is allowed and is simply not logged. Any exception is
            // logged and swallowed, so the write that follows still happens.
            var projection = LinguisticSchemaProjector.Project(model.TomModel.Model);
            if (projection is { } qna && (qna.TermsAdded > 0 || qna.TermsRemoved > 0 || qna.EntitiesCreated > 0))
                _debugLog?.Log("ModelService", $"Q&A linguistic schema updated: +{qna.TermsAdded}/-{qna.TermsRemoved} term(s), {qna.EntitiesCreated} new entit{(qna.EntitiesCreated == 1 ? "y" : "ies")} (culture '{qna.CultureName}')");
        }
        catch (Exception exception)
        {
            _debugLog?.LogError("ModelService", $"Linguistic-schema projection failed (model still saved): {exception.Message}", exception.ToString());
        }

        _logger.LogInformation("Saving model: {DisplayName} to {Path} as {Format}", model.DisplayName, targetPath, model.Format);

        await WriteDatabaseToPathAsync(model.TomModel, targetPath, model.Format);

        // The dirty flag is cleared and ModelSaved is raised only after the write finishes; a
        // failed write leaves the model dirty.
        model.IsDirty = false;
        _logger.LogInformation("Successfully saved model: {DisplayName}", model.DisplayName);
        ModelSaved?.Invoke(model);
    }
}
