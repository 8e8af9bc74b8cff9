using System.Text.Json;
using System.Text.Json.Nodes;

namespace AldaNo.Core.Helpers;

/// <summary>
/// The Fabric / Power BI project layout: a semantic model is a <c>&lt;Name&gt;.SemanticModel</c>
/// folder with a <c>.platform</c> file, and each <c>*.Report</c> folder beside it points at its
/// model by relative path in <c>definition.pbir</c>.
/// </summary>
public static class FabricItemFolder
{
    private const string SemanticModelSuffix = ".SemanticModel";
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    public static bool IsSemanticModelFolder(string folderName) =>
        folderName.EndsWith(SemanticModelSuffix, StringComparison.OrdinalIgnoreCase) && folderName.Length > SemanticModelSuffix.Length;

    /// <summary>
    /// Writes <paramref name="displayName"/> into the folder's <c>.platform</c> metadata. False when
    /// there is no <c>.platform</c> or it already carries that name.
    /// </summary>
    public static bool SetDisplayName(string itemFolder, string displayName)
    {
        var platformPath = Path.Combine(itemFolder, ".platform");
        if (!File.Exists(platformPath)) return false;
        var root = JsonNode.Parse(File.ReadAllText(platformPath)) as JsonObject
                   ?? throw new InvalidDataException($"{platformPath} is not a JSON object.");
        var metadata = root["metadata"] as JsonObject ?? (JsonObject)(root["metadata"] = new JsonObject());
        if ((string?)metadata["displayName"] == displayName) return false;
        metadata["displayName"] = displayName;
        File.WriteAllText(platformPath, root.ToJsonString(Indented));
        return true;
    }

    /// <summary>
    /// Points every report in <paramref name="parentFolder"/> that referenced the model folder
    /// <paramref name="oldFolderName"/> at <paramref name="newFolderName"/>. Returns the report
    /// folders changed.
    /// </summary>
    public static IReadOnlyList<string> RetargetReports(string parentFolder, string oldFolderName, string newFolderName)
    {
        var changed = new List<string>();
        foreach (var reportFolder in Directory.EnumerateDirectories(parentFolder, "*.Report"))
        {
            var pbirPath = Path.Combine(reportFolder, "definition.pbir");
            if (!File.Exists(pbirPath)) continue;
            var root = JsonNode.Parse(File.ReadAllText(pbirPath));
            if (root?["datasetReference"]?["byPath"] is not JsonObject byPath || (string?)byPath["path"] is not { } path) continue;
            // The reference is relative, e.g. "../Sales.SemanticModel"; only its last segment is the model.
            var cut = path.TrimEnd('/', '\\').LastIndexOfAny(['/', '\\']);
            if (!string.Equals(path.TrimEnd('/', '\\')[(cut + 1)..], oldFolderName, StringComparison.OrdinalIgnoreCase)) continue;
            byPath["path"] = path[..(cut + 1)] + newFolderName;
            File.WriteAllText(pbirPath, root.ToJsonString(Indented));
            changed.Add(Path.GetFileName(reportFolder));
        }
        return changed;
    }
}
