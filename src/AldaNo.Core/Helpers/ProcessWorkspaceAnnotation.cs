using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.AnalysisServices.Tabular;
using JsonSerializer = System.Text.Json.JsonSerializer;
using AldaNo.Core.Models;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Keeps a model's working (process) workspace as JSON in the model annotation
/// <c>SME_ProcessWorkspace</c>, so the designation travels with the .bim or TMDL folder.
/// </summary>
public static class ProcessWorkspaceAnnotation
{
    public const string AnnotationName = "SME_ProcessWorkspace";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>The workspace stored on the model; null when none is stored or it is unreadable.</summary>
    public static ProcessWorkspaceConfig? Read(Model? model) => Parse(model?.Annotations.Find(AnnotationName)?.Value);

    /// <summary>
    /// The same read on raw .bim JSON (<c>model.annotations</c>), before the file is deserialized.
    /// A value split into an array of lines is joined back.
    /// </summary>
    public static ProcessWorkspaceConfig? Read(string bimJson)
    {
        try
        {
            var annotations = JsonNode.Parse(bimJson)?["model"]?["annotations"] as JsonArray;
            var value = annotations?.FirstOrDefault(a => (string?)a?["name"] == AnnotationName)?["value"];
            return Parse(value is JsonArray lines ? string.Join("\n", lines.Select(l => (string?)l)) : (string?)value);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Stores <paramref name="config"/> on the model; null removes the annotation.</summary>
    public static void Write(Model? model, ProcessWorkspaceConfig? config)
    {
        if (model == null) return;
        var existing = model.Annotations.Find(AnnotationName);
        if (config == null)
        {
            if (existing != null) model.Annotations.Remove(existing);
            return;
        }
        var json = JsonSerializer.Serialize(config, JsonOptions);
        if (existing == null) model.Annotations.Add(new Annotation { Name = AnnotationName, Value = json });
        else existing.Value = json;
    }

    /// <summary>Stamps <paramref name="config"/> on the database's model; a null config changes nothing.</summary>
    public static void ProcessWorkspace(this Database database, ProcessWorkspaceConfig? config)
    {
        if (config != null) Write(database.Model, config);
    }

    private static ProcessWorkspaceConfig? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<ProcessWorkspaceConfig>(json, JsonOptions); }
        catch (JsonException) { return null; }
    }
}
