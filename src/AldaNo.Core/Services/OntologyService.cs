using System.Text.Json;
using System.Text.Json.Serialization;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models.Ontology;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

/// <summary>
/// Reads and writes the portable semantic-model ontologies, <c>.jsonld</c> files under
/// <c>&lt;Project&gt;/ontologies/</c> (Fabric ontologies are <see cref="FabricOntologyFileService"/>'s).
/// </summary>
public class OntologyService : IOntologyService
{
    /// <summary>
    /// Reading ignores property-name case so hand-edited files load; writing is camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly DebugLogService _debugLog;

    public OntologyService(DebugLogService debugLog)
    {
        _debugLog = debugLog;
    }

    /// <summary>The project's ontology files, sorted by label. An unreadable file is still listed,
    /// under its file name.</summary>
    public IReadOnlyList<OntologyInfo> List(string projectFolder)
    {
        var dir = Path.Combine(projectFolder, OntologyKinds.FolderName);
        if (!Directory.Exists(dir)) return Array.Empty<OntologyInfo>();

        var list = new List<OntologyInfo>();
        foreach (var file in Directory.EnumerateFiles(dir, "*" + OntologyKinds.SemanticModelExtension))
        {
            var stem = OntologyKinds.StemOf(file);
            string? label = null;
            try { label = Load(file).Label; }
            catch (Exception ex) { _debugLog.LogWarning("Ontology", $"Listing unreadable ontology {file}: {ex.Message}"); }
            list.Add(new OntologyInfo(file, stem, string.IsNullOrWhiteSpace(label) ? stem : label));
        }
        return list.OrderBy(o => o.Label, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Throws when the file is missing or is not an ontology document.</summary>
    public OntologyDocument Load(string filePath) =>
        JsonSerializer.Deserialize<OntologyDocument>(File.ReadAllText(filePath), Json)
        ?? throw new InvalidDataException($"'{filePath}' holds no ontology.");

    public async Task SaveAsync(OntologyDocument doc, string filePath, CancellationToken ct = default)
    {
        try
        {
            await AtomicFile.WriteAllTextAsync(filePath, JsonSerializer.Serialize(doc, Json), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _debugLog.LogError("Ontology", $"Failed to write {filePath}: {ex.Message}", ex.ToString());
            throw;
        }
    }

    public async Task<(OntologyDocument doc, string filePath)> CreateAsync(string projectFolder, string name, CancellationToken ct = default)
    {
        var path = GetPathForName(projectFolder, name);
        if (File.Exists(path)) throw new InvalidOperationException($"An ontology file named '{Path.GetFileName(path)}' already exists.");

        var doc = new OntologyDocument { Label = name.Trim() };
        await SaveAsync(doc, path, ct);
        _debugLog.Log("Ontology", $"Created ontology '{doc.Label}' at {path}");
        return (doc, path);
    }

    /// <summary>Rewrites the label and moves the file to the new name's path; the new file is
    /// written before the old one is deleted.</summary>
    public async Task<string> RenameAsync(string filePath, string newName, CancellationToken ct = default)
    {
        var doc = Load(filePath);
        var newPath = GetPathForName(ProjectFolderOf(filePath), newName);
        var samePath = PathsEqual(newPath, filePath);
        if (!samePath && File.Exists(newPath))
            throw new InvalidOperationException($"An ontology file named '{Path.GetFileName(newPath)}' already exists.");

        doc.Label = newName.Trim();
        await SaveAsync(doc, newPath, ct);
        if (!samePath) File.Delete(filePath);
        _debugLog.Log("Ontology", $"Renamed ontology to '{doc.Label}' ({newPath})");
        return newPath;
    }

    public async Task<(OntologyDocument doc, string filePath)> DuplicateAsync(string filePath, string newName, CancellationToken ct = default)
    {
        var doc = Load(filePath);
        var newPath = GetPathForName(ProjectFolderOf(filePath), newName);
        if (File.Exists(newPath)) throw new InvalidOperationException($"An ontology file named '{Path.GetFileName(newPath)}' already exists.");

        doc.Label = newName.Trim();
        await SaveAsync(doc, newPath, ct);
        _debugLog.Log("Ontology", $"Duplicated ontology to '{doc.Label}' ({newPath})");
        return (doc, newPath);
    }

    public void Delete(string filePath)
    {
        if (File.Exists(filePath)) File.Delete(filePath);
    }

    /// <summary>The file name is the slug of the name; a blank name is refused.</summary>
    public string GetPathForName(string projectFolder, string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Ontology name is required.", nameof(name));
        return Path.Combine(projectFolder, OntologyKinds.FolderName, OntologyIds.Slug(name.Trim()) + OntologyKinds.SemanticModelExtension);
    }

    /// <summary><c>ontologies/</c> sits inside the project folder, two levels above the file.</summary>
    private static string ProjectFolderOf(string filePath) => Path.GetDirectoryName(Path.GetDirectoryName(filePath))!;

    private static bool PathsEqual(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
}
