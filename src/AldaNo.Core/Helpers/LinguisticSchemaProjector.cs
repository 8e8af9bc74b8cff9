using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AnalysisServices.Tabular;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Projects the editor's SYNONYM annotations into the model's Linguistic (Q&A) Schema.
///
/// Strictly additive by ownership. The projector removes only terms listed in its own ownership
/// annotation; terms authored elsewhere are never touched. Existing entities are reused when their
/// binding matches; otherwise a new entity is created for the table, hierarchy or property.
/// </summary>
public static class LinguisticSchemaProjector
{
    public const string OwnershipAnnotation = "SME_LinguisticTerms";

    /// <summary>Models below this compatibility level are left untouched.</summary>
    public const int MinCompatibilityLevel = 1465;

    /// <summary>
    /// Projects the model's SYNONYM annotations into its Linguistic Schema. Returns null when the
    /// model is left untouched (nothing to project and nothing owned; compat level below 1465;
    /// an existing schema that cannot be read). The caller is responsible for applying the altered model.
    /// </summary>
    public static ProjectionResult? Project(Model model)
    {
        // A model with no Database skips the compatibility check.
        if (model.Database != null && model.Database.CompatibilityLevel < MinCompatibilityLevel)
            return null;

        var synonyms = SynonymHelper.GetAllSynonyms(model)
            .GroupBy(r => BindingKey(r.ObjectType, r.TableName, r.ObjectName))
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        var ownership = ReadOwnership(model);
        // With no synonyms and nothing owned there is nothing to add or remove.
        if (synonyms.Count == 0 && ownership.Count == 0)
            return null; // the culture's schema.json is exactly what the user already has

        // An empty model culture falls back to en-US for both the lookup and any new schema.
        var cultureName = string.IsNullOrWhiteSpace(model.Culture) ? "en-US" : model.Culture;
        var culture = model.Cultures.Find(cultureName);
        var schemaText = culture?.LinguisticMetadata?.Content;

        JsonObject schema;
        if (!string.IsNullOrWhiteSpace(schemaText))
        {
            // A document we cannot read is never overwritten: that would silently discard the
            // user's hand-curated Q&A.
            try { schema = JsonNode.Parse(schemaText) as JsonObject ?? throw new JsonException("root is not an object"); }
            catch (JsonException) { return null; }
        }
        else
        {
            // Used only when the culture has no schema text; Language follows the chosen culture
            // name.
            schema = new JsonObject
            {
                ["Version"] = "2.0.0",
                ["Language"] = cultureName,
                ["DynamicImprovement"] = "HighConfidence"
            };
        }

        // Normalize a missing Entities block before any write.
        if (schema["Entities"] is not JsonObject entities) schema["Entities"] = entities = new JsonObject();

        // Model-bound entities, indexed by binding (entity node keys are arbitrary).
        var entityKeyFor = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, node) in entities)
        {
            var bindingKey = BindingKeyOf(node);
            // When several entities bind the same object, the first one in document order is the
            // one reused.
            if (bindingKey != null && !entityKeyFor.ContainsKey(bindingKey))
                entityKeyFor[bindingKey] = key;
        }

        int added = 0, removed = 0, created = 0;
        var newOwnership = new Dictionary<string, OwnedEntity>(StringComparer.OrdinalIgnoreCase);

        foreach (var (bindingKey, records) in synonyms)
        {
            // A binding with no ownership entry is treated as owning nothing and not created by
            // us.
            ownership.TryGetValue(bindingKey, out var previouslyOwned);
            previouslyOwned ??= new OwnedEntity(false, new List<string>());

            JsonObject entityNode;
            bool entityCreated = false;
            if (entityKeyFor.TryGetValue(bindingKey, out var existingKey) && entities[existingKey] is JsonObject found)
            {
                entityNode = found;
            }
            else
            {
                // Every record in a group shares one binding key, so the first record is enough to
                // build the binding.
                var sample = records[0];
                entityNode = new JsonObject
                {
                    ["Definition"] = new JsonObject { ["Binding"] = BuildBinding(sample.ObjectType, sample.TableName, sample.ObjectName) },
                    ["State"] = "Authored"
                };
                entities[UniqueEntityKey(entities, sample.TableName, sample.ObjectName)] = entityNode;
                entityCreated = true;
                created++;
            }

            // A missing or non-array Terms value is replaced by an empty array before terms are
            // added.
            if (entityNode["Terms"] is not JsonArray terms)
                entityNode["Terms"] = terms = new JsonArray();

            var existing = new HashSet<string>(TermNames(terms), StringComparer.OrdinalIgnoreCase);
            // Duplicate synonyms differing only in case collapse to one, so at most one term is
            // added per spelling group.
            var wanted = new HashSet<string>(records.Select(r => r.Synonym), StringComparer.OrdinalIgnoreCase);
            var ownedNow = new List<string>();

            foreach (var term in wanted)
            {
                // Terms compare case-insensitively, so "Revenue" and "revenue" count as the same
                // term.
                if (existing.Contains(term))
                {
                    // Already present: keep ownership only if we owned it before.
                    // Adopting a term we don't own would cause it to be deleted on the next apply.
                    if (previouslyOwned.Terms.Contains(term, StringComparer.OrdinalIgnoreCase))
                        ownedNow.Add(term);
                }
                else
                {
                    terms.Add(new JsonObject { [term] = new JsonObject { ["State"] = "Authored" } });
                    ownedNow.Add(term);
                    added++;
                }
            }

            // Owned terms no longer present in the model (renamed or removed) are pruned.
            removed += RemoveTerms(terms, previouslyOwned.Terms.Where(t => !wanted.Contains(t)));
            // The Created flag carries over from earlier runs, so an entity this projector made
            // stays removable later even when this run reused it.
            newOwnership[bindingKey] = new OwnedEntity(entityCreated || previouslyOwned.Created, ownedNow);
        }

        // Owned entities whose synonyms are gone lose their owned terms; entities we created
        // are removed once they have no terms left.
        foreach (var (bindingKey, owned) in ownership)
        {
            // Bindings that dropped out of the synonyms are not copied into newOwnership, so after
            // this pass their terms are no longer tracked.
            if (!synonyms.ContainsKey(bindingKey) && entityKeyFor.TryGetValue(bindingKey, out var key)
                && entities[key] is JsonObject staleNode)
            {
                if (staleNode["Terms"] is JsonArray staleTerms)
                    removed += RemoveTerms(staleTerms, owned.Terms);

                // A created entity is deleted only once it has no terms left, so terms someone
                // else added to it keep it alive.
                if (owned.Created && (staleNode["Terms"] is not JsonArray remaining || remaining.Count == 0))
                    entities.Remove(key);
            }
        }

        // Write on change, or when the culture has no linguistic metadata yet.
        if (added > 0 || removed > 0 || created > 0 || culture?.LinguisticMetadata == null)
        {
            culture ??= new Culture { Name = cultureName };
            // The culture is added only if it was not already in the collection.
            if (model.Cultures.Find(cultureName) == null) model.Cultures.Add(culture);
            culture.LinguisticMetadata ??= new LinguisticMetadata { ContentType = ContentType.Json };
            culture.LinguisticMetadata.Content = schema.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        }

        // Ownership is rewritten even when the schema was not, so a forgotten or emptied entry is
        // dropped.
        WriteOwnership(model, newOwnership);

        return new ProjectionResult(added, removed, created, cultureName);
    }

    // ---- binding model --------------------------------------------------
    //
    // Entities bind by name to a table, a hierarchy or a column-or-measure
    // (Binding = { ConceptualEntity, [Hierarchy | ConceptualProperty] }).

    private static string BindingKey(string objectType, string tableName, string objectName) =>
        objectType switch
        {
            "Table" => "T|" + tableName,
            "Hierarchy" => "H|" + tableName + "|" + objectName,
            _ => "P|" + tableName + "|" + objectName
        };

    private static JsonObject BuildBinding(string objectType, string tableName, string objectName)
    {
        return objectType switch
        {
            "Table" => new JsonObject { ["ConceptualEntity"] = tableName },
            "Hierarchy" => new JsonObject
            {
                ["ConceptualEntity"] = tableName,
                ["Hierarchy"] = objectName
            },
            _ => new JsonObject
            {
                ["ConceptualEntity"] = tableName,
                ["ConceptualProperty"] = objectName
            }
        };
    }

    /// <summary>Same shape as the writer's keys: T|table, H|table|hier, P|table|prop.</summary>
    private static string? BindingKeyOf(JsonNode? entityNode)
    {
        if (entityNode?["Definition"]?["Binding"] is not JsonObject binding) return null;
        if (binding["ConceptualEntity"]?.GetValue<string>() is not { } table) return null;

        if (binding["Hierarchy"]?.GetValue<string>() is { } hierarchy)
            return "H|" + table + "|" + hierarchy;

        if (binding["ConceptualProperty"]?.GetValue<string>() is { } property)
            return "P|" + table + "|" + property;

        return "T|" + table;
    }

    private static string UniqueEntityKey(JsonObject entities, string tableName, string objectName)
    {
        // Example: table "Sales" with measure "Total Amount" gives "sales.total_amount"; if that
        // key is taken, "sales.total_amount_2", then "_3", and so on. When both names are equal,
        // the key is just the table slug.
        var baseKey = Slug(tableName == objectName ? tableName : tableName + "." + objectName);
        if (!entities.ContainsKey(baseKey)) return baseKey;

        for (int i = 2; ; i++)
        {
            var candidate = $"{baseKey}_{i}";
            if (!entities.ContainsKey(candidate)) return candidate;
        }
    }

    private static string Slug(string s) =>
        new(s.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) || c == '.' ? c : '_').ToArray());

    private static IEnumerable<string> TermNames(JsonArray terms) =>
        terms.OfType<JsonObject>().SelectMany(t => t.Select(kv => kv.Key));

    private static int RemoveTerms(JsonArray terms, IEnumerable<string> names)
    {
        var remove = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        // An empty removal set leaves the array unchanged.
        if (remove.Count == 0) return 0;

        int removed = 0;
        // Walking backwards keeps RemoveAt from shifting entries that are not yet checked.
        for (int i = terms.Count - 1; i >= 0; i--)
        {
            // A term object may hold several keys; the whole object goes if any key matches, and
            // it counts as one removal.
            if (terms[i] is JsonObject t && t.Select(kv => kv.Key).Any(remove.Contains))
            {
                terms.RemoveAt(i);
                removed++;
            }
        }
        return removed;
    }

    // ---- editor-owned ownership annotation ------------------------------

    private sealed record OwnedEntity(bool Created, List<string> Terms);

    private static Dictionary<string, OwnedEntity> ReadOwnership(Model model)
    {
        var text = model.Annotations.Find(OwnershipAnnotation)?.Value;
        if (string.IsNullOrWhiteSpace(text))
            return new Dictionary<string, OwnedEntity>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // The deserialized dictionary uses the default comparer; it is rewrapped so keys match
            // case-insensitively like the synonym groups.
            var parsed = JsonSerializer.Deserialize<Dictionary<string, OwnedEntity>>(text);
            return parsed == null ? new Dictionary<string, OwnedEntity>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, OwnedEntity>(parsed, StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            // An unreadable annotation counts as owning nothing, so terms added earlier are kept
            // and never pruned.
            return new Dictionary<string, OwnedEntity>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private static void WriteOwnership(Model model, Dictionary<string, OwnedEntity> ownership)
    {
        var existing = model.Annotations.Find(OwnershipAnnotation);
        // Entries that own no terms and did not create their entity are not stored.
        var live = ownership.Where(kv => kv.Value.Terms.Count > 0 || kv.Value.Created).ToDictionary(kv => kv.Key, kv => kv.Value);

        // With nothing live the annotation is removed rather than left empty.
        if (live.Count == 0)
        {
            if (existing != null) model.Annotations.Remove(existing);
            return;
        }

        var json = JsonSerializer.Serialize(live);
        if (existing != null) existing.Value = json;
        else model.Annotations.Add(new Annotation { Name = OwnershipAnnotation, Value = json });
    }

    public sealed record ProjectionResult(int TermsAdded, int TermsRemoved, int EntitiesCreated, string CultureName);
}
