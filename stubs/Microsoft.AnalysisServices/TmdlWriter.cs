// Stand-in for the Tabular Object Model (Microsoft.AnalysisServices), which is not served here: only the members AldaNo calls.
using System.Text;

namespace Microsoft.AnalysisServices.Tabular;

/// <summary>
/// Writes model objects as TMDL text: one object per declaration line, its properties and children indented
/// one tab deeper, descriptions as <c>///</c> lines, expressions after <c>=</c> (multi-line ones two tabs deeper
/// than their line, or between <c>```</c> lines when leading or trailing whitespace must be kept).
/// </summary>
internal sealed class TmdlWriter
{
    private readonly StringBuilder text = new();

    public override string ToString() => text.ToString();

    /// <summary>A name as TMDL writes it: in single quotes ('' for a quote) unless it is a plain word.</summary>
    public static string Quote(string name)
        => name.Length > 0 && name.All(c => char.IsLetterOrDigit(c) || c is '_' or '-') ? name : $"'{name.Replace("'", "''")}'";

    public static string Camel(string value) => value.Length == 0 ? value : char.ToLowerInvariant(value[0]) + value[1..];

    /// <summary>The TMDL keyword of an object that can be named in a path (translations, references).</summary>
    public static string? Keyword(MetadataObject obj) => obj switch
    {
        Model => "model", Table => "table", Column => "column", Measure => "measure", Hierarchy => "hierarchy", Level => "level",
        Perspective => "perspective", ModelRole => "role", NamedExpression => "expression", _ => null,
    };

    /// <summary>Writes one object and what it holds at the given indentation; <paramref name="name"/> replaces its quoted name.</summary>
    public TmdlWriter Write(MetadataObject obj, int level = 0, string? name = null)
    {
        // This stub writes only the properties listed in this class. The Tabular Object Model
        // serializer writes every property that differs from its default, so any other property
        // set on an object is not saved here.
        switch (obj)
        {
            case Model m: WriteModel(m); break;
            case Table t: WriteTable(t, level, name); break;
            case Column c: WriteColumn(c, level, name); break;
            case Measure m: WriteMeasure(m, level, name); break;
            case Hierarchy h:
                Head(level, "hierarchy", h, name, null);
                Flag(level + 1, "isHidden", h.IsHidden);
                Prop(level + 1, "displayFolder", h.DisplayFolder);
                Prop(level + 1, "lineageTag", h.LineageTag);
                Prop(level + 1, "sourceLineageTag", h.SourceLineageTag);
                foreach (var l in h.Levels) Child(l, level + 1);
                Tail(level + 1, h);
                break;
            case Level l:
                Head(level, "level", l, name, null);
                if (l.Ordinal != (l.Parent as Hierarchy)?.Levels.ToList().IndexOf(l)) Prop(level + 1, "ordinal", l.Ordinal.ToString());
                Prop(level + 1, "lineageTag", l.LineageTag);
                Prop(level + 1, "sourceLineageTag", l.SourceLineageTag);
                Prop(level + 1, "column", l.Column is null ? null : Quote(l.Column.Name));
                Tail(level + 1, l);
                break;
            case Partition p: WritePartition(p, level, name); break;
            case CalculationItem i:
                Head(level, "calculationItem", i, name, i.Expression);
                if (i.Ordinal != (i.Parent as CalculationGroup)?.CalculationItems.ToList().IndexOf(i)) Prop(level + 1, "ordinal", i.Ordinal.ToString());
                if (i.FormatStringDefinition is { } f) Expr(level + 1, "formatStringDefinition", f.Expression ?? "");
                Tail(level + 1, i);
                break;
            case SingleColumnRelationship r:
                Head(level, "relationship", r, name, null);
                Flag(level + 1, "isActive", r.IsActive, true);
                Enum(level + 1, "crossFilteringBehavior", r.CrossFilteringBehavior, CrossFilteringBehavior.OneDirection);
                Enum(level + 1, "securityFilteringBehavior", r.SecurityFilteringBehavior, SecurityFilteringBehavior.OneDirection);
                Enum(level + 1, "fromCardinality", r.FromCardinality, RelationshipEndCardinality.Many);
                Enum(level + 1, "toCardinality", r.ToCardinality, RelationshipEndCardinality.One);
                Prop(level + 1, "fromColumn", ColumnRef(r.FromColumn));
                Prop(level + 1, "toColumn", ColumnRef(r.ToColumn));
                Tail(level + 1, r);
                break;
            case NamedExpression e:
                Head(level, "expression", e, name, e.Expression ?? "");
                Tail(level + 1, e);
                break;
            case Function function:
                Head(level, "function", function, name, function.Expression ?? "");
                Tail(level + 1, function);
                break;
            case DataSource d: WriteDataSource(d, level, name); break;
            case ModelRole r: WriteRole(r, level, name); break;
            case Perspective p:
                Head(level, "perspective", p, name, null);
                foreach (var t in p.PerspectiveTables)
                {
                    Line(level + 1, "perspectiveTable " + Quote(t.Table?.Name ?? t.Name));
                    foreach (var c in t.PerspectiveColumns) Line(level + 2, "perspectiveColumn " + Quote(c.Column?.Name ?? c.Name));
                    foreach (var m in t.PerspectiveMeasures) Line(level + 2, "perspectiveMeasure " + Quote(m.Measure?.Name ?? m.Name));
                    foreach (var h in t.PerspectiveHierarchies) Line(level + 2, "perspectiveHierarchy " + Quote(h.Hierarchy?.Name ?? h.Name));
                }
                Tail(level + 1, p);
                break;
            case Culture c: WriteCulture(c, level, name); break;
            default: throw new NotSupportedException($"TMDL serialization of {obj.GetType().Name} is not supported.");
        }
        return this;
    }

    public TmdlWriter WriteDatabase(Database db)
    {
        Description(0, db.Description);
        Line(0, "database " + Quote(db.Name));
        if (!string.IsNullOrEmpty(db.ID) && db.ID != db.Name) Prop(1, "id", db.ID);
        if (db.CompatibilityLevel != 0) Prop(1, "compatibilityLevel", db.CompatibilityLevel.ToString());
        Enum(1, "compatibilityMode", db.CompatibilityMode, CompatibilityMode.Unknown);
        return this;
    }

    private void WriteModel(Model m)
    {
        Head(0, "model", m, null, null);
        Prop(1, "culture", m.Culture);
        Enum(1, "defaultMode", m.DefaultMode, ModeType.Import);
        Tail(0, m);
        Refs("table", m.Tables);
        Refs("role", m.Roles);
        Refs("perspective", m.Perspectives);
        Refs("cultureInfo", m.Cultures);

        void Refs(string kind, IEnumerable<NamedMetadataObject> items)
        {
            if (!items.Any()) return;
            Blank();
            foreach (var item in items) Line(0, $"ref {kind} {Quote(item.Name)}");
        }
    }

    private void WriteTable(Table t, int level, string? name)
    {
        Head(level, "table", t, name, null);
        Flag(level + 1, "isHidden", t.IsHidden);
        Prop(level + 1, "dataCategory", t.DataCategory);
        Prop(level + 1, "lineageTag", t.LineageTag);
        Prop(level + 1, "sourceLineageTag", t.SourceLineageTag);
        if (t.DefaultDetailRowsDefinition is { } d) Expr(level + 1, "defaultDetailRowsDefinition", d.Expression ?? "");
        if (t.CalculationGroup is { } g)
        {
            Blank();
            Line(level + 1, "calculationGroup");
            if (g.Precedence != 0) Prop(level + 2, "precedence", g.Precedence.ToString());
            foreach (var i in g.CalculationItems) Child(i, level + 2);
        }
        foreach (var m in t.Measures) Child(m, level + 1);
        foreach (var c in t.Columns.Where(c => c is not RowNumberColumn)) Child(c, level + 1);
        foreach (var h in t.Hierarchies) Child(h, level + 1);
        foreach (var p in t.Partitions) Child(p, level + 1);
        Tail(level + 1, t);
    }

    private void WriteColumn(Column c, int level, string? name)
    {
        Head(level, "column", c, name, c is CalculatedColumn cc ? cc.Expression ?? "" : null);
        if (System.Enum.IsDefined(c.DataType)) Prop(level + 1, "dataType", Camel(c.DataType.ToString()));
        Flag(level + 1, "isHidden", c.IsHidden);
        Flag(level + 1, "isKey", c.IsKey);
        Flag(level + 1, "isUnique", c.IsUnique);
        Flag(level + 1, "isNullable", c.IsNullable, true);
        Flag(level + 1, "keepUniqueRows", c.KeepUniqueRows);
        Prop(level + 1, "formatString", c.FormatString);
        Prop(level + 1, "displayFolder", c.DisplayFolder);
        Prop(level + 1, "dataCategory", c.DataCategory);
        Prop(level + 1, "lineageTag", c.LineageTag);
        Prop(level + 1, "sourceLineageTag", c.SourceLineageTag);
        Enum(level + 1, "summarizeBy", c.SummarizeBy, AggregateFunction.Default);
        Enum(level + 1, "encodingHint", c.EncodingHint, EncodingHintType.Default);
        Prop(level + 1, "sortByColumn", c.SortByColumn is null ? null : Quote(c.SortByColumn.Name));
        Prop(level + 1, "sourceColumn", c switch { DataColumn dc => dc.SourceColumn, CalculatedTableColumn tc => tc.SourceColumn, _ => null });
        Tail(level + 1, c);
    }

    private void WriteMeasure(Measure m, int level, string? name)
    {
        Head(level, "measure", m, name, m.Expression ?? "");
        Enum(level + 1, "dataType", m.DataType, DataType.Unknown);
        Prop(level + 1, "formatString", m.FormatString);
        Flag(level + 1, "isHidden", m.IsHidden);
        Prop(level + 1, "displayFolder", m.DisplayFolder);
        Prop(level + 1, "dataCategory", m.DataCategory);
        Prop(level + 1, "lineageTag", m.LineageTag);
        Prop(level + 1, "sourceLineageTag", m.SourceLineageTag);
        if (m.FormatStringDefinition is { } f) Expr(level + 1, "formatStringDefinition", f.Expression ?? "");
        if (m.DetailRowsDefinition is { } d) Expr(level + 1, "detailRowsDefinition", d.Expression ?? "");
        if (m.KPI is { } k)
        {
            Blank();
            Line(level + 1, "kpi");
            if (k.TargetExpression is not null) Expr(level + 2, "targetExpression", k.TargetExpression);
            if (k.StatusExpression is not null) Expr(level + 2, "statusExpression", k.StatusExpression);
            if (k.TrendExpression is not null) Expr(level + 2, "trendExpression", k.TrendExpression);
        }
        Tail(level + 1, m);
    }

    private void WritePartition(Partition p, int level, string? name)
    {
        Head(level, "partition", p, name, p.Source switch
        {
            MPartitionSource => "m", QueryPartitionSource => "query", CalculatedPartitionSource => "calculated",
            EntityPartitionSource => "entity", CalculationGroupSource => "calculationGroup", _ => null,
        });
        Enum(level + 1, "mode", p.Mode, ModeType.Default);
        switch (p.Source)
        {
            case MPartitionSource m when m.Expression is not null: Expr(level + 1, "source", m.Expression); break;
            case QueryPartitionSource q when q.Query is not null: Expr(level + 1, "source", q.Query); break;
            case CalculatedPartitionSource c when c.Expression is not null: Expr(level + 1, "source", c.Expression); break;
            case EntityPartitionSource e:
                Line(level + 1, "source");
                Prop(level + 2, "entityName", e.EntityName);
                Prop(level + 2, "schemaName", e.SchemaName);
                Prop(level + 2, "expressionSource", e.ExpressionSource is null ? null : Quote(e.ExpressionSource.Name));
                break;
        }
        Tail(level + 1, p);
    }

    private void WriteDataSource(DataSource d, int level, string? name)
    {
        Head(level, "dataSource", d, name, null);
        if (d is ProviderDataSource p) Prop(level + 1, "connectionString", p.ConnectionString);
        if (d is StructuredDataSource s)
        {
            Prop(level + 1, "type", "structured");
            Line(level + 1, "connectionDetails");
            Prop(level + 2, "protocol", s.ConnectionDetails.Protocol);
            Line(level + 2, "address");
            Prop(level + 3, "server", s.ConnectionDetails.Address.Server);
            Prop(level + 3, "database", s.ConnectionDetails.Address.Database);
            if (s.Credential is { } credential)
            {
                // The password is restricted information and is not written, as with the JSON serializer's default.
                Line(level + 1, "credential");
                foreach (var (key, value) in credential.Where(kv => !kv.Key.Equals(nameof(Credential.Password), StringComparison.OrdinalIgnoreCase)))
                    Prop(level + 2, key, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
            }
        }
        Tail(level + 1, d);
    }

    private void WriteRole(ModelRole r, int level, string? name)
    {
        Head(level, "role", r, name, null);
        if (System.Enum.IsDefined(r.ModelPermission)) Prop(level + 1, "modelPermission", Camel(r.ModelPermission.ToString()));
        foreach (var m in r.Members)
        {
            Blank();
            Head(level + 1, "member", m, null, null);
            if (m is ExternalModelRoleMember e) Prop(level + 2, "identityProvider", e.IdentityProvider ?? "");
            Tail(level + 2, m);
        }
        foreach (var t in r.TablePermissions)
        {
            Blank();
            Head(level + 1, "tablePermission", t, Quote(t.Table?.Name ?? t.Name), t.FilterExpression);
            Enum(level + 2, "metadataPermission", t.MetadataPermission, MetadataPermission.Default);
            foreach (var c in t.ColumnPermissions)
            {
                Blank();
                Head(level + 2, "columnPermission", c, Quote(c.Column?.Name ?? c.Name), null);
                Enum(level + 3, "metadataPermission", c.MetadataPermission, MetadataPermission.Default);
                Tail(level + 3, c);
            }
            Tail(level + 2, t);
        }
        Tail(level + 1, r);
    }

    private void WriteCulture(Culture c, int level, string? name)
    {
        Head(level, "cultureInfo", c, name, null);
        if (c.LinguisticMetadata is { } lm)
        {
            Blank();
            Expr(level + 1, "linguisticMetadata", lm.Content ?? "");
            if (System.Enum.IsDefined(lm.ContentType)) Prop(level + 2, "contentType", Camel(lm.ContentType.ToString()));
        }
        var entries = c.ObjectTranslations.Select(t => (Chain: Chain(t.Object), Translation: t)).Where(e => e.Chain is not null).ToList();
        if (entries.Count > 0)
        {
            Blank();
            Line(level + 1, "translations");
            Translations(entries!, 0, level + 2);
        }
        Tail(level + 1, c);
    }

    /// <summary>Translations nested by the path of their objects: model, table, column ...</summary>
    private void Translations(List<(List<MetadataObject> Chain, ObjectTranslation Translation)> entries, int depth, int level)
    {
        foreach (var group in entries.GroupBy(e => e.Chain[depth], ReferenceEqualityComparer.Instance))
        {
            var obj = (MetadataObject)group.Key!;
            Line(level, $"{Keyword(obj)} {Quote(((NamedMetadataObject)obj).Name)}");
            foreach (var (_, t) in group.Where(e => e.Chain.Count == depth + 1))
                Prop(level + 1, Camel(t.Property.ToString()), t.Value ?? "");
            Translations(group.Where(e => e.Chain.Count > depth + 1).ToList(), depth + 1, level + 1);
        }
    }

    /// <summary>The objects from the model down to <paramref name="obj"/>, or null when it is not in a model or can't be named.</summary>
    private static List<MetadataObject>? Chain(MetadataObject? obj)
    {
        var chain = new List<MetadataObject>();
        for (var o = obj; o is not null; o = o.Parent)
        {
            if (Keyword(o) is null) return null;
            chain.Insert(0, o);
            if (o is Model) return chain;
        }
        return null;
    }

    private static string? ColumnRef(Column? c) => c is null ? null : $"{Quote(c.Table?.Name ?? "")}.{Quote(c.Name)}";

    private void Child(MetadataObject obj, int level)
    {
        Blank();
        Write(obj, level);
    }

    private void Head(int level, string keyword, NamedMetadataObject obj, string? name, string? expression)
    {
        Description(level, obj.Description);
        Expr(level, $"{keyword} {name ?? Quote(obj.Name)}", expression);
    }

    private void Description(int level, string? description)
    {
        if (string.IsNullOrEmpty(description)) return;
        foreach (var line in SplitLines(description)) Line(level, "/// " + line);
    }

    /// <summary>Annotations and extended properties, each after a blank line.</summary>
    private void Tail(int level, NamedMetadataObject obj)
    {
        foreach (var a in obj.Annotations)
        {
            Blank();
            Expr(level, "annotation " + Quote(a.Name), a.Value);
        }
        foreach (var p in obj.ExtendedProperties.OfType<JsonExtendedProperty>())
        {
            Blank();
            Expr(level, "extendedProperty " + Quote(p.Name), p.Value);
        }
    }

    /// <summary><paramref name="head"/> alone (null), with an expression on the line, or with a multi-line or fenced body.</summary>
    private void Expr(int level, string head, string? expression)
    {
        if (expression is null) { Line(level, head); return; }
        if (expression.Length == 0) { Line(level, head + " ="); return; }
        var lines = SplitLines(expression);
        if (char.IsWhiteSpace(expression[0]) || char.IsWhiteSpace(expression[^1]))
        {
            Line(level, head + " = ```");
            foreach (var line in lines) Line(level + 2, line);
            Line(level + 2, "```");
        }
        else if (lines.Length == 1) Line(level, $"{head} = {expression}");
        else
        {
            Line(level, head + " =");
            foreach (var line in lines)
                if (line.Length == 0) Blank(); else Line(level + 2, line);
        }
    }

    /// <summary>A <c>key: value</c> line; a value with line breaks goes as an expression, one that would lose spaces or quotes in double quotes.</summary>
    private void Prop(int level, string key, string? value)
    {
        if (value is null) return;
        if (value.Contains('\n') || value.Contains('\r')) { Expr(level, key, value); return; }
        if (value.Length == 0 || char.IsWhiteSpace(value[0]) || char.IsWhiteSpace(value[^1]) || value[0] == '"')
            value = $"\"{value.Replace("\"", "\"\"")}\"";
        Line(level, $"{key}: {value}");
    }

    private void Flag(int level, string key, bool value, bool defaultValue = false)
    {
        if (value != defaultValue) Line(level, value ? key : key + ": false");
    }

    private void Enum<T>(int level, string key, T value, T defaultValue) where T : struct, Enum
    {
        if (!value.Equals(defaultValue) && System.Enum.IsDefined(value)) Line(level, $"{key}: {Camel(value.ToString())}");
    }

    private static string[] SplitLines(string value) => value.Replace("\r\n", "\n").Split('\n');

    private void Line(int level, string line) => text.Append('\t', level).Append(line).Append(Environment.NewLine);

    public TmdlWriter Blank()
    {
        text.Append(Environment.NewLine);
        return this;
    }
}
