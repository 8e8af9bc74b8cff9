using AldaNo.Core.Helpers;
using AldaNo.Core.Models.FabricOntology;
using AldaNo.Core.Models.Ontology;
using AldaNo.Core.Services.Interfaces;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AldaNo.Core.Services;

/// <summary>
/// Reads and writes <c>.fabricont.json</c> files under <c>&lt;Project&gt;/ontologies/</c>.
/// </summary>
public class FabricOntologyFileService
{
    /// <summary>
    /// Case-insensitive reading lets hand-edited files load whatever casing their property names
    /// use, while writing always emits camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        // Omitting nulls keeps saved files close to the wire shape.
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly DebugLogService _debugLog;

    public FabricOntologyFileService(DebugLogService debugLog)
    {
        _debugLog = debugLog;
    }

    /// <summary>Every ontology file in the project, in picker order. The label is the file's
    /// display name, falling back to the file name.</summary>
    public IReadOnlyList<OntologyInfo> List(string projectFolder)
    {
        var dir = Path.Combine(projectFolder, "ontologies");
        // A project that has never had an ontology has no folder yet, so an empty list is returned
        // rather than an enumeration error.
        if (!Directory.Exists(dir)) return Array.Empty<OntologyInfo>();

        var list = new List<OntologyInfo>();
        foreach (var file in Directory.EnumerateFiles(dir, "*.fabricont.json"))
        {
            var stem = OntologyKinds.StemOf(file);
            // An unreadable file still appears in the list; Load returns null for it and the label
            // falls back to the file stem.
            var doc = Load(file);
            var label = string.IsNullOrWhiteSpace(doc?.DisplayName) ? stem : doc!.DisplayName!;
            // The id uses the file name, not the display name, so it stays stable if the
            // display name is edited by hand.
            list.Add(new OntologyInfo(file, "fabric:" + stem, label));
        }
        // Sorting ignores case, so "beta" and "Alpha" list as Alpha then beta regardless of how
        // they were typed.
        return list.OrderBy(o => o.Label, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public FabricOntology? Load(string filePath)
    {
        if (!File.Exists(filePath)) return null;
        try
        {
            // Any parse failure is logged and reported as null, so callers treat a corrupt file
            // the same as a missing one.
            return JsonSerializer.Deserialize<FabricOntology>(File.ReadAllText(filePath), Json);
        }
        catch (Exception ex)
        {
            _debugLog.LogError("FabricOntologyFile", $"Failed to read {filePath}: {ex.Message}", ex.ToString());
            return null;
        }
    }

    public async Task SaveAsync(FabricOntology ontology, string filePath)
    {
        try
        {
            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The whole document is serialized before the write starts, so a serialization error
            // never leaves a half-written file.
            await AtomicFile.WriteAllTextAsync(filePath, JsonSerializer.Serialize(ontology, Json));
        }
        catch (Exception ex)
        {
            _debugLog.LogError("FabricOntologyFile", $"Failed to write {filePath}: {ex.Message}", ex.ToString());
            // Unlike Load, a failed write is rethrown, so callers never assume a design was saved
            // when it was not.
            throw;
        }
    }

    /// <summary>
    /// Creates a new, initially empty ontology file named after <paramref name="name"/>.
    /// </summary>
    public async Task<(FabricOntology Ontology, string FilePath)> CreateAsync(string projectFolder, string name)
    {
        // The name is trimmed before both the path and the display name are built, so "  Sales "
        // is stored as "Sales".
        name = ValidateName(name);
        var path = PathFor(projectFolder, name);
        // Two names can collide after slugging, so the check uses the resulting path rather than
        // the name.
        if (File.Exists(path)) throw new InvalidOperationException($"An ontology file named '{Path.GetFileName(path)}' already exists.");

        var doc = new FabricOntology { DisplayName = name };
        await SaveAsync(doc, path);
        _debugLog.Log("FabricOntologyFile", $"Created Fabric ontology '{name}' at {path}", level: LogLevel.Debug);
        return (doc, path);
    }

    /// <summary>Renames the ontology by rewriting <c>displayName</c> and renaming the file to match.
    /// Returns the new file path.</summary>
    public async Task<string> RenameAsync(string filePath, string newName)
    {
        newName = ValidateName(newName);
        var doc = Load(filePath) ?? throw new FileNotFoundException("Ontology file not found.", filePath);

        // ontologies/ sits inside the project folder, so step two levels up from the file.
        var projectFolder = Path.GetDirectoryName(Path.GetDirectoryName(filePath))!;
        var newPath = PathFor(projectFolder, newName);
        // Renaming to a name that slugs to the same file, or differs only in case, is allowed and
        // just rewrites the display name.
        if (!PathsEqual(newPath, filePath) && File.Exists(newPath))
            throw new InvalidOperationException($"An ontology file named '{Path.GetFileName(newPath)}' already exists.");

        doc.DisplayName = newName;
        // The new file is written before the old one is deleted, so a failed write leaves the
        // original in place.
        await SaveAsync(doc, newPath);
        // Deleting only when the paths differ keeps a same-path rename from removing the file it
        // just saved.
        if (!PathsEqual(newPath, filePath)) File.Delete(filePath);
        _debugLog.Log("FabricOntologyFile", $"Renamed Fabric ontology to '{newName}' ({newPath})", level: LogLevel.Debug);
        return newPath;
    }

    /// <summary>Writes a copy under a new name. The copy is a fresh item until it is published,
    /// so any published link carried over would be misleading — it is cleared.</summary>
    public async Task<(FabricOntology Ontology, string FilePath)> DuplicateAsync(string filePath, string newName)
    {
        newName = ValidateName(newName);
        var doc = Load(filePath) ?? throw new FileNotFoundException("Ontology file not found.", filePath);

        var projectFolder = Path.GetDirectoryName(Path.GetDirectoryName(filePath))!;
        var newPath = PathFor(projectFolder, newName);
        // No same-path exception here: a copy whose name slugs onto the source file would
        // overwrite it, so it is refused.
        if (File.Exists(newPath)) throw new InvalidOperationException($"An ontology file named '{Path.GetFileName(newPath)}' already exists.");

        doc.DisplayName = newName;
        doc.PublishedWorkspaceId = null;
        doc.PublishedItemId = null;
        await SaveAsync(doc, newPath);
        _debugLog.Log("FabricOntologyFile", $"Duplicated Fabric ontology to '{newName}' ({newPath})", level: LogLevel.Debug);
        return (doc, newPath);
    }

    /// <summary>
    /// Adds a local file for an ontology that already exists in Fabric and records where it
    /// points, so publishing it updates rather than stamping out a duplicate. The file is named
    /// after the remote ontology's display name.
    /// </summary>
    public async Task<(FabricOntology Ontology, string FilePath)> ImportAsync(
        string projectFolder,
        FabricOntology remote,
        Guid workspaceId,
        Guid itemId)
    {
        // A remote ontology with a blank display name fails here with "name is required" before
        // any file is touched.
        var name = ValidateName(remote.DisplayName);
        var path = PathFor(projectFolder, name);
        if (File.Exists(path)) throw new InvalidOperationException($"An ontology file named '{Path.GetFileName(path)}' already exists.");

        // The trimmed name is written back so the saved display name matches the file it was named
        // after.
        remote.DisplayName = name;
        remote.PublishedWorkspaceId = workspaceId;
        remote.PublishedItemId = itemId;
        await SaveAsync(remote, path);
        _debugLog.Log("FabricOntologyFile", $"Imported Fabric ontology '{name}' ({itemId}) to {path}", level: LogLevel.Debug);
        return (remote, path);
    }

    /// <summary>
    /// Overwrites a local file with a cloud ontology's definition and records where it points.
    /// </summary>
    public async Task<FabricOntology> RefreshAsync(string filePath, FabricOntology remote, Guid workspaceId, Guid itemId)
    {
        // A remote definition without a name keeps the file's name.
        if (string.IsNullOrWhiteSpace(remote.DisplayName))
            remote.DisplayName = OntologyKinds.StemOf(filePath);

        // The published link is replaced with the ids passed in, whatever the remote definition
        // carried.
        remote.PublishedWorkspaceId = workspaceId;
        remote.PublishedItemId = itemId;
        // The existing file is overwritten in full; local edits not present in the remote
        // definition are lost.
        await SaveAsync(remote, filePath);
        _debugLog.Log("FabricOntologyFile", $"Refreshed {filePath} from Fabric item {itemId}", level: LogLevel.Debug);
        return remote;
    }

    /// <summary>The ontology file whose published link points at this Fabric item, or null.</summary>
    public string? FindByPublishedItem(string projectFolder, Guid itemId)
    {
        var dir = Path.Combine(projectFolder, "ontologies");
        if (!Directory.Exists(dir)) return null;
        foreach (var file in Directory.EnumerateFiles(dir, "*.fabricont.json"))
        {
            // Files that fail to load are skipped, and the first match in enumeration order wins
            // if several point at the same item.
            if (Load(file)?.PublishedItemId == itemId) return file;
        }
        return null;
    }

    public void Delete(string filePath)
    {
        if (File.Exists(filePath)) File.Delete(filePath);
    }

    /// <summary>Where an ontology file of this name would live — used to pre-check a dialog's name.</summary>
    public string GetPathForName(string projectFolder, string name) => PathFor(projectFolder, ValidateName(name));

    // The file name is the slug of the label.
    private static string PathFor(string projectFolder, string label) =>
        Path.Combine(projectFolder, "ontologies", OntologyIds.Slug(label) + ".fabricont.json");

    private static string ValidateName(string? name)
    {
        var trimmed = name?.Trim();
        // Null, empty and whitespace-only names all fail here, since trimming reduces whitespace
        // to empty.
        if (string.IsNullOrEmpty(trimmed)) throw new ArgumentException("Ontology name is required.", nameof(name));
        return trimmed;
    }

    /// <summary>
    /// Full paths are compared ignoring case, so relative and absolute forms of the same file, or
    /// names differing only in case, count as equal.
    /// </summary>
    private static bool PathsEqual(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
}
