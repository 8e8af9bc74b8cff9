/*
 * Collects the tables and columns that have synonyms, read from the linguistic metadata JSON of
 * every culture in the model. An entity counts when it has two or more terms and a binding. A
 * table is recorded as its name and a column as "table|column". A null model gives an empty set.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

public static class LinguisticSynonyms
{
    public static HashSet<string> GetObjectsWithSynonyms(Model? model)
    {
        // Case-insensitive, so an object found in several cultures is added once.
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (model == null) return result;
        foreach (var c in model.Cultures)
        {
            var lm = c.LinguisticMetadata?.Content;
            if (string.IsNullOrWhiteSpace(lm)) continue;
            try
            {
                using var doc = JsonDocument.Parse(lm);
                if (!doc.RootElement.TryGetProperty("Entities", out var entities)) continue;
                if (entities.ValueKind != JsonValueKind.Object) continue;
                foreach (var prop in entities.EnumerateObject())
                {
                    var entity = prop.Value;
                    // A single term is not a synonym, so an entity needs more than one term and a
                    // Definition.Binding; an entity with Terms of length 1 is skipped.
                    if (entity.TryGetProperty("Terms", out var termsEl) &&
                        termsEl.ValueKind == JsonValueKind.Array &&
                        termsEl.GetArrayLength() > 1 &&
                        entity.TryGetProperty("Definition", out var defEl) &&
                        defEl.TryGetProperty("Binding", out var bindEl))
                    {
                        var table = bindEl.TryGetProperty("ConceptualEntity", out var te) ? te.GetString() : null;
                        if (!string.IsNullOrEmpty(table))
                        {
                            var col = bindEl.TryGetProperty("ConceptualProperty", out var ce) ? ce.GetString() : null;
                            // A binding without ConceptualProperty points at the table itself; for
                            // example Sales with Amount gives "Sales|Amount".
                            result.Add(string.IsNullOrEmpty(col) ? table! : $"{table}|{col}");
                        }
                    }
                }
            }
            catch (JsonException)
            {
                // Ignore malformed metadata.
            }
        }
        return result;
    }
}
