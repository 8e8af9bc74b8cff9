/*
 * Keeps a list of synonyms for Tabular model objects as a JSON string array inside an annotation
 * named SME_Synonyms. GetSynonyms reads and deserializes that annotation, and SetSynonyms
 * normalizes the list and writes it back. AddSynonym, RemoveSynonym and HasSynonym each read the
 * current list through GetSynonyms, and the first two write it back through SetSynonyms.
 * GetAllSynonyms walks every table of a model and returns one record per synonym. Objects of a
 * type that GetAnnotations does not list read as having no synonyms, and writes to them are
 * ignored.
 */
using System.Text.Json;
using Microsoft.AnalysisServices.Tabular;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace AldaNo.Core.Helpers;

/// <summary>
/// ObjectType is "Table", "Measure", "Column" or "Hierarchy" as set by GetAllSynonyms; for a table,
/// TableName and ObjectName are both the table's name.
/// </summary>
public record SynonymRecord(string ObjectType, string TableName, string ObjectName, string Synonym);

public static class SynonymHelper
{
    private const string SynonymsAnnotationName = "SME_Synonyms";

    public static List<string> GetSynonyms(MetadataObject obj)
    {
        var annotations = GetAnnotations(obj);
        if (annotations == null) return [];
        var annotation = annotations.Find(SynonymsAnnotationName);
        if (annotation == null) return [];
        var json = annotation.Value;
        if (string.IsNullOrEmpty(json)) return [];
        // Malformed JSON or a literal JSON null reads as an empty list instead of throwing.
        try { return JsonSerializer.Deserialize<List<string>>(json) ?? []; }
        catch { return []; }
    }

    public static void SetSynonyms(MetadataObject obj, List<string> synonyms)
    {
        var annotations = GetAnnotations(obj);
        if (annotations == null) return;
        // Case variants collapse to the first one seen, then the list is sorted ignoring case,
        // e.g. ["b","B","a"] becomes ["a","b"].
        var distinct = synonyms.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
        var existing = annotations.Find(SynonymsAnnotationName);
        // An empty result removes the annotation rather than storing "[]".
        if (distinct.Count == 0)
        {
            if (existing != null) annotations.Remove(existing);
            return;
        }
        var json = JsonSerializer.Serialize(distinct);
        if (existing == null)
        {
            var annotation = new Annotation { Name = SynonymsAnnotationName, Value = json };
            annotations.Add(annotation);
        }
        else
        {
            existing.Value = json;
        }
    }

    public static void AddSynonym(MetadataObject obj, string synonym)
    {
        if (string.IsNullOrWhiteSpace(synonym)) return;
        var current = GetSynonyms(obj);
        if (current.Any(s => s.Equals(synonym, StringComparison.OrdinalIgnoreCase))) return;
        current.Add(synonym);
        SetSynonyms(obj, current);
    }

    public static void RemoveSynonym(MetadataObject obj, string synonym)
    {
        var current = GetSynonyms(obj);
        // If this empties the list, SetSynonyms removes the annotation.
        current.RemoveAll(s => s.Equals(synonym, StringComparison.OrdinalIgnoreCase));
        SetSynonyms(obj, current);
    }

    public static bool HasSynonym(MetadataObject obj, string synonym) =>
        GetSynonyms(obj).Any(s => s.Equals(synonym, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Evaluated lazily; synonyms on levels, partitions or the model itself are not reported here,
    /// even though GetSynonyms can read them.
    /// </summary>
    public static IEnumerable<SynonymRecord> GetAllSynonyms(Model model)
    {
        foreach (var table in model.Tables)
        {
            foreach (var syn in GetSynonyms(table))
                yield return new SynonymRecord("Table", table.Name, table.Name, syn);

            foreach (var measure in table.Measures)
            {
                foreach (var syn in GetSynonyms(measure))
                    yield return new SynonymRecord("Measure", table.Name, measure.Name, syn);
            }

            foreach (var column in table.Columns)
            {
                foreach (var syn in GetSynonyms(column))
                    yield return new SynonymRecord("Column", table.Name, column.Name, syn);
            }

            foreach (var hierarchy in table.Hierarchies)
            {
                foreach (var syn in GetSynonyms(hierarchy))
                    yield return new SynonymRecord("Hierarchy", table.Name, hierarchy.Name, syn);
            }
        }
    }

    private static AnnotationCollection? GetAnnotations(MetadataObject obj) => obj switch
    {
        Table t => t.Annotations,
        Column c => c.Annotations,
        Measure m => m.Annotations,
        Hierarchy h => h.Annotations,
        Level l => l.Annotations,
        Partition p => p.Annotations,
        Model md => md.Annotations,
        _ => null
    };
}
