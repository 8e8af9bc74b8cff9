using System.Text.Json;
using System.Text.Json.Nodes;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;

namespace AldaNo.Core.Services;

/// <summary>
/// Reads and writes a project folder's manifest (<see cref="ProjectFileSchema.ProjectFileName"/>)
/// and its per-user companion (<see cref="ProjectFileSchema.UserFileName"/>), which holds choices
/// that belong to one user and is kept out of source control.
/// </summary>
public class ProjectFileService
{
    /// <summary>
    /// Reading ignores property-name case, so a hand-edited manifest still loads; writing is
    /// camelCase and indented, which keeps diffs of the manifest readable.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private const string ManifestFixDeclinedKey = "manifestFixDeclined";

    private readonly DebugLogService _debugLog;

    public ProjectFileService(DebugLogService debugLog)
    {
        _debugLog = debugLog;
    }

    public static string ProjectFilePath(string projectFolder) =>
        Path.Combine(projectFolder, ProjectFileSchema.ProjectFileName);

    private static string UserFilePath(string projectFolder) =>
        Path.Combine(projectFolder, ProjectFileSchema.UserFileName);

    /// <summary>
    /// The manifest in <paramref name="json"/>, or null when the text is null, blank or not a
    /// manifest.
    /// </summary>
    public static ProjectFile? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return JsonSerializer.Deserialize<ProjectFile>(json, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public bool HasProjectFile(string projectFolder) =>
        !string.IsNullOrEmpty(projectFolder) && File.Exists(ProjectFilePath(projectFolder));

    /// <summary>The folder's manifest, or null when it is missing or unreadable.</summary>
    public async Task<ProjectFile?> ReadAsync(string projectFolder)
    {
        if (!HasProjectFile(projectFolder)) return null;
        try
        {
            var project = Parse(await File.ReadAllTextAsync(ProjectFilePath(projectFolder)));
            if (project is null)
                _debugLog.LogWarning("ProjectFile", $"{ProjectFilePath(projectFolder)} is not a readable project file");
            return project;
        }
        catch (Exception ex)
        {
            _debugLog.LogError("ProjectFile", $"Failed to read {ProjectFilePath(projectFolder)}: {ex.Message}", ex.ToString());
            return null;
        }
    }

    /// <summary>Writes the manifest atomically; a failed write is logged and rethrown.</summary>
    public async Task WriteAsync(string projectFolder, ProjectFile project)
    {
        try
        {
            await AtomicFile.WriteAllTextAsync(ProjectFilePath(projectFolder), JsonSerializer.Serialize(project, Json));
        }
        catch (Exception ex)
        {
            _debugLog.LogError("ProjectFile", $"Failed to write {ProjectFilePath(projectFolder)}: {ex.Message}", ex.ToString());
            throw;
        }
    }

    /// <summary>
    /// Makes sure the folder's <c>.gitignore</c> lists the per-user file, creating the ignore file
    /// when there is none. Failures are logged only.
    /// </summary>
    public void EnsureUserFileExcluded(string projectFolder)
    {
        try
        {
            var ignorePath = Path.Combine(projectFolder, ".gitignore");
            var text = File.Exists(ignorePath) ? File.ReadAllText(ignorePath) : "";
            if (text.Split('\n').Any(l => l.Trim().TrimStart('/') == ProjectFileSchema.UserFileName)) return;
            // A last line without a newline is ended first, so the entry gets a line of its own.
            var prefix = text.Length > 0 && !text.EndsWith('\n') ? "\n" : "";
            File.AppendAllText(ignorePath, prefix + ProjectFileSchema.UserFileName + "\n");
        }
        catch (Exception ex)
        {
            _debugLog.LogWarning("ProjectFile", $"Could not exclude {ProjectFileSchema.UserFileName} from git in {projectFolder}: {ex.Message}");
        }
    }

    /// <summary>True when this user answered "Not now" to populating the manifest.</summary>
    public async Task<bool> IsManifestFixDeclinedAsync(string projectFolder) =>
        (await ReadUserFileAsync(projectFolder))[ManifestFixDeclinedKey] is JsonValue v && v.TryGetValue(out bool declined) && declined;

    public async Task SetManifestFixDeclinedAsync(string projectFolder)
    {
        var user = await ReadUserFileAsync(projectFolder);
        user[ManifestFixDeclinedKey] = true;
        await AtomicFile.WriteAllTextAsync(UserFilePath(projectFolder), user.ToJsonString(Json));
        EnsureUserFileExcluded(projectFolder);
    }

    /// <summary>The per-user file's settings; empty when the file is missing or unreadable.</summary>
    private async Task<JsonObject> ReadUserFileAsync(string projectFolder)
    {
        var path = UserFilePath(projectFolder);
        if (!File.Exists(path)) return new JsonObject();
        try
        {
            return JsonNode.Parse(await File.ReadAllTextAsync(path)) as JsonObject ?? new JsonObject();
        }
        catch (Exception ex)
        {
            _debugLog.LogWarning("ProjectFile", $"Ignoring unreadable {path}: {ex.Message}");
            return new JsonObject();
        }
    }
}
