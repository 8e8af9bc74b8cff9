// Stand-in for the Tabular Object Model (Microsoft.AnalysisServices), which is not served here: only the members AldaNo calls.
using System.Text;
using Microsoft.AnalysisServices.Tabular.Serialization;
using Microsoft.AnalysisServices.Tabular.Tmdl;

namespace Microsoft.AnalysisServices.Tabular;

/// <summary>
/// Reads the TMDL documents of a folder into a database. Each line is a declaration (<c>table Sales</c>,
/// <c>measure 'Total' = SUM(...)</c>), a property (<c>key: value</c>, <c>key = expression</c> or a bare flag) or a
/// <c>///</c> description of the next line; a line belongs to the nearest line above it indented one level less.
/// References by name are linked once every document is read; those that name nothing are reported together.
/// </summary>
internal sealed class TmdlReader
{
    private sealed class Node
    {
        public string Kind = "";
        public string? Name, Value, Expr, Description;
        public readonly List<Node> Children = new();

        public bool Is(string kind) => Kind.Equals(kind, StringComparison.OrdinalIgnoreCase);
        public Node? Child(string kind) => Children.Find(c => c.Is(kind));
        public IEnumerable<Node> All(string kind) => Children.Where(c => c.Is(kind));
        public string? Text(string kind) => Child(kind) is { } c ? c.Value ?? c.Expr : null;
        public bool Flag(string kind, bool defaultValue = false)
            => Child(kind) is not { } c ? defaultValue : c.Value is null || (bool.TryParse(c.Value, out var b) ? b : defaultValue);
        public int Int(string kind, int defaultValue) => int.TryParse(Text(kind), out var v) ? v : defaultValue;
        public T Enum<T>(string kind, T defaultValue) where T : struct, System.Enum
            => System.Enum.TryParse<T>(Text(kind), true, out var v) ? v : defaultValue;
    }

    private readonly MetadataDeserializationOptions options;
    private readonly List<TmdlReferenceResolutionError> errors = new();
    private readonly List<Action> links = new();
    private readonly Model model = new();

    private TmdlReader(MetadataDeserializationOptions options) => this.options = options;

    public static Database ReadFolder(string path, MetadataDeserializationOptions options)
    {
        if (!Directory.Exists(path)) throw new DirectoryNotFoundException($"TMDL folder not found: {path}");
        var roots = Directory.EnumerateFiles(path, "*.tmdl", SearchOption.AllDirectories)
            .OrderBy(f => f, StringComparer.Ordinal)
            .SelectMany(f => Parse(File.ReadAllText(f), Path.GetRelativePath(path, f)))
            .ToList();
        return new TmdlReader(options).Build(roots);
    }

    private Database Build(List<Node> roots)
    {
        var db = new Database();
        if (roots.Find(n => n.Is("database")) is { } d)
        {
            db.Name = d.Name ?? "";
            db.Description = d.Description;
            db.ID = d.Text("id") ?? db.Name;
            db.CompatibilityLevel = d.Int("compatibilityLevel", 0);
            db.CompatibilityMode = d.Enum("compatibilityMode", CompatibilityMode.Unknown);
        }
        var modelNode = roots.Find(n => n.Is("model"));
        if (modelNode is not null)
        {
            Common(model, modelNode);
            model.Culture = modelNode.Text("culture");
            model.DefaultMode = modelNode.Enum("defaultMode", ModeType.Import);
        }
        else model.Name = "Model";
        db.Model = model;

        foreach (var n in Roots("dataSource")) model.DataSources.Add(ReadDataSource(n));
        foreach (var n in Roots("expression")) model.Expressions.Add(Common(new NamedExpression { Kind = ExpressionKind.M, Expression = n.Expr }, n));
        foreach (var n in Roots("function")) model.Functions.Add(Common(new Function { Expression = n.Expr }, n));
        foreach (var n in Roots("table", "table")) model.Tables.Add(ReadTable(n));
        foreach (var n in Roots("relationship")) model.Relationships.Add(ReadRelationship(n));
        foreach (var n in Roots("role", "role")) model.Roles.Add(ReadRole(n));
        foreach (var n in Roots("perspective", "perspective")) model.Perspectives.Add(ReadPerspective(n));
        foreach (var n in Roots("cultureInfo", "cultureInfo")) model.Cultures.Add(ReadCulture(n));

        foreach (var link in links) link();
        if (errors.Count > 0 && options.ErrorOnUnresolvedLinks) throw new TmdlDeserializationWithReferenceErrorsException(errors);
        return db;

        // Objects kept in files of their own come in the order of the model's ref lines, the others after them.
        IEnumerable<Node> Roots(string kind, string? refKind = null)
        {
            var refs = modelNode?.All("ref").Where(r => string.Equals(r.Value, refKind, StringComparison.OrdinalIgnoreCase)).Select(r => r.Name).ToList() ?? [];
            return roots.Where(n => n.Is(kind))
                .OrderBy(n => refs.FindIndex(r => string.Equals(r, n.Name, StringComparison.OrdinalIgnoreCase)) is var i and >= 0 ? i : int.MaxValue);
        }
    }

    private Table ReadTable(Node n)
    {
        var t = Common(new Table(), n);
        t.IsHidden = n.Flag("isHidden");
        t.DataCategory = n.Text("dataCategory");
        t.LineageTag = n.Text("lineageTag");
        t.SourceLineageTag = n.Text("sourceLineageTag");
        if (n.Child("defaultDetailRowsDefinition") is { } rows) t.DefaultDetailRowsDefinition = new DetailRowsDefinition { Expression = rows.Expr ?? rows.Value };
        if (n.Child("calculationGroup") is { } g)
        {
            var group = t.CalculationGroup = new CalculationGroup { Precedence = g.Int("precedence", 0) };
            foreach (var i in g.All("calculationItem"))
            {
                var item = Common(new CalculationItem { Expression = i.Expr, Ordinal = i.Int("ordinal", group.CalculationItems.Count) }, i);
                if (i.Child("formatStringDefinition") is { } f) item.FormatStringDefinition = new FormatStringDefinition { Expression = f.Expr ?? f.Value };
                group.CalculationItems.Add(item);
            }
        }
        foreach (var p in n.All("partition")) t.Partitions.Add(ReadPartition(p, t));
        // The columns of a table computed by DAX take their names from its expression.
        var calculatedTable = t.Partitions.Any(p => p.Source is CalculatedPartitionSource);
        foreach (var m in n.All("measure")) t.Measures.Add(ReadMeasure(m));
        foreach (var c in n.All("column")) t.Columns.Add(ReadColumn(c, t, calculatedTable));
        foreach (var h in n.All("hierarchy"))
        {
            var hierarchy = Common(new Hierarchy { IsHidden = h.Flag("isHidden"), DisplayFolder = h.Text("displayFolder"), LineageTag = h.Text("lineageTag"), SourceLineageTag = h.Text("sourceLineageTag") }, h);
            foreach (var l in h.All("level"))
            {
                var level = Common(new Level { Ordinal = l.Int("ordinal", hierarchy.Levels.Count), LineageTag = l.Text("lineageTag"), SourceLineageTag = l.Text("sourceLineageTag") }, l);
                hierarchy.Levels.Add(level);
                if (l.Text("column") is { } column)
                    links.Add(() => level.Column = Resolve($"Level: {t.Name}.{hierarchy.Name}.{level.Name}", column, t.Columns.Find(NamePath(column)[^1])));
            }
            t.Hierarchies.Add(hierarchy);
        }
        return t;
    }

    private Column ReadColumn(Node n, Table t, bool calculatedTable)
    {
        Column c = n.Expr is not null ? new CalculatedColumn { Expression = n.Expr }
            : calculatedTable ? new CalculatedTableColumn { SourceColumn = n.Text("sourceColumn") }
            : new DataColumn { SourceColumn = n.Text("sourceColumn") };
        Common(c, n);
        c.DataType = n.Enum("dataType", default(DataType));
        c.IsHidden = n.Flag("isHidden");
        c.IsKey = n.Flag("isKey");
        c.IsUnique = n.Flag("isUnique");
        c.IsNullable = n.Flag("isNullable", true);
        c.KeepUniqueRows = n.Flag("keepUniqueRows");
        c.FormatString = n.Text("formatString");
        c.DisplayFolder = n.Text("displayFolder");
        c.DataCategory = n.Text("dataCategory");
        c.LineageTag = n.Text("lineageTag");
        c.SourceLineageTag = n.Text("sourceLineageTag");
        c.SummarizeBy = n.Enum("summarizeBy", AggregateFunction.Default);
        c.EncodingHint = n.Enum("encodingHint", EncodingHintType.Default);
        if (n.Text("sortByColumn") is { } sort)
            links.Add(() => c.SortByColumn = Resolve($"Column: {t.Name}.{c.Name}", sort, t.Columns.Find(NamePath(sort)[^1])));
        return c;
    }

    private Measure ReadMeasure(Node n)
    {
        var m = Common(new Measure { Expression = n.Expr ?? "" }, n);
        m.DataType = n.Enum("dataType", DataType.Unknown);
        m.FormatString = n.Text("formatString");
        m.IsHidden = n.Flag("isHidden");
        m.DisplayFolder = n.Text("displayFolder");
        m.DataCategory = n.Text("dataCategory");
        m.LineageTag = n.Text("lineageTag");
        m.SourceLineageTag = n.Text("sourceLineageTag");
        if (n.Child("formatStringDefinition") is { } f) m.FormatStringDefinition = new FormatStringDefinition { Expression = f.Expr ?? f.Value };
        if (n.Child("detailRowsDefinition") is { } d) m.DetailRowsDefinition = new DetailRowsDefinition { Expression = d.Expr ?? d.Value };
        if (n.Child("kpi") is { } k)
            m.KPI = new KPI { TargetExpression = k.Text("targetExpression"), StatusExpression = k.Text("statusExpression"), TrendExpression = k.Text("trendExpression") };
        return m;
    }

    private Partition ReadPartition(Node n, Table t)
    {
        var p = Common(new Partition { Mode = n.Enum("mode", ModeType.Default) }, n);
        p.Source = n.Expr?.ToLowerInvariant() switch
        {
            "m" => new MPartitionSource { Expression = n.Text("source") },
            "query" => new QueryPartitionSource { Query = n.Text("source") },
            "calculated" => new CalculatedPartitionSource { Expression = n.Text("source") },
            "calculationgroup" => new CalculationGroupSource(),
            "entity" => new EntityPartitionSource { EntityName = n.Child("source")?.Text("entityName"), SchemaName = n.Child("source")?.Text("schemaName") },
            _ => null,
        };
        if (p.Source is EntityPartitionSource entity && n.Child("source")?.Text("expressionSource") is { } expression)
            links.Add(() => entity.ExpressionSource = Resolve($"Partition: {t.Name}.{p.Name}", expression, model.Expressions.Find(NamePath(expression)[^1])));
        return p;
    }

    private SingleColumnRelationship ReadRelationship(Node n)
    {
        var r = Common(new SingleColumnRelationship(), n);
        r.IsActive = n.Flag("isActive", true);
        r.CrossFilteringBehavior = n.Enum("crossFilteringBehavior", CrossFilteringBehavior.OneDirection);
        r.SecurityFilteringBehavior = n.Enum("securityFilteringBehavior", SecurityFilteringBehavior.OneDirection);
        r.FromCardinality = n.Enum("fromCardinality", RelationshipEndCardinality.Many);
        r.ToCardinality = n.Enum("toCardinality", RelationshipEndCardinality.One);
        if (n.Text("fromColumn") is { } from) links.Add(() => r.FromColumn = Resolve($"Relationship: {r.Name}", from, FindColumn(from)));
        if (n.Text("toColumn") is { } to) links.Add(() => r.ToColumn = Resolve($"Relationship: {r.Name}", to, FindColumn(to)));
        return r;

        Column? FindColumn(string reference) => NamePath(reference) is [var table, var column] ? model.Tables.Find(table)?.Columns.Find(column) : null;
    }

    private DataSource ReadDataSource(Node n)
    {
        if (!string.Equals(n.Text("type"), "structured", StringComparison.OrdinalIgnoreCase))
            return Common(new ProviderDataSource { ConnectionString = n.Text("connectionString") }, n);
        var details = n.Child("connectionDetails");
        var address = details?.Child("address");
        var s = Common(new StructuredDataSource(), n);
        s.ConnectionDetails = new ConnectionDetails { Protocol = details?.Text("protocol"), Address = new ConnectionAddress { Server = address?.Text("server"), Database = address?.Text("database") } };
        if (n.Child("credential") is { } credential)
        {
            s.Credential = new Credential();
            foreach (var property in credential.Children) s.Credential[property.Kind] = property.Value ?? property.Expr;
        }
        return s;
    }

    private ModelRole ReadRole(Node n)
    {
        var r = Common(new ModelRole { ModelPermission = n.Enum("modelPermission", default(ModelPermission)) }, n);
        var source = $"Role: {r.Name}";
        foreach (var m in n.All("member"))
            r.Members.Add(Common<ModelRoleMember>(m.Child("identityProvider") is { } provider ? new ExternalModelRoleMember { IdentityProvider = provider.Value ?? provider.Expr } : new WindowsModelRoleMember(), m));
        foreach (var tn in n.All("tablePermission"))
        {
            var permission = Common(new TablePermission { FilterExpression = tn.Expr, MetadataPermission = tn.Enum("metadataPermission", MetadataPermission.Default) }, tn);
            r.TablePermissions.Add(permission);
            links.Add(() => permission.Table = Resolve(source, permission.Name, model.Tables.Find(permission.Name)));
            foreach (var cn in tn.All("columnPermission"))
            {
                var column = Common(new ColumnPermission { MetadataPermission = cn.Enum("metadataPermission", MetadataPermission.Default) }, cn);
                permission.ColumnPermissions.Add(column);
                links.Add(() => column.Column = Resolve(source, column.Name, permission.Table?.Columns.Find(column.Name)));
            }
        }
        return r;
    }

    private Perspective ReadPerspective(Node n)
    {
        var p = Common(new Perspective(), n);
        var source = $"Perspective: {p.Name}";
        foreach (var tn in n.All("perspectiveTable"))
        {
            var pt = Common(new PerspectiveTable(), tn);
            p.PerspectiveTables.Add(pt);
            links.Add(() => pt.Table = Resolve(source, pt.Name, model.Tables.Find(pt.Name)));
            foreach (var x in tn.All("perspectiveColumn"))
            {
                var item = Common(new PerspectiveColumn(), x);
                pt.PerspectiveColumns.Add(item);
                links.Add(() => item.Column = Resolve(source, item.Name, pt.Table?.Columns.Find(item.Name)));
            }
            foreach (var x in tn.All("perspectiveMeasure"))
            {
                var item = Common(new PerspectiveMeasure(), x);
                pt.PerspectiveMeasures.Add(item);
                links.Add(() => item.Measure = Resolve(source, item.Name, pt.Table?.Measures.Find(item.Name)));
            }
            foreach (var x in tn.All("perspectiveHierarchy"))
            {
                var item = Common(new PerspectiveHierarchy(), x);
                pt.PerspectiveHierarchies.Add(item);
                links.Add(() => item.Hierarchy = Resolve(source, item.Name, pt.Table?.Hierarchies.Find(item.Name)));
            }
        }
        return p;
    }

    private Culture ReadCulture(Node n)
    {
        var c = Common(new Culture(), n);
        if (n.Child("linguisticMetadata") is { } lm)
            c.LinguisticMetadata = new LinguisticMetadata { Content = lm.Expr ?? lm.Value, ContentType = lm.Enum("contentType", default(ContentType)) };
        if (n.Child("translations") is { } translations) links.Add(() => Translate(c, translations, null));
        return c;
    }

    /// <summary>Translations nested under the path of their object: <c>model Model</c>, <c>table X</c>, <c>column Y</c> ...</summary>
    private void Translate(Culture culture, Node node, MetadataObject? target)
    {
        foreach (var x in node.Children)
        {
            if (target is not null && x.Name is null && System.Enum.TryParse<TranslatedProperty>(x.Kind, true, out var property))
                culture.ObjectTranslations.Add(new ObjectTranslation { Object = target, Property = property, Value = x.Value ?? x.Expr });
            else if (Resolve($"Culture: {culture.Name}", $"{x.Kind} {x.Name}", Find(target, x)) is { } child)
                Translate(culture, x, child);
        }
    }

    private MetadataObject? Find(MetadataObject? parent, Node n) => (parent, n.Kind.ToLowerInvariant(), n.Name ?? "") switch
    {
        (null, "model", _) => model,
        (Model m, "table", var name) => m.Tables.Find(name),
        (Model m, "perspective", var name) => m.Perspectives.Find(name),
        (Model m, "role", var name) => m.Roles.Find(name),
        (Model m, "expression", var name) => m.Expressions.Find(name),
        (Table t, "column", var name) => t.Columns.Find(name),
        (Table t, "measure", var name) => t.Measures.Find(name),
        (Table t, "hierarchy", var name) => t.Hierarchies.Find(name),
        (Hierarchy h, "level", var name) => h.Levels.Find(name),
        _ => null,
    };

    /// <summary>The object a reference names; when there is none, the reference is reported and left empty.</summary>
    private T? Resolve<T>(string sourceObject, string reference, T? found) where T : class
    {
        if (found is null) errors.Add(new TmdlReferenceResolutionError(sourceObject, $"'{reference}' names no object of the model."));
        return found;
    }

    private static T Common<T>(T obj, Node n) where T : NamedMetadataObject
    {
        obj.Name = n.Name ?? "";
        obj.Description = n.Description;
        foreach (var a in n.All("annotation")) obj.Annotations.Add(new Annotation { Name = a.Name ?? "", Value = a.Expr ?? a.Value });
        foreach (var p in n.All("extendedProperty")) obj.ExtendedProperties.Add(new JsonExtendedProperty { Name = p.Name ?? "", Value = p.Expr ?? p.Value });
        return obj;
    }

    /// <summary>The declarations of one document; an annotation or ref line at the left margin belongs to the model (else the declaration above it).</summary>
    private static List<Node> Parse(string content, string file)
    {
        var lines = content.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
        var roots = new List<Node>();
        var open = new Stack<(int Level, Node Node)>();
        string? description = null;
        for (var i = 0; i < lines.Length; i++)
        {
            if (lines[i].Trim().Length == 0) continue;
            var (level, start) = Indent(lines[i], int.MaxValue);
            var text = lines[i][start..];
            if (text.StartsWith("///"))
            {
                var line = text.StartsWith("/// ") ? text[4..] : text[3..];
                description = description is null ? line : description + "\n" + line;
                continue;
            }
            var where = $"{file}, line {i + 1}";
            var node = ParseLine(text.TrimEnd(), where);
            node.Description = description;
            description = null;
            if (node.Expr is not null) node.Expr = Body(lines, ref i, level, node.Expr, where);

            while (open.Count > 0 && open.Peek().Level >= level) open.Pop();
            // A badly indented or unreadable line raises a plain FormatException in this stub,
            // while the library reports TMDL syntax errors with its own TmdlFormatException type.
            if (open.Count > 0 && level > open.Peek().Level + 1) throw new FormatException($"{where}: '{text.Trim()}' is indented too deeply.");
            if (open.Count > 0) open.Peek().Node.Children.Add(node);
            else if (level > 0) throw new FormatException($"{where}: '{text.Trim()}' is indented but follows no object.");
            else if ((node.Is("annotation") || node.Is("extendedProperty") || node.Is("ref")) && (roots.FindLast(r => r.Is("model")) ?? roots.LastOrDefault()) is { } owner)
                owner.Children.Add(node);
            else roots.Add(node);
            open.Push((level, node));
        }
        return roots;
    }

    /// <summary>An expression: the text after '=' and the lines below indented two levels deeper, or a ``` block kept as written.</summary>
    private static string Body(string[] lines, ref int i, int level, string inline, string where)
    {
        var body = new List<string>();
        if (inline == "```")
        {
            while (++i < lines.Length && lines[i].Trim() != "```") body.Add(lines[i][Indent(lines[i], level + 2).Start..]);
            if (i == lines.Length) throw new FormatException($"{where}: the ``` block is not closed.");
            return string.Join("\n", body);
        }
        while (i + 1 < lines.Length && (lines[i + 1].Trim().Length == 0 || Indent(lines[i + 1], int.MaxValue).Level >= level + 2))
        {
            i++;
            body.Add(lines[i][Indent(lines[i], level + 2).Start..]);
        }
        while (body.Count > 0 && body[^1].Trim().Length == 0) body.RemoveAt(body.Count - 1);
        if (body.Count == 0) return inline;
        return inline.Length == 0 ? string.Join("\n", body) : inline + "\n" + string.Join("\n", body);
    }

    private static Node ParseLine(string text, string where)
    {
        var k = 0;
        while (k < text.Length && (char.IsLetterOrDigit(text[k]) || text[k] == '_')) k++;
        if (k == 0) throw new FormatException($"{where}: '{text}' is not a TMDL declaration or property.");
        var node = new Node { Kind = text[..k] };
        var rest = text[k..].TrimStart();
        if (rest.StartsWith(':')) node.Value = Unquote(rest[1..].Trim());
        else if (rest.StartsWith('=')) node.Expr = rest[1..].Trim();
        else if (node.Is("ref") && rest.Length > 0)
        {
            var target = ParseLine(rest, where);
            (node.Value, node.Name) = (target.Kind, target.Name);
        }
        else if (rest.Length > 0)
        {
            (node.Name, rest) = ReadName(rest);
            if (rest.StartsWith('=')) node.Expr = rest[1..].Trim();
        }
        return node;
    }

    /// <summary>A name at the start of <paramref name="text"/>: in single quotes ('' for a quote), else up to '='.</summary>
    private static (string Name, string After) ReadName(string text)
    {
        if (!text.StartsWith('\''))
        {
            var end = text.IndexOf('=');
            return end < 0 ? (text.Trim(), "") : (text[..end].Trim(), text[end..]);
        }
        var name = new StringBuilder();
        var i = 1;
        for (; i < text.Length; i++)
        {
            if (text[i] != '\'') name.Append(text[i]);
            else if (i + 1 < text.Length && text[i + 1] == '\'') name.Append(text[++i]);
            else break;
        }
        return (name.ToString(), text[Math.Min(i + 1, text.Length)..].TrimStart());
    }

    /// <summary>The names of a dotted reference such as <c>Sales.'Product Id'</c>.</summary>
    private static List<string> NamePath(string reference)
    {
        var names = new List<string>();
        var rest = reference.Trim();
        while (true)
        {
            string name;
            if (rest.StartsWith('\'')) (name, rest) = ReadName(rest);
            else
            {
                var dot = rest.IndexOf('.');
                (name, rest) = dot < 0 ? (rest.Trim(), "") : (rest[..dot].Trim(), rest[dot..]);
            }
            names.Add(name);
            if (!rest.StartsWith('.')) return names;
            rest = rest[1..].TrimStart();
        }
    }

    private static string Unquote(string value)
        => value.Length >= 2 && value[0] == '"' && value[^1] == '"' ? value[1..^1].Replace("\"\"", "\"") : value;

    /// <summary>The indentation level of a line (a tab or four spaces each), counted up to <paramref name="max"/>, and where its text starts.</summary>
    private static (int Level, int Start) Indent(string line, int max)
    {
        int level = 0, spaces = 0, i = 0;
        for (; i < line.Length && level < max; i++)
        {
            if (line[i] == '\t') { level++; spaces = 0; }
            else if (line[i] == ' ') { if (++spaces == 4) { level++; spaces = 0; } }
            else break;
        }
        return (level, i);
    }
}
