using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Models.Ontology;
using AldaNo.Core.Services.Interfaces;
using Tom = Microsoft.AnalysisServices.Tabular;

// Result: computes the Model Health stats snapshot — splits the field census
// by column/measure/calc-column, inventories relationships, grain
// mismatches and generic column names — then fires StatsUpdated.
// Params: the working-model overload reads the open model's TOM snapshot plus
// the project's on-disk ontologies; the ComputeFor overload takes the TOM
// model, a source label, a per-table row-count lookup, the already-loaded
// ontologies, and an optional pre-computed schema drift list.
// Assumptions: both overloads fire StatsUpdated; hidden objects count in totals
// but description and visible-object counts are visible-only.

namespace AldaNo.Core.Services;

/// <summary>
/// Computes Model Health — a read-only observability snapshot over a model's
/// structure, governance and source-health signals. Works identically against
/// the working model and a deployed snapshot: both are TOM, so the same
/// counting code serves both modes.
/// </summary>
/// <remarks>
/// One pass over the TOM model produces everything: per-table/per-field stats,
/// an inverted name→tables index for generic column names, a static scan over
/// every measure for USERELATIONSHIP references, and relationship/grain
/// analytics. Total work is linear in tables + columns + measures +
/// relationships, so recomputing on every model reload is fine.
/// </remarks>
public class ModelHealthService
{
    // Generic column names that, when repeated across 3+ tables, smell like
    // unconsolidated duplication.
    private static readonly string[] GenericColumnNames =
        { "Amount", "Date", "Status", "Code", "Name", "Type", "Flag", "ID" };

    private readonly IOntologyService? _ontology;
    private readonly DebugLogService _debugLog;

    public ModelHealthService(DebugLogService debugLog, IOntologyService? ontology = null)
    {
        _debugLog = debugLog;
        _ontology = ontology;
    }

    /// <summary>Fires with each finished snapshot from either compute overload.</summary>
    public event Action<ModelHealthStats?>? StatsUpdated;

    /// <summary>
    /// Compute for the open working model. Runs off the UI thread and reads
    /// the open model's TOM snapshot.
    /// </summary>
    public Task<ModelHealthStats> ComputeWorkingModelAsync(OpenModelState model,
        string? projectFolder, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        // This is checked before Task.Run, so a model without TOM throws synchronously to the
        // caller instead of surfacing as a faulted task.
        if (model.TomModel?.Model == null)
            throw new InvalidOperationException("Model has no TOM database.");

        // The token only stops a run that hasn't started yet. Once Compute is running it finishes.
        return Task.Run(() =>
        {
            var stats = Compute(
                model.TomModel.Model,
                model.DisplayName,
                "Working Model",
                rowCountFor: table => model.ProcessedTables.TryGetValue(table, out var ts) && ts.IsProcessed
                    ? ts.RowCount
                    : null,
                LoadOntologies(projectFolder));
            // The event is raised on the thread-pool thread, so UI handlers have to marshal back
            // to the UI thread themselves.
            StatsUpdated?.Invoke(stats);
            return stats;
        }, ct);
    }

    /// <summary>
    /// Compute for an arbitrary TOM model (e.g. a connected dataset's live
    /// snapshot). Synchronous: it's in-memory work.
    /// </summary>
    /// <param name="drift">Precomputed schema drift; omit when not comparing to anything.</param>
    public ModelHealthStats ComputeFor(Tom.Model tomModel, string modelName, string source,
        Func<string, long?> rowCountFor,
        IReadOnlyList<(OntologyInfo Info, OntologyDocument Document)>? ontologies = null,
        IReadOnlyList<SchemaDriftItem>? drift = null)
    {
        var stats = Compute(tomModel, modelName, source, rowCountFor,
            ontologies ?? Array.Empty<(OntologyInfo, OntologyDocument)>(), drift);
        StatsUpdated?.Invoke(stats);
        return stats;
    }

    /// <summary>Loads the project's ontology files best-effort.</summary>
    public IReadOnlyList<(OntologyInfo Info, OntologyDocument Document)> LoadProjectOntologies(
        string? projectFolder)
    {
        return LoadOntologies(projectFolder);
    }

    /// <summary>Best-effort ontology load shared by both compute paths.</summary>
    private List<(OntologyInfo Info, OntologyDocument Document)> LoadOntologies(string? projectFolder)
    {
        var list = new List<(OntologyInfo, OntologyDocument)>();
        // Without an ontology service or a project folder, an empty list is returned and the
        // ontology-based stats come out empty.
        if (_ontology == null || string.IsNullOrEmpty(projectFolder)) return list;

        foreach (var info in _ontology.List(projectFolder))
        {
            // A file that fails to load is logged and skipped, so one bad ontology doesn't stop
            // the rest from loading or the compute from running.
            try { list.Add((info, _ontology.Load(info.FilePath))); }
            catch (Exception ex)
            {
                _debugLog.LogWarning("ModelHealth",
                    $"Skipped unreadable ontology '{info.FilePath}': {ex.Message}");
            }
        }
        return list;
    }

    /// <summary>
    /// Count the whole model into a stats record. Totals include hidden
    /// objects; description, visible-object and synonym counts are
    /// visible-only.
    /// </summary>
    internal static ModelHealthStats Compute(Tom.Model m, string modelName, string source,
        Func<string, long?> rowCountFor,
        IReadOnlyList<(OntologyInfo Info, OntologyDocument Document)> ontologies,
        IReadOnlyList<SchemaDriftItem>? drift = null)
    {
        var tables = m.Tables.ToList();
        // Only single-column relationships are kept, so every analysis below ignores any other
        // relationship kind.
        var relationships = m.Relationships.OfType<Tom.SingleColumnRelationship>().ToList();
        var allMeasures = tables.SelectMany(t => t.Measures.Select(me => (Table: t, Measure: me))).ToList();

        // ---- Objects with at least one linguistic synonym -----------------
        var synonymObjects = LinguisticSynonyms.GetObjectsWithSynonyms(m);

        // ---- Generic column name detection (inverted index, O(1) lookups) --
        // Visible columns only.
        var visibleColumnNameTables = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in tables)
            foreach (var c in t.Columns)
            {
                // RowNumber columns and hidden columns are left out of the index, so a generic
                // name repeated only on hidden columns never counts as a hit.
                if (c.IsHidden || c.Type == Tom.ColumnType.RowNumber) continue;
                if (!visibleColumnNameTables.TryGetValue(c.Name, out var set))
                    visibleColumnNameTables[c.Name] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                set.Add(t.Name);
            }
        // A name is flagged only when it appears on visible columns of three or more distinct
        // tables. The set removes repeats within one table, and matching is case-insensitive, so
        // "date" on three tables counts as "Date".
        var genericHits = GenericColumnNames
            .Where(g => visibleColumnNameTables.TryGetValue(g, out var ts) && ts.Count >= 3)
            .ToList();

        // ---- USERELATIONSHIP-referenced relationships (measure scan) ------
        // A relationship is "used" if any measure's DAX contains
        // USERELATIONSHIP with BOTH its endpoint columns referenced.
        // Computed once per relationship.
        var relUseRefs = relationships.ToDictionary(r => r, r => (IReadOnlyList<string>)
            allMeasures
                .Where(x => !string.IsNullOrEmpty(x.Measure.Expression)
                    && x.Measure.Expression.Contains("USERELATIONSHIP", StringComparison.OrdinalIgnoreCase)
                    && ContainsColumnRef(x.Measure.Expression, r.FromTable?.Name, r.FromColumn?.Name)
                    && ContainsColumnRef(x.Measure.Expression, r.ToTable?.Name, r.ToColumn?.Name))
                .Select(x => x.Measure.Name)
                .ToList());

        // ---- Per-table static compute -------------------------------------
        var tableStats = new List<TableStats>();
        // This tallies hidden columns that some measure references through ContainsColumnRef.
        var hiddenReferencedColumns = 0;
        foreach (var t in tables)
        {
            var isDate = IsDateTable(t);
            var fields = new List<FieldStats>();

            // Measures are added after the columns, so within each table's field list the columns
            // come first.
            foreach (var c in t.Columns)
            {
                // RowNumber = the auto-added system key present on every
                // table; it's kept out of every count.
                if (c.Type == Tom.ColumnType.RowNumber) continue;
                // Hidden columns that some measure references.
                var hiddenAndReferenced = c.IsHidden && allMeasures.Any(x =>
                    !string.IsNullOrEmpty(x.Measure.Expression)
                    && ContainsColumnRef(x.Measure.Expression, t.Name, c.Name));
                if (hiddenAndReferenced) hiddenReferencedColumns++;

                fields.Add(new FieldStats(
                    FieldName: c.Name,
                    FieldType: c.Type == Tom.ColumnType.Calculated ? FieldType.CalculatedColumn : FieldType.Column,
                    IsHidden: c.IsHidden,
                    HasDescription: !string.IsNullOrWhiteSpace(c.Description),
                    HasFormatString: FormatStringHelper.ToTomFormatString(c.FormatString) != null,
                    DataType: c.DataType.ToString(),
                    DisplayFolder: string.IsNullOrWhiteSpace(c.DisplayFolder) ? null : c.DisplayFolder,
                    IsUsedInFilterCondition: hiddenAndReferenced,
                    HasAmbiguousName: !c.IsHidden && genericHits.Contains(c.Name, StringComparer.OrdinalIgnoreCase)));
            }

            foreach (var me in t.Measures)
            {
                fields.Add(new FieldStats(
                    FieldName: me.Name,
                    FieldType: FieldType.Measure,
                    IsHidden: me.IsHidden,
                    HasDescription: !string.IsNullOrWhiteSpace(me.Description),
                    HasFormatString: FormatStringHelper.ToTomFormatString(me.FormatString) != null,
                    DataType: me.DataType.ToString(),
                    DisplayFolder: string.IsNullOrWhiteSpace(me.DisplayFolder) ? null : me.DisplayFolder,
                    IsUsedInFilterCondition: false,
                    HasAmbiguousName: false));
            }

            var visibleTableFields = fields.Where(f => !f.IsHidden).ToList();

            tableStats.Add(new TableStats(
                TableName: t.Name,
                StorageMode: DeriveStorageMode(m, t),
                IsHidden: t.IsHidden,
                IsDateTable: isDate,
                HasMeasures: t.Measures.Count > 0,
                RowCount: rowCountFor(t.Name),
                ColumnCount: fields.Count(f => f.FieldType != FieldType.Measure),
                CalculatedColumnCount: fields.Count(f => f.FieldType == FieldType.CalculatedColumn),
                MeasureCount: t.Measures.Count,
                HierarchyCount: t.Hierarchies.Count,
                RelationshipCount: relationships.Count(r => r.FromTable == t || r.ToTable == t),
                VisibleFieldCount: visibleTableFields.Count,
                FieldsWithDescription: visibleTableFields.Count(f => f.HasDescription),
                FieldsWithoutDescription: visibleTableFields.Count(f => !f.HasDescription),
                Fields: fields));
        }

        // ---- Relationship inventory ---------------------------------------
        var relStats = relationships.Select(r =>
        {
            var manyToMany = r.FromCardinality == Tom.RelationshipEndCardinality.Many
                          && r.ToCardinality == Tom.RelationshipEndCardinality.Many;
            var bidirectional = r.CrossFilteringBehavior == Tom.CrossFilteringBehavior.BothDirections;
            // Every relationship in the list was given an entry above, so this lookup cannot miss.
            var useRefs = relUseRefs[r];
            return new RelationshipStats(
                FromTable: r.FromTable?.Name ?? "?",
                FromColumn: r.FromColumn?.Name ?? "?",
                ToTable: r.ToTable?.Name ?? "?",
                ToColumn: r.ToColumn?.Name ?? "?",
                IsActive: r.IsActive,
                FromCardinality: r.FromCardinality,
                ToCardinality: r.ToCardinality,
                CrossFilteringBehavior: r.CrossFilteringBehavior,
                IsManyToMany: manyToMany,
                IsBidirectional: bidirectional,
                IsUnusedInactive: !r.IsActive && useRefs.Count == 0,
                UseRelationshipRefs: useRefs);
        }).ToList();

        // ---- Fact tables (tables holding measures) ------------------------
        var factTables = tables
            .Where(t => t.Measures.Count > 0)
            .ToList();

        // ---- Isolated tables / dimension candidates -----------------------
        // Isolated: a measureless, non-date table on the one-side of 2+
        // relationships, at least one reaching a measure-holding many-side.
        // Dimension candidate: a measure-holding, non-date table that only
        // sits on one-sides and reaches no measure-holding many-side.
        var isolated = new List<string>();
        var dimensionCandidates = new List<string>();
        foreach (var t in tables)
        {
            var oneSide = relationships
                .Where(r => IsOneSideOf(r, t))
                .ToList();
            var factual = oneSide
                .Where(r =>
                {
                    // OtherTable assumes t is one of the two ends. For a self-relationship both
                    // ends are t, so the other end resolves to t itself.
                    var other = OtherTable(r, t);
                    return other != null
                        && OtherCardinality(r, t) == Tom.RelationshipEndCardinality.Many
                        && other.Measures.Count > 0;
                })
                .ToList();
            // A measureless, non-date table needs at least two one-side relationships, and at
            // least one of them must lead to a measure-holding many-side.
            if (factual.Count >= 1
                && oneSide.Count >= 2
                && !IsDateTable(t)
                && t.Measures.Count == 0) isolated.Add(t.Name);

            var touching = relationships
                .Where(r => r.FromTable == t || r.ToTable == t)
                .ToList();
            // A table with no relationships at all never becomes a dimension candidate, because
            // All() on an empty list would be true and the touching.Count check prevents that.
            if (touching.Count > 0
                && touching.All(r => IsOneSideOf(r, t))
                && factual.Count == 0
                && !IsDateTable(t)
                && t.Measures.Count > 0) dimensionCandidates.Add(t.Name);
        }

        // ---- Grain-mismatch list ------------------------------------------
        // Measureless tables that reach some, but not all, fact tables via
        // their one-side -> many-side relationships.
        const int hubReachThreshold = 2;
        var grainMismatch = new List<GrainMismatch>();
        // With fewer than two fact tables, "some but not all" can never hold, so the scan is
        // skipped and the list stays empty.
        if (factTables.Count >= hubReachThreshold)
        {
            foreach (var t in tables.Where(tbl => tbl.Measures.Count == 0))
            {
                // A fact table is reached only when this table sits on the one-side and the fact
                // table sits on the many-side of a direct relationship. Paths through other tables
                // are not followed.
                var reaching = factTables.Where(f => relationships.Any(r => IsOneSideOf(r, t)
                    && OtherTable(r, t) == f
                    && OtherCardinality(r, t) == Tom.RelationshipEndCardinality.Many)).ToList();
                // Zero reach means the table is unrelated to the facts, and full reach means its
                // grain is consistent. Only the partial case is reported, with both the reached
                // and the missing fact tables.
                if (reaching.Count > 0 && reaching.Count < factTables.Count)
                {
                    grainMismatch.Add(new GrainMismatch(
                        DimensionTable: t.Name,
                        ConnectedFacts: reaching.Select(f => f.Name).ToList(),
                        UnconnectedFacts: factTables.Except(reaching).Select(f => f.Name).ToList()));
                }
            }
        }

        // ---- Date tables ---------------------------------------------------
        var dateTables = tables.Where(IsDateTable).ToList();
        var dateDimensionStats = dateTables.Select(dt => new DateDimensionStats(
            TableName: dt.Name,
            HasOntologyRelationships: HasOntologyRelationships(ontologies, modelName, dt.Name),
            UseRelationshipRefs: relStats
                .Where(r => r.FromTable.Equals(dt.Name, StringComparison.OrdinalIgnoreCase)
                          || r.ToTable.Equals(dt.Name, StringComparison.OrdinalIgnoreCase))
                .SelectMany(r => r.UseRelationshipRefs)
                .Distinct()
                .ToList())).ToList();

        // ---- Field roll-ups -----------------------------------------------
        var allCols = tableStats.SelectMany(ts => ts.Fields).ToList();
        var visibleFields = allCols.Where(f => !f.IsHidden).ToList();
        var measures = allCols.Where(f => f.FieldType == FieldType.Measure).ToList();
        var calcColCount = allCols.Count(f => f.FieldType == FieldType.CalculatedColumn);
        var hierarchyCount = tables.Sum(t => t.Hierarchies.Count);

        // Numeric candidates are visible numeric columns only; hidden
        // columns don't count.
        var numericColsBySummarize = 0;
        var numericColsWithAgg = 0;
        foreach (var t in tables)
        {
            foreach (var c in t.Columns.Where(c => !c.IsHidden && c.Type != Tom.ColumnType.RowNumber))
            {
                // Only Int64, Decimal and Double count as numeric, so currency and other types are
                // left out.
                var numeric = c.DataType is Tom.DataType.Int64 or Tom.DataType.Decimal or Tom.DataType.Double;
                if (numeric)
                {
                    numericColsBySummarize++;
                    if (c.SummarizeBy == Tom.AggregateFunction.Default) numericColsWithAgg++;
                }
            }
        }
        var displayFolderUsageCount = allCols.Count(f => f.FieldType == FieldType.Measure && f.DisplayFolder != null);

        // Visible objects are the visible tables plus the visible fields, and measures are
        // included among those fields.
        var visibleCount = tableStats.Count(ts => !ts.IsHidden) + visibleFields.Count;

        // ---- Visible objects carrying synonyms ----------------------------
        var synonymBlended = tableStats.Count(ts => !ts.IsHidden && synonymObjects.Contains(ts.TableName))
                           + tableStats.Sum(ts => ts.Fields.Count(f => !f.IsHidden
                               && synonymObjects.Contains(ts.TableName + "|" + f.FieldName)));

        return new ModelHealthStats(
            modelName,
            source,
            DateTime.UtcNow,
            drift is { Count: > 0 },
            drift ?? Array.Empty<SchemaDriftItem>(),
            // Tables
            tables.Count,
            tables.Count(t => t.IsHidden),
            dateTables.Count,
            tables.Count(t => !relationships.Any(r => r.FromTable == t || r.ToTable == t)),
            tableStats,
            // Fields
            allCols.Count(f => f.FieldType == FieldType.Column),
            calcColCount,
            measures.Count,
            hierarchyCount,
            visibleFields.Count,
            visibleFields.Count(f => f.HasDescription),
            visibleFields.Count(f => !f.HasDescription),
            measures.Count(f => f.HasFormatString),
            measures.Count(f => !f.HasFormatString),
            synonymBlended,
            visibleCount,
            numericColsBySummarize,
            numericColsWithAgg,
            displayFolderUsageCount,
            // Relationships
            relStats.Count,
            relStats.Count(r => r.IsActive),
            relStats.Count(r => !r.IsActive),
            relStats.Count(r => r.IsUnusedInactive),
            relStats.Count(r => r.IsManyToMany),
            relStats.Count(r => r.IsBidirectional),
            relStats,
            dateDimensionStats,
            // Structure analytics
            isolated.Count,
            dimensionCandidates.Count,
            grainMismatch.Count,
            genericHits.Count,
            hiddenReferencedColumns,
            isolated,
            dimensionCandidates,
            grainMismatch,
            genericHits,
            ComputeOntologyMemberships(ontologies, m, modelName));
    }

    /// <summary>
    /// Date table = DataCategory "Time" or a table carrying a date-table
    /// annotation.
    /// </summary>
    internal static bool IsDateTable(Tom.Table t) =>
        string.Equals(t.DataCategory, "Time", StringComparison.OrdinalIgnoreCase)
        || DateTableAnnotation.GetDateColumn(t) != null;

    internal static Tom.ModeType DeriveStorageMode(Tom.Model m, Tom.Table t)
    {
        // A table can have multiple partitions with different modes — any
        // DirectLake partition makes the whole table DirectLake; otherwise
        // the first partition's explicit mode wins, else the model default.
        var modes = t.Partitions.Select(p => p.Mode).ToList();
        // DirectLake is checked before looking at the first partition, so one DirectLake partition
        // anywhere in the list decides the mode even when an earlier partition carries another
        // explicit mode.
        if (modes.Contains(Tom.ModeType.DirectLake)) return Tom.ModeType.DirectLake;
        // FirstOrDefault with a Default fallback returns Default for a table with no partitions,
        // so an empty partition list falls through to the model's default mode.
        var specific = modes.FirstOrDefault(Tom.ModeType.Default);
        if (specific != Tom.ModeType.Default) return specific;
        return m.DefaultMode;
    }

    /// <summary>
    /// DAX column-reference match for a measure expression: either the
    /// quoted 'Table'[Column] form, or the unquoted Table[Column] form when
    /// the table name consists only of letters, digits and underscores.
    /// </summary>
    internal static bool ContainsColumnRef(string expression, string table, string column)
    {
        // Relationship ends can be null, and callers pass the names through ?. without a fallback.
        // An empty or null table or column name therefore never counts as a reference.
        if (string.IsNullOrEmpty(table) || string.IsNullOrEmpty(column)) return false;
        // Matching is a case-insensitive substring search over the raw expression, so a reference
        // inside a comment or a string literal also counts.
        if (expression.Contains($"'{table}'[{column}]", StringComparison.OrdinalIgnoreCase)) return true;
        // The unquoted form is only tried when every character of the table name is a letter,
        // digit or underscore, because a name with spaces or symbols has to be quoted in DAX. For
        // example, Sales[Amount] can match, while a table named "Sales 2" only matches as 'Sales
        // 2'[Amount].
        return !table.Any(c => !char.IsLetterOrDigit(c) && c != '_')
            && expression.Contains($"{table}[{column}]", StringComparison.OrdinalIgnoreCase);
    }

    // A one-side relationship end (the dimension side of a one-to-many).
    private static bool IsOneSideOf(Tom.SingleColumnRelationship r, Tom.Table t) =>
        (r.FromTable == t && r.FromCardinality == Tom.RelationshipEndCardinality.One) ||
        (r.ToTable == t && r.ToCardinality == Tom.RelationshipEndCardinality.One);

    // The table at the other end of the relationship from `t`.
    private static Tom.Table OtherTable(Tom.SingleColumnRelationship r, Tom.Table t) =>
        r.FromTable != t ? r.FromTable : r.ToTable;

    private static Tom.RelationshipEndCardinality OtherCardinality(Tom.SingleColumnRelationship r, Tom.Table t) =>
        r.FromTable != t ? r.FromCardinality : r.ToCardinality;

    // Does any ontology carry at least one predicate whose subject or object
    // is an entity bound (non-externally) to this model's table?
    private static bool HasOntologyRelationships(
        IReadOnlyList<(OntologyInfo Info, OntologyDocument Document)> ontologies,
        string modelName,
        string tableName)
    {
        foreach (var (_, doc) in ontologies)
        {
            var bound = doc.Entities
                .Where(e => e.Bindings.Any(b =>
                    !b.IsExternal &&
                    string.Equals(b.Model, modelName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(b.Table, tableName, StringComparison.OrdinalIgnoreCase)))
                .Select(e => e.Id)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // A predicate only counts as a tie when it touches an entity bound to this exact model
            // and table. Entity ids and predicate ends are compared case-insensitively.
            if (bound.Count > 0 && doc.Predicates.Any(p =>
                bound.Contains(p.Subject) || bound.Contains(p.Object)))
                return true;
        }
        return false;
    }

    // One membership row per ontology covering the open model; binding
    // health is evaluated against this model's TOM schema.
    private static IReadOnlyList<OntologyMembership> ComputeOntologyMemberships(
        IReadOnlyList<(OntologyInfo Info, OntologyDocument Document)> ontologies,
        Tom.Model m, string modelName)
    {
        if (ontologies.Count == 0) return Array.Empty<OntologyMembership>();

        OntologySchema? schema = null;
        var memberships = new List<OntologyMembership>();
        foreach (var (info, doc) in ontologies)
        {
            // Only ontologies that list this model among their members get a row. An ontology that
            // binds entities to the model without listing it as a member is skipped here.
            if (!doc.MemberModels.Any(x => string.Equals(x, modelName, StringComparison.OrdinalIgnoreCase)))
                continue;

            int boundEntities = 0, healthyBindings = 0, brokenBindings = 0;
            foreach (var e in doc.Entities)
            {
                var mine = e.Bindings.Where(b => !b.IsExternal &&
                    string.Equals(b.Model, modelName, StringComparison.OrdinalIgnoreCase)).ToList();
                // External bindings and bindings to other models are ignored. An entity counts as
                // bound once, however many of its bindings point at this model.
                if (mine.Count == 0) continue;
                boundEntities++;
                foreach (var b in mine)
                {
                    var health = OntologyBindingHealth.Evaluate(
                        b, doc.MemberModels,
                        name => string.Equals(name, modelName, StringComparison.OrdinalIgnoreCase)
                            ? (schema ??= OntologySchema.FromTom(modelName, m))
                            : null);
                    // Statuses other than Healthy, Hollowed and Missing fall into neither counter,
                    // so healthy plus broken can be less than the number of bindings checked.
                    if (health.Status == BindingHealthStatus.Healthy) healthyBindings++;
                    else if (health.Status is BindingHealthStatus.Hollowed or BindingHealthStatus.Missing)
                        brokenBindings++;
                }
            }

            // A blank label in the document falls back to the label from the file listing.
            var oLabel = string.IsNullOrWhiteSpace(doc.Label) ? info.Label : doc.Label;
            memberships.Add(new OntologyMembership(oLabel, info.FilePath, doc.Entities.Count,
                boundEntities, healthyBindings, brokenBindings));
        }
        return memberships;
    }
}
