using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AnalysisServices.Tabular;
using AldaNo.Core.Services;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Ensures a model always has a non-blank name before it is handed to a deploy or save — TOM
/// rejects a blank <c>Database.Name</c> outright ("Name must have a value, cannot be an empty
/// string"). A .bim inherits its name from its caller: opened or connected-from-a-workspace
/// files bring one along, but a freshly created starter model may have no root <c>"name"</c>
/// at all.
/// </summary>
public static class BimDatabaseName
{
    /// <summary>True when <paramref name="database"/> got a fallback because its own name was blank.</summary>
    public static bool EnsureOn(Database database, string fallbackName)
    {
        // A whitespace-only name counts as missing, the same as an empty one, so it gets replaced
        // rather than kept.
        if (!string.IsNullOrWhiteSpace(database.Name)) return false;
        database.Name = fallbackName;
        return true;
    }

    /// <summary>
    /// The same rule applied to the raw .bim JSON — for callers that deploy the JSON text itself,
    /// where filling the name on a separate <see cref="Database"/> object would come to nothing.
    /// </summary>
    public static string Ensure(string bimJson, string fallbackName, out bool filled, DebugLogService? debugLog = null)
    {
        filled = false;
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(bimJson);
        }
        catch (JsonException ex)
        {
            // Leave it for TOM to reject with its own parse error, which says more than anything
            // manufactured here could.
            debugLog?.Log("BimDatabaseName", $"Not valid JSON — leaving it for TOM to report: {ex.Message}");
            return bimJson;
        }

        // A root that is an array or a bare value has nowhere to put a name, so the text is
        // returned untouched and filled stays false.
        if (root is not JsonObject obj) return bimJson;
        var nameValue = obj["name"] as JsonValue;
        // A "name" that is present but not a string, such as a number, fails TryGetValue and is
        // overwritten like a blank one.
        if (!string.IsNullOrWhiteSpace(nameValue != null && nameValue.TryGetValue(out string? existing) ? existing : null))
        {
            return bimJson;
        }

        obj["name"] = fallbackName;
        filled = true;
        // Only this path re-serializes. Every other path hands back the caller's text unchanged,
        // so its formatting survives unless a name had to be added.
        return obj.ToJsonString();
    }

    /// <summary>
    /// The .bim JSON with its database name set to <paramref name="name"/>, whatever it was. Text
    /// that is not a JSON object is returned unchanged.
    /// </summary>
    public static string Set(string bimJson, string name)
    {
        if (JsonNode.Parse(bimJson) is not JsonObject obj) return bimJson;
        obj["name"] = name;
        return obj.ToJsonString();
    }
}
