// Stand-in for the Tabular Object Model (Microsoft.AnalysisServices), which is not served here: only the members AldaNo calls.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Microsoft.AnalysisServices.Tabular;

/// <summary>
/// Reads and writes a database as TMSL JSON (the .bim format). Properties are copied by reflection under their
/// camel-cased names, enums as camel-cased names, values equal to a new object's left out. Where TMSL differs it
/// is written out here: object kinds ("type"), references by name, and the translations of a culture.
/// </summary>
public static class JsonSerializer
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly ConcurrentDictionary<Type, (PropertyInfo[] Props, object Blank)> Shapes = new();

    /// <summary>The concrete types of abstract objects by their TMSL "type", and the type TMSL assumes when there is none.</summary>
    private static readonly Dictionary<Type, (string Default, Dictionary<string, Type> Kinds)> Kinds = new()
    {
        [typeof(Column)] = ("data", new() { ["data"] = typeof(DataColumn), ["calculated"] = typeof(CalculatedColumn), ["calculatedTableColumn"] = typeof(CalculatedTableColumn), ["rowNumber"] = typeof(RowNumberColumn) }),
        [typeof(PartitionSource)] = ("query", new() { ["query"] = typeof(QueryPartitionSource), ["m"] = typeof(MPartitionSource), ["calculated"] = typeof(CalculatedPartitionSource), ["entity"] = typeof(EntityPartitionSource), ["calculationGroup"] = typeof(CalculationGroupSource) }),
        [typeof(DataSource)] = ("provider", new() { ["provider"] = typeof(ProviderDataSource), ["structured"] = typeof(StructuredDataSource) }),
        [typeof(Relationship)] = ("singleColumn", new() { ["singleColumn"] = typeof(SingleColumnRelationship) }),
        [typeof(ExtendedProperty)] = ("", new() { ["json"] = typeof(JsonExtendedProperty), ["string"] = typeof(JsonExtendedProperty) }),
    };

    /// <summary>The collections a culture's translations descend through, from the model down.</summary>
    private static readonly HashSet<string> Translatable = ["Tables", "Columns", "Measures", "Hierarchies", "Levels", "Perspectives", "Roles", "Expressions"];

    /// <summary>The database as a TMSL JSON document.</summary>
    public static string SerializeDatabase(Database database, SerializeOptions? options = null)
    {
        options ??= new SerializeOptions();
        var json = new JsonObject { ["name"] = database.Name };
        if (!string.IsNullOrEmpty(database.ID)) json["id"] = database.ID;
        if (database.Description is not null) json["description"] = database.Description;
        json["compatibilityLevel"] = database.CompatibilityLevel;
        if (database.CompatibilityMode != CompatibilityMode.Unknown) json["compatibilityMode"] = Camel(database.CompatibilityMode);
        if (database.Model is { } model) json["model"] = Write(model, options);
        return json.ToJsonString(Indented);
    }

    /// <summary>A database read from a TMSL JSON document; <paramref name="compatibilityMode"/> is set on it.</summary>
    public static Database DeserializeDatabase(string json, DeserializeOptions? options = null, CompatibilityMode compatibilityMode = CompatibilityMode.Unknown)
    {
        var root = JsonNode.Parse(json) as JsonObject ?? throw new JsonException("A TMSL database is a JSON object.");
        var declared = Enum.TryParse<CompatibilityMode>(Str(root["compatibilityMode"]), true, out var mode) ? mode : CompatibilityMode.Unknown;
        if (compatibilityMode == CompatibilityMode.AnalysisServices && declared == CompatibilityMode.PowerBI)
            throw new InvalidOperationException("The database is in Power BI compatibility mode and can't be loaded in Analysis Services mode.");

        var model = new Model();
        var later = new List<Action>();
        if (root["model"] is JsonObject modelJson) Read(model, modelJson, model, later);
        var database = new Database
        {
            Name = Str(root["name"]) ?? "",
            ID = Str(root["id"]) ?? "",
            Description = Str(root["description"]),
            CompatibilityLevel = int.TryParse(Str(root["compatibilityLevel"]), out var level) ? level : 0,
            CompatibilityMode = compatibilityMode == CompatibilityMode.Unknown ? declared : compatibilityMode,
            Model = model,
        };
        // References by name are resolved once the whole tree stands; a name that matches nothing leaves the reference empty.
        foreach (var resolve in later) resolve();
        return database;
    }

    private static JsonObject Write(object obj, SerializeOptions options)
    {
        var json = new JsonObject();
        var (props, blank) = Shape(obj.GetType());
        // Perspective members and permissions are named after the object they refer to.
        var namedAfter = NamedAfter(obj);
        if ((namedAfter?.Name ?? (obj as NamedMetadataObject)?.Name) is { Length: > 0 } ownName) json[obj is ModelRoleMember ? "memberName" : "name"] = ownName;
        foreach (var (type, (defaultKind, kinds)) in Kinds)
            if (type.IsInstanceOfType(obj) && kinds.First(k => k.Value == obj.GetType()).Key is var kind && kind != defaultKind) json["type"] = kind;

        foreach (var p in props)
        {
            var value = p.GetValue(obj);
            if (value is null || value == namedAfter || value is ObjectTranslationCollection) continue;
            var key = Key(p);
            switch (value)
            {
                case IMetadataCollection items:
                    var array = new JsonArray();
                    foreach (MetadataObject item in items)
                        if (!(options.IgnoreInferredObjects && item is RowNumberColumn)) array.Add(Write(item, options));
                    if (array.Count > 0) json[key] = array;
                    break;
                case MetadataObject child when child.Parent == obj:
                    json[key] = Write(child, options);
                    break;
                case NamedMetadataObject target:
                    // A relationship names each end by table and column.
                    if (obj is Relationship && target is Column column) json[key.Replace("Column", "Table")] = column.Table?.Name;
                    json[key] = target.Name;
                    break;
                case Credential credential:
                    var properties = new JsonObject();
                    foreach (var (name, v) in credential)
                        if (options.IncludeRestrictedInformation || !name.Equals(nameof(Credential.Password), StringComparison.OrdinalIgnoreCase))
                            properties[name] = v is bool b ? b : v?.ToString();
                    json[key] = properties;
                    break;
                case string or bool or int or Enum:
                    // Ordinals and an expression's kind are written even when they hold the default.
                    if ((p.Name is nameof(Level.Ordinal) or nameof(NamedExpression.Kind) || !Equals(value, p.GetValue(blank))) && Scalar(p, value, options) is { } node) json[key] = node;
                    break;
                default:
                    var nested = Write(value, options);
                    if (nested.Count > 0) json[key] = nested;
                    break;
            }
        }

        if (obj is Culture { Parent: Model model } culture
            && WriteTranslations(model, culture.ObjectTranslations.Where(t => t.Object is not null).ToLookup(t => t.Object!)) is { } translations)
            json["translations"] = new JsonObject { ["model"] = translations };
        return json;
    }

    private static JsonNode? Scalar(PropertyInfo p, object value, SerializeOptions options) => value switch
    {
        string s when IsRawJson(p) => ParseOrString(s),
        string s when options.SplitMultilineStrings && s.Contains('\n') && (p.Name.EndsWith("Expression") || p.Name == nameof(QueryPartitionSource.Query))
            => new JsonArray(s.Split('\n').Select(line => (JsonNode?)line).ToArray()),
        string s => s,
        bool b => b,
        int i => i,
        Enum e => Camel(e),
        _ => null,
    };

    private static void Read(object obj, JsonObject json, Model model, List<Action> later)
    {
        if (obj is NamedMetadataObject named) named.Name = Str(json[obj is ModelRoleMember ? "memberName" : "name"]) ?? "";
        if (obj is MetadataObject metadata) Refer(metadata, json, model, later);
        foreach (var p in Shape(obj.GetType()).Props)
        {
            if (json[Key(p)] is not { } node) continue;
            var type = p.PropertyType;
            if (p.GetValue(obj) is IMetadataCollection items)
            {
                foreach (var itemJson in node.AsArray().OfType<JsonObject>())
                    if (Create(ElementType(type), itemJson) is { } item)
                    {
                        items.AddObject(item);
                        Read(item, itemJson, model, later);
                    }
            }
            else if (typeof(MetadataObject).IsAssignableFrom(type))
            {
                // An object is a child of this one; a name is a reference, resolved in Refer.
                if (node is JsonObject childJson && Create(type, childJson) is { } child)
                {
                    p.SetValue(obj, child);
                    Read(child, childJson, model, later);
                }
            }
            else if (type == typeof(Credential))
            {
                var credential = new Credential();
                foreach (var (name, v) in node.AsObject())
                    credential[name] = v is JsonValue value && value.TryGetValue(out bool b) ? b : Str(v);
                p.SetValue(obj, credential);
            }
            else if (type == typeof(string))
                p.SetValue(obj, IsRawJson(p) && node is not JsonValue ? node.ToJsonString() : Str(node));
            else if (type == typeof(bool) || type == typeof(int) || type.IsEnum)
            {
                var text = Str(node);
                object? value = type == typeof(bool) ? bool.Parse(text!) : type == typeof(int) ? int.Parse(text!)
                    : Enum.TryParse(type, text, true, out var e) ? e : null;
                // A name the enum doesn't hold leaves the default.
                if (value is not null) p.SetValue(obj, value);
            }
            else if (node is JsonObject nestedJson)
            {
                var nested = p.GetValue(obj) ?? Activator.CreateInstance(type)!;
                Read(nested, nestedJson, model, later);
                p.SetValue(obj, nested);
            }
        }

        if (obj is Culture culture && json["translations"]?["model"] is JsonObject translations)
            later.Add(() => ReadTranslations(model, translations, culture));
    }

    /// <summary>Queues the resolution of the references <paramref name="obj"/> holds by name.</summary>
    private static void Refer(MetadataObject obj, JsonObject json, Model model, List<Action> later)
    {
        string RefName(string key) => Str(json[key]) ?? "";
        switch (obj)
        {
            case Column c when json["sortByColumn"] is not null:
                var sortBy = RefName("sortByColumn");
                later.Add(() => c.SortByColumn = c.Table?.Columns.Find(sortBy));
                break;
            case Level l:
                var levelColumn = RefName("column");
                later.Add(() => l.Column = (l.Parent as Hierarchy)?.Table?.Columns.Find(levelColumn));
                break;
            case SingleColumnRelationship r:
                var (fromTable, fromColumn, toTable, toColumn) = (RefName("fromTable"), RefName("fromColumn"), RefName("toTable"), RefName("toColumn"));
                later.Add(() =>
                {
                    r.FromColumn = model.Tables.Find(fromTable)?.Columns.Find(fromColumn);
                    r.ToColumn = model.Tables.Find(toTable)?.Columns.Find(toColumn);
                });
                break;
            case EntityPartitionSource e when json["expressionSource"] is not null:
                var expression = RefName("expressionSource");
                later.Add(() => e.ExpressionSource = model.Expressions.Find(expression));
                break;
            case QueryPartitionSource q when json["dataSource"] is not null:
                var dataSource = RefName("dataSource");
                later.Add(() => q.DataSource = model.DataSources.Find(dataSource));
                break;
            // Parents queue before their children, so a perspective table or table permission is resolved first.
            case PerspectiveTable pt: later.Add(() => pt.Table = model.Tables.Find(pt.Name)); break;
            case PerspectiveColumn pc: later.Add(() => pc.Column = (pc.Parent as PerspectiveTable)?.Table?.Columns.Find(pc.Name)); break;
            case PerspectiveMeasure pm: later.Add(() => pm.Measure = (pm.Parent as PerspectiveTable)?.Table?.Measures.Find(pm.Name)); break;
            case PerspectiveHierarchy ph: later.Add(() => ph.Hierarchy = (ph.Parent as PerspectiveTable)?.Table?.Hierarchies.Find(ph.Name)); break;
            case TablePermission tp: later.Add(() => tp.Table = model.Tables.Find(tp.Name)); break;
            case ColumnPermission cp: later.Add(() => cp.Column = (cp.Parent as TablePermission)?.Table?.Columns.Find(cp.Name)); break;
        }
    }

    /// <summary>The object a perspective member or permission refers to, whose name it carries.</summary>
    private static NamedMetadataObject? NamedAfter(object obj) => obj switch
    {
        PerspectiveTable x => x.Table,
        PerspectiveColumn x => x.Column,
        PerspectiveMeasure x => x.Measure,
        PerspectiveHierarchy x => x.Hierarchy,
        TablePermission x => x.Table,
        ColumnPermission x => x.Column,
        _ => null,
    };

    /// <summary>The translations of <paramref name="obj"/> and the objects under it, or null when there are none.</summary>
    private static JsonObject? WriteTranslations(NamedMetadataObject obj, ILookup<MetadataObject, ObjectTranslation> byObject)
    {
        var json = new JsonObject { ["name"] = obj.Name };
        foreach (var t in byObject[obj].OrderBy(t => t.Property))
            if (t.Value is not null) json["translated" + t.Property] = t.Value;
        foreach (var p in Shape(obj.GetType()).Props)
            if (Translatable.Contains(p.Name) && p.GetValue(obj) is IMetadataCollection items)
            {
                var array = new JsonArray(items.Cast<NamedMetadataObject>().Select(i => (JsonNode?)WriteTranslations(i, byObject)).Where(i => i is not null).ToArray());
                if (array.Count > 0) json[Key(p)] = array;
            }
        return json.Count > 1 ? json : null;
    }

    private static void ReadTranslations(NamedMetadataObject obj, JsonObject json, Culture culture)
    {
        foreach (var property in Enum.GetValues<TranslatedProperty>())
            if (Str(json["translated" + property]) is { } value) culture.ObjectTranslations.SetTranslation(obj, property, value);
        foreach (var p in Shape(obj.GetType()).Props)
            if (Translatable.Contains(p.Name) && json[Key(p)] is JsonArray array && p.GetValue(obj) is IMetadataCollection items)
                foreach (var itemJson in array.OfType<JsonObject>())
                    if (items.Cast<NamedMetadataObject>().FirstOrDefault(i => string.Equals(i.Name, Str(itemJson["name"]), StringComparison.OrdinalIgnoreCase)) is { } item)
                        ReadTranslations(item, itemJson, culture);
    }

    /// <summary>A new object of the type the JSON names, or null when the stand-in doesn't model that kind.</summary>
    private static MetadataObject? Create(Type declared, JsonObject json)
    {
        if (declared == typeof(ModelRoleMember))
            return json.ContainsKey("identityProvider") ? new ExternalModelRoleMember() : new WindowsModelRoleMember();
        if (!Kinds.TryGetValue(declared, out var kinds)) return (MetadataObject)Activator.CreateInstance(declared)!;
        return kinds.Kinds.TryGetValue(Str(json["type"]) ?? kinds.Default, out var type) ? (MetadataObject)Activator.CreateInstance(type)! : null;
    }

    /// <summary>The public properties of a type that are copied, values first, then collections (annotations last), and a new instance holding the defaults.</summary>
    private static (PropertyInfo[] Props, object Blank) Shape(Type type) => Shapes.GetOrAdd(type, t =>
    (
        t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.GetIndexParameters().Length == 0 && p.Name is not (nameof(NamedMetadataObject.Name) or nameof(ModelRoleMember.MemberName))
                        && (p.SetMethod is { IsPublic: true } || typeof(IMetadataCollection).IsAssignableFrom(p.PropertyType)))
            .OrderBy(p => !typeof(IMetadataCollection).IsAssignableFrom(p.PropertyType) ? 0 : p.DeclaringType == typeof(NamedMetadataObject) ? 2 : 1)
            .ThenBy(p => Depth(p.DeclaringType)).ThenBy(p => p.MetadataToken).ToArray(),
        Activator.CreateInstance(t)!
    ));

    private static int Depth(Type? type) => type is null ? 0 : 1 + Depth(type.BaseType);

    private static Type ElementType(Type collection)
    {
        for (var t = collection; t is not null; t = t.BaseType)
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(MetadataObjectCollection<>)) return t.GetGenericArguments()[0];
        throw new ArgumentException($"{collection} is not a metadata collection.");
    }

    /// <summary>The TMSL name of a property: camel case, perspective members without their prefix.</summary>
    private static string Key(PropertyInfo p)
        => JsonNamingPolicy.CamelCase.ConvertName(p.Name.StartsWith(nameof(Perspective)) && p.DeclaringType != typeof(Model) ? p.Name[nameof(Perspective).Length..] : p.Name);

    private static string? Camel(Enum value) => Enum.GetName(value.GetType(), value) is { } name ? JsonNamingPolicy.CamelCase.ConvertName(name) : null;

    /// <summary>Properties whose text is JSON and is written as JSON.</summary>
    private static bool IsRawJson(PropertyInfo p)
        => p.DeclaringType == typeof(JsonExtendedProperty) || (p.DeclaringType == typeof(LinguisticMetadata) && p.Name == nameof(LinguisticMetadata.Content));

    private static JsonNode? ParseOrString(string text)
    {
        try { return JsonNode.Parse(text); }
        catch (JsonException) { return text; }
    }

    /// <summary>A value as text; an array of lines is joined (multi-line strings may be written either way).</summary>
    private static string? Str(JsonNode? node) => node switch
    {
        null => null,
        JsonArray lines => string.Join("\n", lines.Select(Str)),
        JsonValue value when value.GetValueKind() == JsonValueKind.String => value.GetValue<string>(),
        _ => node.ToJsonString(),
    };
}

/// <summary>How a database is written as JSON.</summary>
public class SerializeOptions
{
    /// <summary>Multi-line expressions are written as arrays of lines.</summary>
    public bool SplitMultilineStrings { get; set; }
    /// <summary>Objects the engine inferred (such as row-number columns) are left out.</summary>
    public bool IgnoreInferredObjects { get; set; }
    /// <summary>Restricted information (such as credentials) is written too.</summary>
    public bool IncludeRestrictedInformation { get; set; }
}

/// <summary>How a database is read from JSON.</summary>
public class DeserializeOptions { }
