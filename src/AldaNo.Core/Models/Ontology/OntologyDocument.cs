using System.Text.Json.Serialization;

namespace AldaNo.Core.Models.Ontology;

/// <summary>
/// A semantic-model ontology as kept in <c>ontologies/&lt;slug&gt;.jsonld</c>: the business concepts
/// (entities) of its member models, where each lives in those models (bindings), and the verbs
/// people asserted between them (predicates). The JSON names and the <c>@context</c> make the file
/// JSON-LD: labels, definitions, synonyms and the hierarchy read as RDFS/SKOS terms.
/// </summary>
public class OntologyDocument
{
    private static readonly Dictionary<string, object> JsonLdContext = new()
    {
        ["@vocab"] = "urn:aldano:ontology#",
        ["rdfs"] = "http://www.w3.org/2000/01/rdf-schema#",
        ["skos"] = "http://www.w3.org/2004/02/skos/core#",
        ["label"] = "rdfs:label",
        ["description"] = "rdfs:comment",
        ["definition"] = "skos:definition",
        ["synonyms"] = "skos:altLabel",
        ["broader"] = new Dictionary<string, string> { ["@id"] = "skos:broader", ["@type"] = "@id" },
        ["subject"] = new Dictionary<string, string> { ["@type"] = "@id" },
        ["object"] = new Dictionary<string, string> { ["@type"] = "@id" },
    };

    /// <summary>
    /// Written with every document and ignored on read.
    /// </summary>
    [JsonPropertyName("@context")] public IReadOnlyDictionary<string, object> Context => JsonLdContext;

    [JsonPropertyName("label")] public string Label { get; set; } = "";
    [JsonPropertyName("description")] public string? Description { get; set; }

    /// <summary>
    /// Names of the models the ontology covers.
    /// </summary>
    [JsonPropertyName("memberModels")] public List<string> MemberModels { get; set; } = [];
    [JsonPropertyName("entities")] public List<OntologyEntity> Entities { get; set; } = [];
    [JsonPropertyName("predicates")] public List<OntologyPredicate> Predicates { get; set; } = [];
}

/// <summary>
/// A business concept. Broader is the id of the concept it is a level of, null at the top.
/// </summary>
public class OntologyEntity
{
    [JsonPropertyName("@id")] public string Id { get; set; } = "";
    [JsonPropertyName("label")] public string Label { get; set; } = "";
    [JsonPropertyName("definition")] public string? Definition { get; set; }
    [JsonPropertyName("synonyms")] public List<string> Synonyms { get; set; } = [];
    [JsonPropertyName("broader")] public string? Broader { get; set; }
    [JsonPropertyName("bindings")] public List<OntologyBinding> Bindings { get; set; } = [];
    [JsonPropertyName("needsReview")] public bool NeedsReview { get; set; }
}

/// <summary>
/// Where an entity lives: a model table with its identity key columns (best first; a composite
/// key is one entry, see <see cref="OntologyKeys"/>), or a system outside the models, named by
/// ExternalSystem and Locator.
/// </summary>
public class OntologyBinding
{
    [JsonPropertyName("model")] public string? Model { get; set; }
    [JsonPropertyName("table")] public string? Table { get; set; }
    [JsonPropertyName("keyColumns")] public List<string> KeyColumns { get; set; } = [];
    [JsonPropertyName("externalSystem")] public string? ExternalSystem { get; set; }
    [JsonPropertyName("locator")] public string? Locator { get; set; }
    [JsonPropertyName("needsReview")] public bool NeedsReview { get; set; }

    /// <summary>
    /// An external binding is one that names an external system, even an empty one.
    /// </summary>
    [JsonIgnore] public bool IsExternal => ExternalSystem is not null;
}

/// <summary>
/// A verb a person asserted between two entities, by their ids.
/// </summary>
public class OntologyPredicate
{
    [JsonPropertyName("subject")] public string Subject { get; set; } = "";
    [JsonPropertyName("label")] public string Label { get; set; } = "";
    [JsonPropertyName("object")] public string Object { get; set; } = "";
    [JsonPropertyName("needsReview")] public bool NeedsReview { get; set; }
}
