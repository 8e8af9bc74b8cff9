/*
 * Renames a semantic model by moving the folder that names it and then bringing every stored
 * reference to it up to date. RenameModelAsync checks the new name, works out which folder to
 * move, moves it, and then renames the project file and, for Fabric item folders, updates their
 * metadata and reports. RepointReferencesAsync then updates the open session, manifest, diagram
 * layout, compatibility setting, solution entry and ontology bindings, each in turn.
 * UndoRenameAsync runs the same repointing in reverse and puts report references back, but it
 * moves no folder itself.
 */
using System.IO;
using Microsoft.Extensions.Logging;
using AldaNo.Core.Helpers;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

public class ModelRenameService
{
    private readonly ProjectService            _projects;
    private readonly ModelSessionService       _session;
    private readonly OntologyRenameService     _ontologyRename;
    private readonly ISettingsService          _settings;
    private readonly DebugLogService           _debugLog;

    public ModelRenameService(ProjectService projects, ModelSessionService session,
        OntologyRenameService ontologyRename, ISettingsService settings,
        DebugLogService debugLog)
    {
        _projects       = projects;
        _session        = session;
        _ontologyRename = ontologyRename;
        _settings       = settings;
        _debugLog       = debugLog;
    }

    /// <summary>
    /// Each rejected precondition returns a failed Result with a message, and nothing on disk
    /// changes. Only a failed folder move fails the call after that point; later steps log their
    /// errors and the Result still reports success.
    /// </summary>
    public async Task<Result> RenameModelAsync(string projectFolder, string solutionPath,
        string modelOpenPath, bool isTmdl, string newName)
    {
        newName = (newName ?? "").Trim();

        var validation = ValidateName(newName);
        if (validation is not null) return new Result(false, validation);

        // A TMDL path is itself a folder, and any other path is a file inside the model folder.
        // Trailing separators are trimmed so that GetFileName and GetDirectoryName return the last
        // folder rather than an empty name.
        var parent = isTmdl ? modelOpenPath : Path.GetDirectoryName(modelOpenPath);
        if (string.IsNullOrEmpty(parent = parent?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) || !Directory.Exists(parent))
            return new Result(false, "Could not locate the model's folder on disk.");

        // When the TMDL folder is a definition folder, the folder that carries the model's name is
        // one level up. Only that layout can be a Fabric item, which is judged by the parent
        // folder's name.
        var isDefinitionFolder = isTmdl && ModelPathDisplay.IsDefinitionFolder(parent);
        var modelFolder        = isDefinitionFolder ? Path.GetDirectoryName(parent)! : parent;
        var isFabricItem       = isDefinitionFolder && FabricItemFolder.IsSemanticModelFolder(Path.GetFileName(modelFolder));

        // A model stored at the project root has no folder of its own, so moving that folder would
        // move the whole project.
        if (!string.IsNullOrEmpty(projectFolder) && PathEq(modelFolder, projectFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)))
            return new Result(false, "This model sits at the project root and can't be renamed by folder.");

        var oldFolderName = Path.GetFileName(modelFolder);
        var oldName       = ModelPathDisplay.NameFor(modelOpenPath);
        // In the definition layout the folder name carries the item suffix, so the display name is
        // compared instead. Because the comparison ignores case, a change of case alone is
        // rejected as the same name.
        if (string.Equals(isDefinitionFolder ? oldName : oldFolderName, newName, StringComparison.OrdinalIgnoreCase))
            return new Result(false, $"The model is already named \"{newName}\".");

        var parentDir = Path.GetDirectoryName(modelFolder);
        if (string.IsNullOrEmpty(parentDir))
            return new Result(false, "Could not locate the model's parent folder.");

        // Fabric item folders keep their suffix, so the new name "Sales" becomes the folder
        // "Sales.SemanticModel".
        var newFolderName = isFabricItem ? newName + ".SemanticModel" : newName;
        var newFolder     = Path.Combine(parentDir, newFolderName);
        // A file with the target name would also block Directory.Move, so files are checked as
        // well as folders.
        if (Directory.Exists(newFolder) || File.Exists(newFolder))
            return new Result(false, $"A folder named \"{newFolderName}\" already exists here.");

        try
        {
            Directory.Move(modelFolder, newFolder);
        }
        catch (Exception ex)
        {
            _debugLog.LogError("ModelRename", $"Folder move failed: {ex.Message}", ex.ToString());
            return new Result(false, $"Rename failed: {ex.Message}");
        }

        // These run after the move, so they work against newFolder, and they catch their own
        // failures.
        RenameProjectFileInFolder(newFolder, oldFolderName, newName);
        if (isFabricItem)
            UpdateFabricItemMetadata(parentDir, newFolder, oldFolderName, newFolderName, newName);

        // In the definition layout the inner folder keeps its name under the new folder. A plain
        // TMDL model opens the new folder itself, and a file-based model keeps its file name.
        var newModelPath = isDefinitionFolder
            ? Path.Combine(newFolder, Path.GetFileName(parent))
            : isTmdl ? newFolder : Path.Combine(newFolder, Path.GetFileName(modelOpenPath));

        var bindings = await RepointReferencesAsync(projectFolder, solutionPath,
            modelOpenPath, newModelPath, oldFolderName, newFolderName, oldName, newName);

        _debugLog.Log("ModelRename", $"Renamed model '{oldName}' → '{newName}' ({bindings} ontology binding(s) updated)", null, LogLevel.Debug);
        return new Result(true, null, newModelPath, bindings);
    }

    /// <summary>
    /// Each step has its own try block, so one failed update is logged and the rest still run. The
    /// value returned is the count of ontology bindings updated, or 0 when that step throws.
    /// </summary>
    private async Task<int> RepointReferencesAsync(string projectFolder, string solutionPath,
        string fromOpenPath, string toOpenPath, string fromFolderName, string toFolderName,
        string fromName, string toName)
    {
        try { _session.UpdateModelPath(fromOpenPath, toOpenPath, toName); }
        catch (Exception ex) { _debugLog.LogWarning("ModelRename", $"Open-model repoint skipped: {ex.Message}", null); }

        try { await _projects.RenameModelInManifestAsync(projectFolder, fromOpenPath, toOpenPath); }
        catch (Exception ex) { _debugLog.LogError("ModelRename", $"Manifest rename failed: {ex.Message}", ex.ToString()); }

        try { await _projects.MigrateModelLayoutPathAsync(fromOpenPath, toOpenPath); }
        catch (Exception ex) { _debugLog.LogWarning("ModelRename", $"Diagram-layout key migration skipped: {ex.Message}", null); }

        try
        {
            // Settings are saved only when MigratePath reports that an override was moved.
            if (TomCompatibilityMode.MigratePath(_settings.Settings, fromOpenPath, toOpenPath))
            {
                await _settings.SaveAsync();
                _debugLog.Log("ModelRename", $"Moved the compatibility-mode override to {toOpenPath}", null, LogLevel.Debug);
            }
        }
        catch (Exception ex) { _debugLog.LogWarning("ModelRename", $"Compatibility-mode key migration skipped: {ex.Message}", null); }

        try
        {
            if (SolutionModelParser.RewriteModelFolderRename(solutionPath, fromFolderName, toFolderName))
                _debugLog.Log("ModelRename", $"Rewrote solution entry {fromFolderName} → {toFolderName}", null, LogLevel.Debug);
        }
        catch (Exception ex) { _debugLog.LogWarning("ModelRename", $"Solution rewrite skipped: {ex.Message}", null); }

        var bindings = 0;
        try { bindings = await _ontologyRename.HandleModelRenameAsync(projectFolder, fromName, toName); }
        catch (Exception ex) { _debugLog.LogWarning("ModelRename", $"Ontology binding rename skipped: {ex.Message}", null); }

        return bindings;
    }

    /// <summary>
    /// Error is set only on failure, and NewOpenPath and OntologyBindingsUpdated are set only on
    /// success.
    /// </summary>
    public record Result(
        bool    Success,
        string? Error                    = null,
        string? NewOpenPath              = null,
        int     OntologyBindingsUpdated  = 0);

    /// <summary>
    /// The folder names come from NameFolderOf, so they match what RenameModelAsync moved. The
    /// current and original paths are passed to RepointReferencesAsync in swapped order to reverse
    /// each reference update.
    /// </summary>
    public async Task<UndoRenameResult> UndoRenameAsync(string projectFolder, string solutionPath,
        string currentOpenPath, string originalOpenPath, bool isTmdl)
    {
        var currentFolder  = NameFolderOf(currentOpenPath, isTmdl);
        var originalFolder = NameFolderOf(originalOpenPath, isTmdl);
        var currentName    = Path.GetFileName(currentFolder);
        var originalName   = Path.GetFileName(originalFolder);

        var parent    = Path.GetDirectoryName(currentFolder);
        // It stays empty unless report references are actually retargeted.
        var retargeted = Array.Empty<string>() as IReadOnlyList<string>;
        // Reports are pointed back only when both folders sit in the same parent and both are
        // Fabric item folders, the same case in which a rename retargeted them.
        if (!string.IsNullOrEmpty(parent)
            && PathEq(parent, Path.GetDirectoryName(originalFolder) ?? "")
            && FabricItemFolder.IsSemanticModelFolder(currentName)
            && FabricItemFolder.IsSemanticModelFolder(originalName))
        {
            try { retargeted = FabricItemFolder.RetargetReports(parent, currentName, originalName); }
            catch (Exception ex) { _debugLog.LogError("ModelRename", $"Report reference undo failed: {ex.Message}", ex.ToString()); }
        }

        var bindings = await RepointReferencesAsync(projectFolder, solutionPath,
            currentOpenPath, originalOpenPath, currentName, originalName,
            ModelPathDisplay.NameFor(currentOpenPath), ModelPathDisplay.NameFor(originalOpenPath));

        _debugLog.Log("ModelRename", $"Undid rename '{currentName}' → '{originalName}'", null, LogLevel.Debug);
        return new UndoRenameResult(bindings, retargeted);
    }

    public record UndoRenameResult(
        int                     OntologyBindingsUpdated,
        IReadOnlyList<string>   RetargetedReports);

    /// <summary>
    /// Follows the same path resolution as RenameModelAsync: a file's directory, or the TMDL
    /// folder, stepping up one level when that folder is a definition folder.
    /// </summary>
    public static string NameFolderOf(string modelOpenPath, bool isTmdl)
    {
        var path = isTmdl ? modelOpenPath : Path.GetDirectoryName(modelOpenPath) ?? "";
        path = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return isTmdl && ModelPathDisplay.IsDefinitionFolder(path) ? Path.GetDirectoryName(path)! : path;
    }

    /// <summary>
    /// The display name and the report retargeting are wrapped separately, so reports are still
    /// repointed if writing the .platform file fails.
    /// </summary>
    private void UpdateFabricItemMetadata(string parent, string newFolder,
        string oldFolderName, string newFolderName, string newName)
    {
        try
        {
            if (FabricItemFolder.SetDisplayName(newFolder, newName))
                _debugLog.Log("ModelRename", $"Set .platform displayName to '{newName}'", null, LogLevel.Debug);
        }
        catch (Exception ex) { _debugLog.LogError("ModelRename", $".platform update failed: {ex.Message}", ex.ToString()); }

        try
        {
            // Reports in the shared parent folder that refer to the old item folder name are
            // switched to the new one.
            var repointed = FabricItemFolder.RetargetReports(parent, oldFolderName, newFolderName);
            if (repointed.Count > 0)
                _debugLog.Log("ModelRename", $"Pointed {repointed.Count} report(s) at {newFolderName}", null, LogLevel.Debug);
        }
        catch (Exception ex) { _debugLog.LogError("ModelRename", $"Report reference update failed: {ex.Message}", ex.ToString()); }
    }

    /// <summary>
    /// Only a project file named after the old folder is renamed, to newName plus the extension.
    /// Otherwise nothing happens, and failures are only logged.
    /// </summary>
    private void RenameProjectFileInFolder(string folder, string oldFolderName, string newName)
    {
        try
        {
            var oldProj = Path.Combine(folder, oldFolderName + ".smproj");
            if (File.Exists(oldProj))
                File.Move(oldProj, Path.Combine(folder, newName + ".smproj"));
        }
        catch (Exception ex) { _debugLog.LogWarning("ModelRename", $"Project-file rename skipped: {ex.Message}", null); }
    }

    /// <summary>
    /// These characters are rejected on every operating system, not only where the file system
    /// forbids them.
    /// </summary>
    private static readonly char[] PortableInvalidChars = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    /// <summary>
    /// Returns null for a valid name and otherwise a message for the user. Input is trimmed first,
    /// so "  " gives "Enter a name."
    /// </summary>
    public static string? ValidateName(string? name)
    {
        name = name?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(name))
            return "Enter a name.";
        // These two names refer to the current and parent directory and cannot serve as a folder
        // name.
        if (name == "." || name == "..")
            return "That name isn't allowed.";
        if (name.IndexOfAny(PortableInvalidChars) >= 0 || name.Any(char.IsControl))
            return "The name can't contain any of  < > : \" / \\ | ? *";
        return null;
    }

    /// <summary>
    /// Compares ordinally and ignores case, so "C:\Models" equals "c:\models". Separators are not
    /// normalised, which is why callers trim them first.
    /// </summary>
    private static bool PathEq(string a, string b)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
