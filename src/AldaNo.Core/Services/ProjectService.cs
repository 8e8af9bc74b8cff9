/*
 * Keeps a per-user list of projects and each project's saved session, and connects them to the
 * open-model session and to the project file kept inside a project's folder. An index file and one
 * JSON file per project id sit under a projects directory in the config root. The in-memory _index
 * mirrors the index file and is rewritten as a whole after changes, while the folder's project
 * file is read and written through the project-file service. LoadAsync has to run first to fill
 * the index and the active project; RestoreProjectAsync reopens a project's models, and
 * CaptureCurrentState followed by SaveProjectAsync writes them back. Diagram layouts move between
 * open models and the active project through the model session's closing and added events.
 */
using System.Text.Json;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

public class ProjectService
{
    /// <summary>
    /// Shared by the index and the per-project files, so both are written as indented,
    /// human-readable JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly DebugLogService _debugLog;
    private readonly ModelSessionService _modelSession;
    private readonly IModelService _modelService;
    private readonly UIStateService _uiState;
    private readonly GitCredentialsResolver _gitCredentials;
    private readonly ProjectFileService _projectFile;
    /// <summary>
    /// Optional; when null, ReloadActiveProjectAsync reloads only models and skips the ontology
    /// reload.
    /// </summary>
    private readonly OntologySessionService? _ontologySession;
    /// <summary>
    /// Optional; when null, no folder scanning happens: ManifestNeedsPopulateAsync returns false,
    /// PopulateManifestAsync returns early, and new project files get no scanned model or ontology
    /// entries.
    /// </summary>
    private readonly ProjectManifestBuilder? _manifestBuilder;
    /// <summary>
    /// Optional; when null, every tenant refresh, set and clear below is skipped.
    /// </summary>
    private readonly ProjectTenantContext? _tenantContext;
    private readonly string _projectsDir;
    private readonly string _indexPath;

    /// <summary>
    /// Starts empty and is replaced by LoadAsync. SaveIndexAsync serializes this whole object, so
    /// any in-memory change to it reaches disk at the next index save.
    /// </summary>
    private ProjectIndex _index = new();

    public ProjectService(DebugLogService debugLog, ModelSessionService modelSession, IModelService modelService, UIStateService uiState, GitCredentialsResolver gitCredentials, ProjectFileService projectFile, OntologySessionService? ontologySession = null, ProjectManifestBuilder? manifestBuilder = null, string? configRootOverride = null, ProjectTenantContext? tenantContext = null)
    {
        _debugLog = debugLog;
        _modelSession = modelSession;
        _modelService = modelService;
        _uiState = uiState;
        _gitCredentials = gitCredentials;
        _projectFile = projectFile;
        _ontologySession = ontologySession;
        _manifestBuilder = manifestBuilder;
        _tenantContext = tenantContext;

        // A caller-supplied root replaces the platform default; for example, root R gives
        // R/AldaNo/projects/index.json as the index path.
        var configRoot = configRootOverride ?? GetConfigRootPath();
        _projectsDir = Path.Combine(configRoot, "AldaNo", "projects");
        _indexPath = Path.Combine(_projectsDir, "index.json");

        // These handlers run for every model the session closes or adds, including the ones
        // DeleteProjectAsync closes and the ones RestoreProjectAsync adds.
        _modelSession.ModelClosing += OnModelClosing;
        _modelSession.ModelAdded += OnModelAdded;
    }

    private void OnModelClosing(OpenModelState model)
    {
        // Layouts are keyed by file path, so models that have never been saved have nowhere to
        // store one.
        if (ActiveProject is null || string.IsNullOrEmpty(model.FilePath))
            return;
        if (model.DiagramNodePositions.Count == 0)
            return; // never opened the diagram—keep any previously recorded layout

        // This only updates the active project in memory; the layout reaches disk when the project
        // is next saved.
        ActiveProject.ModelLayouts[model.FilePath] = BuildLayout(model);
    }

    private void OnModelAdded(OpenModelState model)
    {
        // Runs for models opened outside a restore, such as a model the user reopens, and gives
        // them the layout the active project remembers for that path.
        if (ActiveProject is null || string.IsNullOrEmpty(model.FilePath))
            return;
        if (model.DiagramNodePositions.Count > 0)
            return; // layout already applied during restore

        if (!ActiveProject.ModelLayouts.TryGetValue(model.FilePath, out var layout))
            return;

        // Entries are copied into the model's existing dictionaries rather than replacing them, so
        // anything the model already holds stays unless the same key is overwritten.
        foreach (var pos in layout.NodePositions)
            model.DiagramNodePositions[pos.Key] = pos.Value;
        foreach (var size in layout.NodeSizes)
            model.DiagramNodeSizes[size.Key] = size.Value;
        model.CanvasState.PanX = layout.PanX;
        model.CanvasState.PanY = layout.PanY;
        // A stored zoom of 0 or below is replaced by 1.0, so the canvas is never drawn at zero or
        // negative scale.
        model.CanvasState.Zoom = layout.Zoom > 0 ? layout.Zoom : 1.0;
    }

    /// <summary>
    /// New dictionaries are built from the model's ones, so later assignments or removals in the
    /// open model do not change the stored layout.
    /// </summary>
    private static ModelDiagramLayout BuildLayout(OpenModelState model) => new()
    {
        NodePositions = new Dictionary<string, Point>(model.DiagramNodePositions),
        NodeSizes = new Dictionary<string, NodeSize>(model.DiagramNodeSizes),
        PanX = model.CanvasState.PanX,
        PanY = model.CanvasState.PanY,
        Zoom = model.CanvasState.Zoom
    };

    /// <summary>
    /// Set by LoadAsync, SetActiveProjectAsync and MigrateFromSessionAsync, and cleared by
    /// DeleteProjectAsync and SaveAndCloseCurrentProjectAsync. It is a separate object from
    /// anything LoadProjectByIdAsync returns.
    /// </summary>
    public ProjectData? ActiveProject { get; private set; }
    /// <summary>
    /// A read-only view of the live list, so it reflects later additions and removals. The entries
    /// themselves can still be changed.
    /// </summary>
    public IReadOnlyList<ProjectIndexEntry> Projects => _index.Projects.AsReadOnly();

    /// <summary>
    /// Raised after changes to the index, to a project file or to the active project.
    /// SaveProjectAsync and SaveAndCloseCurrentProjectAsync do not raise it.
    /// </summary>
    public event Action? ProjectsChanged;

    public async Task LoadAsync()
    {
        try
        {
            // On first run there is nothing to read: the directory is created and the empty index
            // is kept as it is.
            if (!Directory.Exists(_projectsDir))
            {
                Directory.CreateDirectory(_projectsDir);
                _debugLog.Log("ProjectService", "Created projects directory: " + _projectsDir);
                return;
            }

            if (!File.Exists(_indexPath))
            {
                _debugLog.Log("ProjectService", "No project index found — starting fresh");
                return;
            }

            var json = await File.ReadAllTextAsync(_indexPath);
            // A JSON null literal deserializes to null and becomes an empty index; malformed JSON
            // throws into the catch at the end of this method.
            _index = JsonSerializer.Deserialize<ProjectIndex>(json) ?? new ProjectIndex();
            _debugLog.Log("ProjectService", $"Loaded project index: {_index.Projects.Count} project(s)");

            // The index is rewritten only when the backfill or the cleanup below changed it, so a
            // plain load leaves the file untouched.
            var needsSync = false;

            // Load project data for entries missing path info (backward compat)
            var unverifiable = new System.Collections.Generic.HashSet<Guid>();
            // Entries that record neither a folder nor a solution get both paths from their
            // per-project file. If that file is missing or unreadable, the id is remembered so the
            // cleanup spares the entry.
            foreach (var entry in _index.Projects)
            {
                if (entry.FolderPath is null && entry.SolutionPath is null)
                {
                    var project = await LoadProjectDataAsync(entry.Id);
                    if (project is not null)
                    {
                        entry.FolderPath = project.FolderPath;
                        entry.SolutionPath = project.SolutionPath;
                        needsSync = true;
                    }
                    else
                    {
                        unverifiable.Add(entry.Id);
                    }
                }
            }

            // Clean up stale empty projects (no folder AND no solution).
            // Skip entries we couldn't verify (LoadProjectDataAsync failed) so a transient read error doesn't delete user data.
            var empty = _index.Projects.Where(e => !e.HasContent && !unverifiable.Contains(e.Id)).ToList();
            if (empty.Count > 0)
            {
                // Each stale entry has its per-project file deleted before it leaves the index. A
                // failed delete is only logged, and the entry is removed anyway.
                foreach (var entry in empty)
                {
                    try
                    {
                        var emptyPath = GetProjectFilePath(entry.Id);
                        if (File.Exists(emptyPath))
                            File.Delete(emptyPath);
                    }
                    catch (Exception delEx)
                    {
                        _debugLog.LogWarning("ProjectService", $"Could not delete empty project file for {entry.Id}: {delEx.Message}");
                    }
                    // Removing from _index.Projects is allowed here because the loop walks the
                    // separate empty list, not the index itself.
                    _index.Projects.Remove(entry);
                    // Clearing the active id stops the load below from reopening a project that
                    // was just removed.
                    if (_index.ActiveProjectId == entry.Id)
                        _index.ActiveProjectId = null;
                }
                needsSync = true;
                _debugLog.Log("ProjectService", $"Cleaned up {empty.Count} empty project(s)");
            }

            if (needsSync)
                await SaveIndexAsync();

            // ActiveProject can end up null if its file is missing or unreadable;
            // RefreshTenantContextAsync then clears the tenant scope.
            if (_index.ActiveProjectId.HasValue)
            {
                ActiveProject = await LoadProjectDataAsync(_index.ActiveProjectId.Value);
                await RefreshTenantContextAsync(ActiveProject);
                ProjectsChanged?.Invoke();
            }
        }
        catch (Exception ex)
        {
            // Any failure ends here, including one during the backfill, the cleanup or the
            // active-project load. The file is copied aside and the in-memory index becomes empty,
            // while ActiveProject keeps whatever value it already had.
            _debugLog.LogError("ProjectService", "Failed to load project index: " + ex.Message, ex.ToString());
            // The copy has to happen before the reset, because the next SaveIndexAsync writes the
            // empty index over the index file.
            BackupCorruptIndex();
            _index = new ProjectIndex();
        }
    }

    /// <summary>
    /// Keeps a readable copy of a project index that failed to load, so its project list is never silently destroyed.
    /// </summary>
    private void BackupCorruptIndex()
    {
        try
        {
            if (!File.Exists(_indexPath))
                return;

            // A local timestamp to the second gives each failure its own copy; two failures in the
            // same second share a name, and the second copy overwrites the first.
            var backup = _indexPath + ".recovered-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            File.Copy(_indexPath, backup, overwrite: true);
            _debugLog.LogWarning("ProjectService",
                "Project index could not be loaded — the original was preserved at " + backup);
        }
        catch (Exception ex)
        {
            // A failed backup is only logged, so LoadAsync's catch still goes on to reset the
            // index.
            _debugLog.LogError("ProjectService",
                "Could not back up the unreadable project index: " + ex.Message, ex.ToString());
        }
    }

    public async Task<ProjectData> CreateProjectAsync(string name, string? folderPath = null, string? solutionPath = null)
    {
        // If the target folder already has a project.smp, adopt it instead of creating a duplicate
        Guid? fileProjectId = null;
        // If the chosen folder already has a project file, its name and id are adopted instead of
        // starting a new identity.
        if (!string.IsNullOrEmpty(folderPath) && Directory.Exists(folderPath))
        {
            var existingFile = await _projectFile.ReadAsync(folderPath);
            if (existingFile is not null)
            {
                // Name lives in project.smp: prefer the file's name over whatever the dialog sent
                if (!string.IsNullOrWhiteSpace(existingFile.Name))
                    name = existingFile.Name;

                // An empty id in the file counts as no id, so the new ProjectData keeps its own
                // Id.
                if (existingFile.ProjectId != Guid.Empty)
                {
                    fileProjectId = existingFile.ProjectId;
                    // Check if this project ID is already in our index
                    var existing = _index.Projects.FirstOrDefault(e => e.Id == existingFile.ProjectId);
                    // An id that is already indexed and loads returns the existing project as is,
                    // with nothing written and no event raised. If it fails to load, creation
                    // continues under the file's id.
                    if (existing is not null)
                    {
                        var loaded = await LoadProjectDataAsync(existing.Id);
                        if (loaded is not null)
                            return loaded;
                    }
                }
            }
        }

        string? gitRoot = null;
        // The repository search starts at the folder, or else at the solution's directory; for
        // example, solution C:\src\app\app.sln searches from C:\src\app upward.
        var searchDir = folderPath ?? (solutionPath is not null ? Path.GetDirectoryName(solutionPath) : null);
        if (!string.IsNullOrEmpty(searchDir))
            gitRoot = FindGitRoot(searchDir);

        var project = new ProjectData
        {
            Name = name,
            FolderPath = folderPath,
            SolutionPath = solutionPath,
            ManualGitRepoPath = gitRoot
        };
        // Reusing the file's id keys the per-project JSON, the index entry and the folder's
        // project file to the same value.
        if (fileProjectId.HasValue)
            project.Id = fileProjectId.Value;

        // The per-project file is written before the index entry is added. The index entry copies
        // the paths and time from the project.
        await SaveProjectDataAsync(project);

        // New projects sort after all others: existing orders 0, 3 and 1 give 4, and an empty
        // index gives 0.
        var sortOrder = _index.Projects.Count > 0 ? _index.Projects.Max(p => p.SortOrder) + 1 : 0;
        _index.Projects.Add(new ProjectIndexEntry
        {
            Id = project.Id,
            Name = project.Name,
            LastAccessedAt = project.LastAccessedAt,
            SortOrder = sortOrder,
            FolderPath = project.FolderPath,
            SolutionPath = project.SolutionPath
        });
        await SaveIndexAsync();

        // A project file is written only when none exists, so an adopted file keeps its content.
        // The user-file exclusion is ensured in both cases.
        if (!string.IsNullOrEmpty(folderPath) && Directory.Exists(folderPath))
        {
            if (!_projectFile.HasProjectFile(folderPath))
                await _projectFile.WriteAsync(folderPath, BuildNewProjectFile(project));
            _projectFile.EnsureUserFileExcluded(folderPath);
        }

        _debugLog.Log("ProjectService", $"Created project '{name}' ({project.Id})");
        ProjectsChanged?.Invoke();
        return project;
    }

    /// <summary>
    /// True when project.smp has empty collections but there are recognised model/diagram
    /// files on disk — e.g. a brand-new project created before a folder was chosen, where
    /// we can now backfill.
    /// </summary>
    public async Task<bool> ManifestNeedsPopulateAsync(ProjectData project)
    {
        // Without a builder there is nothing to scan with; without a folder or a project file
        // there is nothing to fill.
        if (_manifestBuilder is null || string.IsNullOrEmpty(project.FolderPath))
            return false;
        if (!_projectFile.HasProjectFile(project.FolderPath))
            return false;

        var pf = await _projectFile.ReadAsync(project.FolderPath);
        if (pf is null)
            return false;

        // A scan happens only for a list that is empty. A non-empty list counts as populated even
        // if the disk holds more files than it lists.
        if (pf.Models.Count == 0 && _manifestBuilder.BuildModels(project.FolderPath).Count > 0)
            return true;
        if (pf.Ontologies.Count == 0 && _manifestBuilder.BuildOntologies(project.FolderPath).Count > 0)
            return true;
        return false;
    }

    /// <summary>
    /// Rescans the project folder and writes models/ontologies into project.smp.
    /// Called after a folder/solution is picked or after Home save, since neither
    /// existed when the project was first created.
    /// </summary>
    public async Task PopulateManifestAsync(ProjectData project)
    {
        if (_manifestBuilder is null || string.IsNullOrEmpty(project.FolderPath))
            return;

        var pf = await _projectFile.ReadAsync(project.FolderPath);
        if (pf is null)
            return;

        // Both lists are replaced by a fresh scan, while the file's other fields, read above, are
        // written back unchanged.
        pf.Models = _manifestBuilder.BuildModels(project.FolderPath);
        pf.Ontologies = _manifestBuilder.BuildOntologies(project.FolderPath);
        await _projectFile.WriteAsync(project.FolderPath, pf);

        _debugLog.Log("ProjectService",
            $"Populated manifest for '{project.Name}': {pf.Models.Count} model(s), {pf.Ontologies.Count} ontology(ies)");
        ProjectsChanged?.Invoke();
    }

    public async Task AddModelToManifestAsync(string projectFolder, string modelAbsPath)
    {
        // A null relative path, for example when the folder has no project file, means there is
        // nothing to update.
        var rel = ManifestRel(projectFolder, modelAbsPath);
        if (rel is null)
            return;

        var pf = await _projectFile.ReadAsync(projectFolder);
        // A path already listed, compared case-insensitively, leaves the file untouched and raises
        // no event.
        if (pf is null || pf.Models.Any(m => ManifestPathEq(m.Path, rel)))
            return;

        // The format comes from the extension, so a path ending in .bim or .BIM gives "TMSL" and
        // anything else gives "TMDL". The sort order follows the highest existing one; for
        // example, orders 0 and 2 give 3.
        pf.Models.Add(new ProjectFileModel
        {
            Path = rel,
            Format = rel.EndsWith(".bim", StringComparison.OrdinalIgnoreCase) ? "TMSL" : "TMDL",
            SortOrder = pf.Models.Count == 0 ? 0 : pf.Models.Max(m => m.SortOrder) + 1
        });
        await _projectFile.WriteAsync(projectFolder, pf);
        _debugLog.Log("ProjectService", $"Added model '{rel}' to manifest");
        ProjectsChanged?.Invoke();
    }

    public async Task RenameModelInManifestAsync(string projectFolder, string oldModelAbsPath, string newModelAbsPath)
    {
        var oldRel = ManifestRel(projectFolder, oldModelAbsPath);
        var newRel = ManifestRel(projectFolder, newModelAbsPath);
        if (oldRel is null || newRel is null)
            return;

        var pf = await _projectFile.ReadAsync(projectFolder);
        // Only the first matching entry is repointed, and its format is kept;
        // ConvertModelInManifestAsync is the variant that also recomputes the format.
        var entry = pf?.Models.FirstOrDefault(m => ManifestPathEq(m.Path, oldRel));
        if (pf is null || entry is null)
            return;
        entry.Path = newRel;
        await _projectFile.WriteAsync(projectFolder, pf);
        _debugLog.Log("ProjectService", $"Renamed model '{oldRel}' → '{newRel}' in manifest");
        ProjectsChanged?.Invoke();
    }

    /// <summary>
    /// Keeps the project's remembered diagram layout attached to the model after a format
    /// conversion rewrites it under a new base name. Without this the moved model re-layouts
    /// from a blank canvas, since the saved layout is keyed by the file's path.
    /// </summary>
    public async Task MigrateModelLayoutPathAsync(string oldModelAbsPath, string newModelAbsPath)
    {
        // Layouts belong to the active project only, so without one there is nothing to move.
        if (ActiveProject is null)
            return;

        // Match case-insensitively, as Windows treats two paths differing only in case as the
        // same file; a strict dictionary remove would orphan the stale key and then fail to store
        // the layout under the variant-cased new path (e.g. macro_demo_tom.BIM, not .bim).
        var oldKey = ActiveProject.ModelLayouts.Keys
            .FirstOrDefault(k => string.Equals(k, oldModelAbsPath, StringComparison.OrdinalIgnoreCase));
        // With no remembered layout under the old path there is nothing to move, and no save takes
        // place.
        if (oldKey is null)
            return;

        // The same layout object is stored under the new path and then the old key is removed.
        ActiveProject.ModelLayouts[newModelAbsPath] = ActiveProject.ModelLayouts[oldKey];
        ActiveProject.ModelLayouts.Remove(oldKey);
        // Persisting here also stamps LastAccessedAt and refreshes the project's index entry.
        await SaveProjectAsync(ActiveProject);
        _debugLog.Log("ProjectService", "Moved diagram layout to renamed model path: " + newModelAbsPath);
    }

    public async Task ConvertModelInManifestAsync(string projectFolder, string oldModelAbsPath, string newModelAbsPath)
    {
        var oldRel = ManifestRel(projectFolder, oldModelAbsPath);
        var newRel = ManifestRel(projectFolder, newModelAbsPath);
        if (oldRel is null || newRel is null)
            return;

        var pf = await _projectFile.ReadAsync(projectFolder);
        var entry = pf?.Models.FirstOrDefault(m => ManifestPathEq(m.Path, oldRel));
        if (pf is null || entry is null)
            return;
        entry.Path = newRel;
        // The format is recomputed from the new extension; for example, converting model.bim to a
        // path without .bim switches the entry from "TMSL" to "TMDL".
        entry.Format = newRel.EndsWith(".bim", StringComparison.OrdinalIgnoreCase) ? "TMSL" : "TMDL";
        await _projectFile.WriteAsync(projectFolder, pf);
        _debugLog.Log("ProjectService", $"Converted model '{oldRel}' → '{newRel}' ({entry.Format}) in manifest");
        ProjectsChanged?.Invoke();
    }

    public async Task RemoveModelFromManifestAsync(string projectFolder, string modelAbsPath)
    {
        var rel = ManifestRel(projectFolder, modelAbsPath);
        if (rel is null)
            return;

        var pf = await _projectFile.ReadAsync(projectFolder);
        // RemoveAll drops every entry whose path matches case-insensitively. A count of zero means
        // nothing changed, so the file is not rewritten and no event is raised.
        if (pf is null || pf.Models.RemoveAll(m => ManifestPathEq(m.Path, rel)) == 0)
            return;
        await _projectFile.WriteAsync(projectFolder, pf);
        _debugLog.Log("ProjectService", $"Removed model '{rel}' from manifest");
        ProjectsChanged?.Invoke();
    }

    public async Task AddOntologyToManifestAsync(string projectFolder, string ontologyAbsPath)
    {
        var rel = ManifestRel(projectFolder, ontologyAbsPath);
        if (rel is null)
            return;

        var pf = await _projectFile.ReadAsync(projectFolder);
        // Same rule as for models: a path already listed, ignoring case, is not added again.
        if (pf is null || pf.Ontologies.Any(o => ManifestPathEq(o.Path, rel)))
            return;

        // Ontology entries carry no format, only a path and the next sort order.
        pf.Ontologies.Add(new ProjectFileOntology
        {
            Path = rel,
            SortOrder = pf.Ontologies.Count == 0 ? 0 : pf.Ontologies.Max(o => o.SortOrder) + 1
        });
        await _projectFile.WriteAsync(projectFolder, pf);
        _debugLog.Log("ProjectService", $"Added ontology '{rel}' to manifest");
        ProjectsChanged?.Invoke();
    }

    public async Task RemoveOntologyFromManifestAsync(string projectFolder, string ontologyAbsPath)
    {
        var rel = ManifestRel(projectFolder, ontologyAbsPath);
        if (rel is null)
            return;

        var pf = await _projectFile.ReadAsync(projectFolder);
        // Every matching ontology entry is removed; when none matched, the file stays as it was.
        if (pf is null || pf.Ontologies.RemoveAll(o => ManifestPathEq(o.Path, rel)) == 0)
            return;
        await _projectFile.WriteAsync(projectFolder, pf);
        _debugLog.Log("ProjectService", $"Removed ontology '{rel}' from manifest");
        ProjectsChanged?.Invoke();
    }

    private string? ManifestRel(string projectFolder, string absPath)
    {
        // Relative paths are computed only for folders that have a project file, which is how
        // every manifest method skips folders without one.
        if (string.IsNullOrEmpty(projectFolder) || !_projectFile.HasProjectFile(projectFolder))
            return null;
        return ProjectManifestBuilder.ToProjectRelative(projectFolder, absPath);
    }

    /// <summary>
    /// The comparison is ordinal and ignores case, so "Models/A.bim" equals "models/a.BIM", but
    /// different separators or extra segments still count as different paths.
    /// </summary>
    private static bool ManifestPathEq(string a, string b)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public async Task SaveProjectAsync(ProjectData project)
    {
        // The time is stamped in UTC before writing, so the per-project file and the index entry
        // carry the same value.
        project.LastAccessedAt = DateTime.UtcNow;
        await SaveProjectDataAsync(project);

        // A project missing from the index still gets its file written; only the entry update is
        // skipped, and the index is rewritten either way.
        var entry = _index.Projects.FirstOrDefault(e => e.Id == project.Id);
        if (entry is not null)
        {
            entry.Name = project.Name;
            entry.LastAccessedAt = project.LastAccessedAt;
            entry.FolderPath = project.FolderPath;
            entry.SolutionPath = project.SolutionPath;
        }
        await SaveIndexAsync();
        _debugLog.Log("ProjectService", $"Saved project '{project.Name}'");
    }

    public async Task SetActiveProjectAsync(ProjectData project)
    {
        // This only switches the active project and its tenant scope; opening the project's models
        // is left to RestoreProjectAsync. A null argument clears the active id through
        // project?.Id.
        ActiveProject = project;
        await RefreshTenantContextAsync(project);
        _index.ActiveProjectId = project?.Id;
        await SaveIndexAsync();
        ProjectsChanged?.Invoke();
    }

    /// <summary>
    /// Loads the tenant (Entra) scope from project.smp into the shared
    /// tenant context, or clears it when the project has no folder.
    /// </summary>
    private async Task RefreshTenantContextAsync(ProjectData? project)
    {
        if (_tenantContext is null)
            return;

        // Tenant scope lives in the folder's project file, so a project without a folder has no
        // scope and the context is cleared.
        if (project is null || string.IsNullOrEmpty(project.FolderPath))
        {
            _tenantContext.Clear();
            return;
        }

        var pf = await _projectFile.ReadAsync(project.FolderPath);
        // A folder with no readable project file sets both values to null instead of calling
        // Clear.
        _tenantContext.Set(pf?.TenantDomain, pf?.TenantId);
    }

    public async Task<ProjectData?> LoadProjectByIdAsync(Guid id)
    {
        // Each call deserializes a new object from disk, so the result is separate from
        // ActiveProject even when the ids match.
        return await LoadProjectDataAsync(id);
    }

    /// <summary>
    /// Reads the tenant (Entra) scope from project.smp. Domain (UPN suffix)
    /// is the friendly identifier; TenantId is an optional GUID fallback.
    /// </summary>
    public async Task<(string? Domain, string? TenantId)> GetProjectTenantAsync(Guid id)
    {
        var project = await LoadProjectDataAsync(id);
        // Without a folder there is no project file to read, so both parts come back null.
        if (project is null || string.IsNullOrEmpty(project.FolderPath))
            return (null, null);
        var pf = await _projectFile.ReadAsync(project.FolderPath);
        return (pf?.TenantDomain, pf?.TenantId);
    }

    /// <summary>
    /// Writes the "Developer (project tenant)" scope (Domain + TenantId) to
    /// project.smp and notifies any subscribers via ProjectsChanged.
    /// </summary>
    public async Task SetProjectTenantAsync(Guid id, string? tenantDomain, string? tenantId)
    {
        var project = await LoadProjectDataAsync(id);
        if (project is null || string.IsNullOrEmpty(project.FolderPath) || !Directory.Exists(project.FolderPath))
        {
            _debugLog.LogWarning("ProjectService", $"Cannot set tenant — project {id} has no folder on disk");
            return;
        }

        // When the folder has no readable project file, a minimal one is built from the project
        // data so the tenant can still be stored.
        var pf = await _projectFile.ReadAsync(project.FolderPath) ?? new ProjectFile
        {
            ProjectId = project.Id,
            CreatedAt = project.CreatedAt,
            Name = project.Name
        };
        // Blank or whitespace-only input is stored as null and other values are trimmed; for
        // example, "  x  " becomes "x".
        pf.TenantDomain = string.IsNullOrWhiteSpace(tenantDomain) ? null : tenantDomain.Trim();
        pf.TenantId = string.IsNullOrWhiteSpace(tenantId) ? null : tenantId.Trim();
        await _projectFile.WriteAsync(project.FolderPath, pf);

        // The live tenant context changes only when this project is the active one; other projects
        // just get their file updated.
        if (ActiveProject?.Id == id)
            _tenantContext?.Set(pf.TenantDomain, pf.TenantId);

        _debugLog.Log("ProjectService", $"Set tenant for project {id}: {pf.TenantDomain ?? "(none)"}");
        ProjectsChanged?.Invoke();
    }

    public ProjectIndexEntry? FindProjectByPath(string path)
    {
        // This is a plain case-insensitive string match against either stored path, with no
        // normalization, so "C:\a\" does not match "C:\a".
        return _index.Projects.FirstOrDefault(e =>
            string.Equals(e.FolderPath, path, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(e.SolutionPath, path, StringComparison.OrdinalIgnoreCase));
    }

    public async Task RenameProjectAsync(Guid id, string newName)
    {
        var project = await LoadProjectDataAsync(id);
        if (project is null)
        {
            _debugLog.LogWarning("ProjectService", $"Cannot rename — project {id} not found");
            return;
        }

        // The rename is applied to a freshly loaded copy and saved. The active instance, a
        // separate object, is renamed as well so a later save of it does not write the old name
        // back.
        project.Name = newName;
        await SaveProjectDataAsync(project);

        // An id missing from the index still has its per-project file renamed, and the index is
        // rewritten anyway.
        var entry = _index.Projects.FirstOrDefault(e => e.Id == id);
        if (entry is not null)
            entry.Name = newName;
        await SaveIndexAsync();

        // Mirror the rename into project.smp on disk so the folder's
        // manifest reflects the new name. Preserves all other fields.
        if (ActiveProject?.Id == id)
            ActiveProject.Name = newName;

        // The project file is updated only when the folder exists. A missing or unreadable file is
        // replaced by a new one built from the id, the creation time and the new name.
        if (!string.IsNullOrEmpty(project.FolderPath) && Directory.Exists(project.FolderPath))
        {
            var pf = await _projectFile.ReadAsync(project.FolderPath) ?? new ProjectFile
            {
                ProjectId = project.Id,
                CreatedAt = project.CreatedAt
            };
            pf.Name = newName;
            await _projectFile.WriteAsync(project.FolderPath, pf);
        }

        _debugLog.Log("ProjectService", $"Renamed project {id} to '{newName}'");
        ProjectsChanged?.Invoke();
    }

    public async Task ReorderProjectsAsync(List<Guid> orderedIds)
    {
        // A project's position in the list becomes its SortOrder; for example, [B, A] gives B 0
        // and A 1. Ids not found are skipped, and entries left out of the list keep their old
        // values, which may then tie with the new ones.
        for (int i = 0; i < orderedIds.Count; i++)
        {
            var entry = _index.Projects.FirstOrDefault(e => e.Id == orderedIds[i]);
            if (entry is not null)
                entry.SortOrder = i;
        }
        await SaveIndexAsync();
        _debugLog.Log("ProjectService", $"Reordered {orderedIds.Count} project(s)");
        ProjectsChanged?.Invoke();
    }

    public async Task DeleteProjectAsync(Guid id)
    {
        // Only the per-project JSON in the config directory is deleted; the project folder and its
        // project file stay on disk.
        var filePath = GetProjectFilePath(id);
        if (File.Exists(filePath))
            File.Delete(filePath);

        _index.Projects.RemoveAll(e => e.Id == id);
        // The workspace is torn down only when the deleted project is the active one; deleting any
        // other project leaves open models alone.
        if (_index.ActiveProjectId == id)
        {
            _index.ActiveProjectId = null;
            ActiveProject = null;
            _tenantContext?.Clear();
            // Close every open model, regardless of which project it belonged to
            var modelsToClose = _modelSession.OpenModels.Select(m => m.Id).ToList();
            // ActiveProject is already null by now, so the ModelClosing handler returns early and
            // records no layouts for the deleted project.
            foreach (var modelId in modelsToClose)
                _modelSession.CloseModel(modelId);
            _uiState.SolutionPath = null;
            _uiState.ManualGitRepoPath = null;
        }

        // Remove per-project git credentials (no-op if project never had them).
        try { _gitCredentials.RemoveProjectCredentials(id); }
        catch (Exception ex) { _debugLog.Log("ProjectService", $"Failed to remove git credentials for project {id}: {ex.Message}"); }

        await SaveIndexAsync();
        _debugLog.Log("ProjectService", $"Deleted project {id}");
        ProjectsChanged?.Invoke();
    }

    public async Task MigrateFromSessionAsync(SessionData sessionData)
    {
        // This runs only while the index is empty; once any project exists, later calls do
        // nothing.
        if (_index.Projects.Count > 0)
            return;

        var name = "Default Project";
        // The name is the last segment of the repository path; for example, C:\src\sales gives
        // "sales".
        if (!string.IsNullOrEmpty(sessionData.ManualGitRepoPath))
            name = Path.GetFileName(sessionData.ManualGitRepoPath) ?? name;

        // The folder and solution paths are left unset, so the new index entry records neither.
        var project = new ProjectData
        {
            Name = name,
            ManualGitRepoPath = sessionData.ManualGitRepoPath,
            OpenModels = sessionData.OpenModels,
            ActiveModelPath = sessionData.ActiveModelPath
        };

        await SaveProjectDataAsync(project);
        _index.Projects.Add(new ProjectIndexEntry
        {
            Id = project.Id,
            Name = project.Name,
            LastAccessedAt = project.LastAccessedAt,
            SortOrder = 0,
            FolderPath = project.FolderPath,
            SolutionPath = project.SolutionPath
        });
        // The migrated project becomes active both in the index and in memory, without
        // RestoreProjectAsync reopening its models.
        _index.ActiveProjectId = project.Id;
        await SaveIndexAsync();

        ActiveProject = project;
        await RefreshTenantContextAsync(project);
        _debugLog.Log("ProjectService", "Migrated existing session to project '" + name + "'");
        ProjectsChanged?.Invoke();
    }

    public void CaptureCurrentState(ProjectData project)
    {
        // The open-model list is replaced, not merged, and models without a file path are left
        // out. Processed-table state is copied into a new dictionary, or stored as null when
        // empty.
        project.OpenModels = _modelSession.OpenModels
            .Where(m => !string.IsNullOrEmpty(m.FilePath))
            .Select(m => new SessionModelEntry
            {
                Path = m.FilePath!,
                Format = m.Format.ToString(),
                ProcessedTables = m.ProcessedTables.Count > 0
                    ? new Dictionary<string, TableProcessingState>(m.ProcessedTables)
                    : null,
                ActiveObjectPath = m.ActiveObjectPath,
                ProcessWorkspace = m.ProcessWorkspace
            })
            .ToList();

        // Layouts are merged: a model that has no diagram positions keeps any layout stored
        // earlier, and layouts of models that are no longer open stay.
        foreach (var model in _modelSession.OpenModels)
        {
            if (!string.IsNullOrEmpty(model.FilePath) && model.DiagramNodePositions.Count > 0)
                project.ModelLayouts[model.FilePath] = BuildLayout(model);
        }

        project.ActiveModelPath = _modelSession.ActiveModel?.FilePath;
        project.SolutionPath = _uiState.SolutionPath;
        project.ManualGitRepoPath = _uiState.ManualGitRepoPath;
        // The view mode is stored as its enum name, which RestoreProjectAsync parses back.
        project.ExplorerViewMode = _uiState.ExplorerViewMode.ToString();

        _debugLog.Log("ProjectService", $"Captured state for project '{project.Name}': {project.OpenModels.Count} model(s)");
    }

    public async Task SaveAndCloseCurrentProjectAsync()
    {
        // The state is captured and saved before anything is closed, so the open models and
        // layouts are still available to record.
        if (ActiveProject is not null)
        {
            CaptureCurrentState(ActiveProject);
            await SaveProjectAsync(ActiveProject);
        }

        // Cleared before the models close, so OnModelClosing returns early; the layouts were
        // already captured above.
        ActiveProject = null;
        // This change stays in memory and reaches disk only at the next index save.
        _index.ActiveProjectId = null;
        _tenantContext?.Clear();

        // Close every open model, regardless of which project it belonged to
        var modelIds = _modelSession.OpenModels.Select(m => m.Id).ToList();
        foreach (var modelId in modelIds)
            _modelSession.CloseModel(modelId);

        _uiState.SolutionPath = null;
        _uiState.ManualGitRepoPath = null;

        _debugLog.Log("ProjectService", $"Closed {modelIds.Count} model(s) from current project");
    }

    /// <summary>
    /// Discards unsaved in-memory state and reopens the active project from disk:
    /// the models plus, when the project has one, its ontology.
    /// </summary>
    public async Task ReloadActiveProjectAsync()
    {
        var project = ActiveProject;
        if (project is null)
            return;

        // Keep the diagram layout the user just arranged -- the restore reapplies it.
        CaptureCurrentState(project);

        // ToList takes a snapshot because CloseModel changes OpenModels during the loop.
        // ActiveProject is still set, so each close stores its layout again.
        foreach (var model in _modelSession.OpenModels.ToList())
            _modelSession.CloseModel(model.Id);

        if (_ontologySession is not null)
            await _ontologySession.ReloadActiveFromDiskAsync();

        // RestoreProjectAsync makes the project active again, rewrites the index and reopens the
        // models listed by the capture above, so edits that were never saved are gone.
        await RestoreProjectAsync(project);

        _debugLog.Log("ProjectService", $"Reloaded project '{project.Name}' from disk");
    }

    /// <summary>
    /// Refreshes one open model from disk while keeping its open identity: it is replaced under the
    /// same entry so views and the selected model stay open. Diagram layout and per-table processing
    /// state are carried over.
    /// </summary>
    public async Task<OpenModelState> ReloadModelFromDiskAsync(OpenModelState model)
    {
        ArgumentNullException.ThrowIfNull(model);

        var path = model.FilePath;
        if (string.IsNullOrEmpty(path))
            throw new InvalidOperationException("This model hasn't been saved yet, so there's nothing on disk to reload.");
        // A model path may name a file or a folder, so either kind counts as present.
        if (!File.Exists(path) && !Directory.Exists(path))
            throw new FileNotFoundException($"The model's files are no longer at {path}.", path);

        // The open model's format picks the loader: Bim reads one file, and any other format reads
        // a folder.
        var fresh = model.Format == ModelFormat.Bim
            ? await _modelService.OpenBimAsync(path)
            : await _modelService.OpenTmdlFolderAsync(path);
        if (fresh is null)
            throw new InvalidOperationException($"Could not read the model at {path}.");

        // Layout and processing entries are copied key by key onto the fresh model, so anything it
        // loaded itself is kept unless a key collides.
        foreach (var node in model.DiagramNodePositions)
            fresh.DiagramNodePositions[node.Key] = node.Value;
        foreach (var size in model.DiagramNodeSizes)
            fresh.DiagramNodeSizes[size.Key] = size.Value;
        fresh.CanvasState.PanX = model.CanvasState.PanX;
        fresh.CanvasState.PanY = model.CanvasState.PanY;
        // The zoom is copied without the 1.0 fallback used elsewhere, because it comes from a live
        // canvas.
        fresh.CanvasState.Zoom = model.CanvasState.Zoom;
        foreach (var table in model.ProcessedTables)
            fresh.ProcessedTables[table.Key] = table.Value;
        fresh.ActiveObjectPath = KeepIfStillThere(fresh, model.ActiveObjectPath);
        // A workspace loaded from disk wins; the old one is kept only when the fresh model has
        // none.
        fresh.ProcessWorkspace ??= model.ProcessWorkspace;

        // The replacement reuses the old id; false means the model was closed while the awaits
        // above were running.
        if (!_modelSession.ReplaceModel(model.Id, fresh))
            throw new InvalidOperationException($"'{model.DisplayName}' is no longer open.");

        _debugLog.Log("ProjectService", $"Reloaded model '{fresh.DisplayName}' from disk: {path}");
        return fresh;
    }

    public async Task RestoreProjectAsync(ProjectData project)
    {
        _debugLog.Log("ProjectService", $"Restoring project '{project.Name}' with {project.OpenModels.Count} model(s)");
        // Setting the project active first means the tenant scope, the index and the ModelAdded
        // handler all see it before any model opens.
        await SetActiveProjectAsync(project);

        if (!string.IsNullOrEmpty(project.FolderPath) && Directory.Exists(project.FolderPath))
        {
            if (!_projectFile.HasProjectFile(project.FolderPath))
            {
                // A folder without a project file gets a new one, filled by scanning the folder
                // when a builder is present.
                await _projectFile.WriteAsync(project.FolderPath, BuildNewProjectFile(project));
            }
            else
            {
                // Pick up out-of-band renames: user may have edited project.smp by hand, and
                // we want ProjectsChanged subscribers to refresh the nav tile text from the
                // authoritative file. Compare by exact case to avoid silent flicker on
                // OS-case-insensitive filesystems.
                var pf = await _projectFile.ReadAsync(project.FolderPath);
                if (pf is not null && !string.IsNullOrWhiteSpace(pf.Name) && !string.Equals(pf.Name, project.Name, StringComparison.Ordinal))
                {
                    _debugLog.Log("ProjectService", $"Project name refreshed from project.smp: '{project.Name}' → '{pf.Name}'");
                    project.Name = pf.Name;
                    // Saving refreshes the index entry's name as well as the per-project file.
                    await SaveProjectAsync(project);
                    ProjectsChanged?.Invoke();
                }
            }
            _projectFile.EnsureUserFileExcluded(project.FolderPath);
        }

        _uiState.SolutionPath = project.SolutionPath;
        _uiState.ManualGitRepoPath = project.ManualGitRepoPath;
        // Files and Health both restore as Health, other modes restore as they are, and a missing
        // or unparsable name leaves the current mode unchanged.
        if (Enum.TryParse<ExplorerViewMode>(project.ExplorerViewMode, out var viewMode))
            _uiState.SetExplorerViewMode(viewMode == ExplorerViewMode.Files || viewMode == ExplorerViewMode.Health
                ? ExplorerViewMode.Health
                : viewMode);

        // Each model is wrapped in its own try, so one missing or broken model is logged and the
        // rest still open.
        foreach (var entry in project.OpenModels)
        {
            try
            {
                if (!File.Exists(entry.Path) && !Directory.Exists(entry.Path))
                {
                    _debugLog.LogWarning("ProjectService", "Skipping missing model path: " + entry.Path);
                    continue;
                }

                // Missing or unknown format text defaults to Tmdl, which is opened as a folder.
                var snapshotFormat = Enum.TryParse<ModelFormat>(entry.Format, out var fmt) ? fmt : ModelFormat.Tmdl;
                OpenModelState? model = snapshotFormat == ModelFormat.Bim
                    ? await _modelService.OpenBimAsync(entry.Path)
                    : await _modelService.OpenTmdlFolderAsync(entry.Path);

                if (model is not null)
                {
                    if (entry.ProcessedTables is not null)
                    {
                        foreach (var kvp in entry.ProcessedTables)
                            model.ProcessedTables[kvp.Key] = kvp.Value;
                    }

                    // A layout in ModelLayouts, looked up by the exact path, takes precedence over
                    // the older per-entry snapshot, and node sizes are restored only from it.
                    if (project.ModelLayouts.TryGetValue(entry.Path, out var savedLayout))
                    {
                        foreach (var kvp in savedLayout.NodePositions)
                            model.DiagramNodePositions[kvp.Key] = kvp.Value;
                        foreach (var kvp in savedLayout.NodeSizes)
                            model.DiagramNodeSizes[kvp.Key] = kvp.Value;
                        model.CanvasState.PanX = savedLayout.PanX;
                        model.CanvasState.PanY = savedLayout.PanY;
                        model.CanvasState.Zoom = savedLayout.Zoom > 0
                            ? savedLayout.Zoom
                            : 1.0;
                    }
                    else if (entry.DiagramNodePositions is { Count: > 0 })
                    {
                        // Fallback: snapshot from an older save that didn't have ModelLayouts.
                        foreach (var kvp in entry.DiagramNodePositions)
                            model.DiagramNodePositions[kvp.Key] = kvp.Value;
                        // The older snapshot holds positions, pan and zoom but no sizes, and a
                        // zoom of 0 or below becomes 1.0.
                        model.CanvasState.PanX = entry.DiagramPanX;
                        model.CanvasState.PanY = entry.DiagramPanY;
                        model.CanvasState.Zoom = entry.DiagramZoom > 0
                            ? entry.DiagramZoom
                            : 1.0;
                    }

                    // A remembered selection that no longer exists in the reloaded model is
                    // dropped rather than pointing at nothing.
                    model.ActiveObjectPath = KeepIfStillThere(model, entry.ActiveObjectPath);
                    model.ProcessWorkspace ??= entry.ProcessWorkspace;

                    // When the model already has positions, OnModelAdded returns early; when it
                    // has none, that handler looks in the same ModelLayouts and finds nothing
                    // either.
                    _modelSession.AddModel(model, userInitiated: false);
                }
            }
            catch (Exception ex)
            {
                _debugLog.LogWarning("ProjectService", "Failed to restore model '" + entry.Path + "': " + ex.Message);
            }
        }

        if (!string.IsNullOrEmpty(project.ActiveModelPath))
        {
            // The active model is matched by exact, case-sensitive path, unlike the
            // case-insensitive manifest comparisons.
            var activeModel = _modelSession.OpenModels.FirstOrDefault(m => m.FilePath == project.ActiveModelPath);
            if (activeModel is not null)
                _modelSession.SetActiveModel(activeModel.Id);
        }

        _debugLog.Log("ProjectService", $"Restored project '{project.Name}' — {_modelSession.OpenModels.Count} model(s) loaded");
    }

    /// <summary>
    /// Keeps a remembered path only when it still names an object in the model being restored.
    /// </summary>
    private string? KeepIfStillThere(OpenModelState model, string? path)
    {
        // With no path, or no loaded TomModel to check against, the path is kept as it is.
        if (string.IsNullOrEmpty(path) || model.TomModel?.Model is not { } tmdl)
            return path;
        if (ObjectPath.Exists(tmdl, path))
            return path;

        _debugLog.Log("ProjectService",
            $"Dropped remembered selection '{path}' for '{model.DisplayName}': it is no longer in the model");
        return null;
    }

    public bool HasDirtyModels()
    {
        return _modelSession.OpenModels.Any(m => m.IsDirty);
    }

    public async Task SaveAllDirtyModelsAsync()
    {
        // A snapshot is taken so dirty flags cleared during the loop do not change what is
        // iterated.
        var dirtyModels = _modelSession.OpenModels.Where(m => m.IsDirty).ToList();

        foreach (var model in dirtyModels)
        {
            try
            {
                await _modelService.SaveAsync(model);
                // The dirty flag is cleared only after that model's save succeeds.
                _modelSession.MarkDirty(model.Id, false);
            }
            catch (Exception ex)
            {
                _debugLog.LogError("ProjectService", $"Failed to save model '{model.DisplayName}': {ex.Message}", ex.ToString());
                // Rethrowing stops at the first failure: models saved before it stay saved, and
                // later ones are not attempted.
                throw;
            }
        }
    }

    private string GetProjectFilePath(Guid id)
    {
        // Each project's data lives at <projects dir>/<id>.json, next to index.json.
        return Path.Combine(_projectsDir, $"{id}.json");
    }

    private async Task SaveProjectDataAsync(ProjectData project)
    {
        try
        {
            // The directory is created again in case it was removed after LoadAsync.
            if (!Directory.Exists(_projectsDir))
                Directory.CreateDirectory(_projectsDir);

            var json = JsonSerializer.Serialize(project, JsonOptions);
            await AtomicFile.WriteAllTextAsync(GetProjectFilePath(project.Id), json);
        }
        catch (Exception ex)
        {
            // Errors are logged, not thrown, so callers carry on as if the write succeeded.
            _debugLog.LogError("ProjectService", $"Failed to save project '{project.Name}': {ex.Message}", ex.ToString());
        }
    }

    private async Task<ProjectData?> LoadProjectDataAsync(Guid id)
    {
        try
        {
            var filePath = GetProjectFilePath(id);
            if (!File.Exists(filePath))
            {
                _debugLog.LogWarning("ProjectService", $"Project file not found: {filePath}");
                return null;
            }

            var json = await File.ReadAllTextAsync(filePath);
            // A JSON null literal yields null, just as a missing or unreadable file does; callers
            // treat all three the same way.
            return JsonSerializer.Deserialize<ProjectData>(json);
        }
        catch (Exception ex)
        {
            _debugLog.LogError("ProjectService", $"Failed to load project {id}: {ex.Message}", ex.ToString());
            return null;
        }
    }

    private async Task SaveIndexAsync()
    {
        try
        {
            if (!Directory.Exists(_projectsDir))
                Directory.CreateDirectory(_projectsDir);

            var json = JsonSerializer.Serialize(_index, JsonOptions);
            await AtomicFile.WriteAllTextAsync(_indexPath, json);
        }
        catch (Exception ex)
        {
            // Like project saves, a failed index write is only logged and the in-memory index
            // keeps the changes.
            _debugLog.LogError("ProjectService", "Failed to save project index: " + ex.Message, ex.ToString());
        }
    }

    private ProjectFile BuildNewProjectFile(ProjectData project)
    {
        var pf = new ProjectFile
        {
            ProjectId = project.Id,
            Name = project.Name,
            CreatedAt = project.CreatedAt
        };

        // Brand-new projects often have no folder picked yet (and even when one is
        // chosen, the project-less open flow creates one later), so backfill by
        // scanning whatever root is available now.
        if (_manifestBuilder is not null && !string.IsNullOrEmpty(project.FolderPath))
        {
            // Scanning needs both the builder and a folder; otherwise the file keeps whatever
            // model and ontology lists a new ProjectFile starts with.
            pf.Models = _manifestBuilder.BuildModels(project.FolderPath);
            pf.Ontologies = _manifestBuilder.BuildOntologies(project.FolderPath);
        }

        return pf;
    }

    private static string? FindGitRoot(string startDir)
    {
        var dir = startDir;
        // At most ten directories are checked, the start and nine ancestors, and the walk stops
        // early at the root, where GetDirectoryName returns null. For example, C:\a\b checks
        // C:\a\b, then C:\a, then C:\.
        for (int i = 0; i < 10 && dir is not null; i++)
        {
            // Only a .git directory counts as a repository root; a .git file, as used by linked
            // worktrees, is not matched.
            if (Directory.Exists(Path.Combine(dir, ".git")))
                return dir;
            dir = Path.GetDirectoryName(dir);
        }
        return null;
    }

    private static string GetConfigRootPath()
    {
        // On Windows this is the roaming application-data folder.
        if (OperatingSystem.IsWindows())
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // Off Windows the config root is ~/.config, e.g. /home/u/.config/AldaNo/projects.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
    }
}
