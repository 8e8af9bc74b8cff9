/*
 * Maps an ontology model to and from a flat list of base64-encoded JSON parts keyed by path, and
 * turns free-text labels into valid type names. ToParts writes a platform part and an empty root
 * definition. It then writes one part per entity type and relationship type, each followed by its
 * data bindings or contextualizations in a subfolder under that parent's id. A resolver modifier
 * drops properties that carry FabricSeparatePartAttribute from every payload, so those values
 * appear only where written as their own parts. FromParts reads in two passes: first the display
 * name and parent definitions, indexed by the id segment of their path, then child parts attached
 * to the parents found under that id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AldaNo.Core.Models.FabricOntology;

namespace AldaNo.Core.Services;

/// <summary>
/// Converts a Fabric Ontology between its parts and the generic
/// <c>definition</c> part list used by the Item-Definition APIs. Pure mapping —
/// no IO.
///
/// <para>Part layout:
/// <c>EntityTypes/{id}/definition.json</c> (no DataBindings),
/// <c>EntityTypes/{id}/DataBindings/{bindingId}.json</c>,
/// <c>RelationshipTypes/{id}/definition.json</c> (no Contextualizations),
/// <c>RelationshipTypes/{id}/Contextualizations/{ctzId}.json</c>, plus
/// <c>.platform</c> carrying the display name and a root <c>definition.json</c>.</para>
/// </summary>
public static class FabricOntologySerializer
{
    public const string PlatformPath = ".platform";
    public const string RootDefinitionPath = "definition.json";

    private const string EntityTypesRoot = "EntityTypes";
    private const string RelationshipTypesRoot = "RelationshipTypes";
    private const string DataBindingsDir = "DataBindings";
    private const string ContextualizationsDir = "Contextualizations";

    /// <summary>
    /// Shared by reads and writes: camelCase names when writing, case-insensitive matching when
    /// reading, nulls omitted, and the StripSeparateParts modifier applied to each type's contract.
    /// </summary>
    private static readonly JsonSerializerOptions PartsJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
        TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver
        {
            Modifiers = { StripSeparateParts }
        }
    };

    // Properties marked with FabricSeparatePartAttribute are written as their
    // own parts, so they are left out of the parent definition part.
    private static void StripSeparateParts(System.Text.Json.Serialization.Metadata.JsonTypeInfo typeInfo)
    {
        if (typeInfo.Kind != System.Text.Json.Serialization.Metadata.JsonTypeInfoKind.Object)
        {
            return;
        }
        // Walks backwards so RemoveAt does not shift the indices still to be checked.
        for (var i = typeInfo.Properties.Count - 1; i >= 0; i--)
        {
            // A null AttributeProvider gives null, and the comparison with true treats that as
            // unmarked.
            if (typeInfo.Properties[i].AttributeProvider?.IsDefined(typeof(FabricSeparatePartAttribute), inherit: true) == true)
            {
                typeInfo.Properties.RemoveAt(i);
            }
        }
    }

    public static List<FabricDefinitionPart> ToParts(FabricOntology ontology)
    {
        // The platform part and an empty "{}" root definition always lead the list, before any
        // type parts.
        var parts = new List<FabricDefinitionPart>
        {
            Part(PlatformPath, new { metadata = new { type = "Ontology", displayName = ontology.DisplayName } }),
            Part(RootDefinitionPath, new { }),
        };

        foreach (var entity in ontology.EntityTypes)
        {
            // The folder name comes from entity.Id, and FromParts keys parents by this path
            // segment rather than by any id inside the payload.
            parts.Add(Part($"{EntityTypesRoot}/{entity.Id}/definition.json", entity));
            foreach (var binding in entity.DataBindings)
            {
                parts.Add(Part($"{EntityTypesRoot}/{entity.Id}/{DataBindingsDir}/{binding.Id}.json", binding));
            }
        }
        foreach (var relationship in ontology.RelationshipTypes)
        {
            parts.Add(Part($"{RelationshipTypesRoot}/{relationship.Id}/definition.json", relationship));
            foreach (var contextualization in relationship.Contextualizations)
            {
                parts.Add(Part($"{RelationshipTypesRoot}/{relationship.Id}/{ContextualizationsDir}/{contextualization.Id}.json", contextualization));
            }
        }
        return parts;
    }

    public static FabricOntology FromParts(IEnumerable<FabricDefinitionPart> parts)
    {
        var ontology = new FabricOntology();
        // Materialised once because both passes enumerate the parts.
        var list = parts.ToList();

        // Ids are matched case-sensitively here, although the fixed folder and file names in paths
        // are matched case-insensitively.
        var entitiesById = new Dictionary<string, FabricEntityType>(StringComparer.Ordinal);
        var relationshipsById = new Dictionary<string, FabricRelationshipType>(StringComparer.Ordinal);

        foreach (var part in list)
        {
            var json = Decode(part.Payload);
            // A payload that is not valid base64 is skipped without an error.
            if (json is null)
            {
                continue;
            }

            if (string.Equals(part.Path, PlatformPath, StringComparison.OrdinalIgnoreCase))
            {
                // Keeps the model's default name when the platform part has no
                // metadata.displayName.
                ontology.DisplayName = ReadPlatformDisplayName(json) ?? ontology.DisplayName;
            }
            else if (TryParseDefinition(part.Path, EntityTypesRoot, out var entityId))
            {
                var entity = JsonSerializer.Deserialize<FabricEntityType>(json, PartsJson);
                if (entity is not null)
                {
                    ontology.EntityTypes.Add(entity);
                    // With duplicate ids both entities are kept in the list, but the later one
                    // replaces the earlier here, so child parts attach only to it.
                    entitiesById[entityId] = entity;
                }
            }
            else if (TryParseDefinition(part.Path, RelationshipTypesRoot, out var relId))
            {
                var rel = JsonSerializer.Deserialize<FabricRelationshipType>(json, PartsJson);
                if (rel is not null)
                {
                    ontology.RelationshipTypes.Add(rel);
                    relationshipsById[relId] = rel;
                }
            }
        }

        // Second pass: attach the separate parts to their parents.
        foreach (var part in list)
        {
            // Payloads are decoded again because the first pass keeps only parent objects.
            var json = Decode(part.Payload);
            if (json is null)
            {
                continue;
            }
            // A binding whose parent definition was not read in the first pass is dropped, and the
            // binding file name is checked only for its .json suffix.
            if (TryParseSubPart(part.Path, EntityTypesRoot, DataBindingsDir, out var entityId)
                && entitiesById.TryGetValue(entityId, out var entity))
            {
                var binding = JsonSerializer.Deserialize<FabricDataBinding>(json, PartsJson);
                if (binding is not null)
                {
                    entity.DataBindings.Add(binding);
                }
            }
            else if (TryParseSubPart(part.Path, RelationshipTypesRoot, ContextualizationsDir, out var relId)
                && relationshipsById.TryGetValue(relId, out var rel))
            {
                var ctz = JsonSerializer.Deserialize<FabricContextualization>(json, PartsJson);
                if (ctz is not null)
                {
                    rel.Contextualizations.Add(ctz);
                }
            }
        }

        return ontology;
    }

    private static bool TryParseDefinition(string path, string root, out string id)
    {
        // Example: "EntityTypes/Customer/definition.json" splits into three segments and yields id
        // "Customer"; because empty entries are removed, "/EntityTypes//Customer/definition.json"
        // yields the same id.
        id = "";
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length != 3
            || !string.Equals(segments[0], root, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(segments[2], RootDefinitionPath, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        id = segments[1];
        return true;
    }

    private static bool TryParseSubPart(string path, string root, string sub, out string id)
    {
        id = "";
        // Example: "RelationshipTypes/r1/Contextualizations/c1.json" yields id "r1", and the "c1"
        // file name is not returned.
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length != 4
            || !string.Equals(segments[0], root, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(segments[2], sub, StringComparison.OrdinalIgnoreCase)
            || !segments[3].EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        id = segments[1];
        return true;
    }

    private static FabricDefinitionPart Part(string path, object content)
    {
        var json = JsonSerializer.Serialize(content, PartsJson);
        // Every part is tagged InlineBase64, the same encoding Decode reverses.
        return new FabricDefinitionPart { Path = path, Payload = Encode(json), PayloadType = "InlineBase64" };
    }

    private static string Encode(string json) => System.Convert.ToBase64String(Encoding.UTF8.GetBytes(json));

    private static string? Decode(string base64)
    {
        try
        {
            // Bytes that are not valid UTF-8 are replaced with U+FFFD rather than raising an
            // error.
            return Encoding.UTF8.GetString(System.Convert.FromBase64String(base64));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static string? ReadPlatformDisplayName(string json)
    {
        try
        {
            // Malformed JSON makes this return null, so the display name is left as it was.
            using var doc = JsonDocument.Parse(json);
            // Yields null unless the root holds a metadata object containing displayName.
            return doc.RootElement.TryGetProperty("metadata", out var metadata)
                && metadata.TryGetProperty("displayName", out var dn) ? dn.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>
/// Fabric entity/relationship type names are tightly constrained
/// ([a-zA-Z][a-zA-Z0-9_-]{0,127}). Labels carry display spaces etc., so
/// derive a safe name from them.
/// </summary>
public static partial class FabricOntologyNames
{
    [GeneratedRegex("^[a-zA-Z][a-zA-Z0-9_-]{0,127}$")]
    private static partial Regex ValidName();

    /// <summary>
    /// Null or empty input fails before the pattern runs.
    /// </summary>
    public static bool IsValid(string? name) => !string.IsNullOrEmpty(name) && ValidName().IsMatch(name);

    /// <summary>Sanitise a label into a valid name: strip invalid runs, ensure a leading letter, cap at 128.</summary>
    public static string Sanitize(string? label)
    {
        if (string.IsNullOrWhiteSpace(label))
        {
            // Null, empty or all-whitespace labels all become the fixed name "Entity".
            return "Entity";
        }
        // Each run of disallowed characters becomes one underscore, then edge underscores go:
        // "Sales Order #1" becomes "Sales_Order_1".
        var cleaned = Regex.Replace(label.Trim(), @"[^a-zA-Z0-9_-]+", "_").Trim('_');
        // Digits or a leading '-' get the prefix, so "3D" becomes "E_3D" and "###" becomes "E_".
        if (cleaned.Length == 0 || !char.IsLetter(cleaned[0]))
        {
            cleaned = "E_" + cleaned;
        }
        // The cut keeps the result within the pattern's 128-character limit, including when the
        // prefix pushed it over.
        return cleaned.Length > 128 ? cleaned[..128] : cleaned;
    }
}
