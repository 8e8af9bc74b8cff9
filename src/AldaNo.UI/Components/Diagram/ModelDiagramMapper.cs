/*
 * Translates between a Tabular model and the diagram widget's own types, and between the widget's
 * layout and persisted layout data. ToDiagramModel builds the rendered tables, columns, measures,
 * hierarchies and relationships, and Signature serializes that result to JSON so two renders can
 * be compared as strings. BuildMenuContext inspects the model and the current selection to fill a
 * context menu's state, handing relationships to a separate builder. ToDiagramLayout and
 * StoreLayout form a save/load pair: sizes written as 0 are dropped again on load, and a missing
 * viewport leaves the canvas state as it was.
 */
using Microsoft.AnalysisServices.Tabular;
using BelveFen.ModelDiagram.Blazor;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;

namespace AldaNo.UI.Components.Diagram;

public static class ModelDiagramMapper
{
    /// <summary>
    /// Maps all tables first and relationships afterwards, so every relationship endpoint names a
    /// table already in the diagram. Row-number columns are left out, and a column's SourceColumn
    /// is filled only for data columns.
    /// </summary>
    public static DiagramModel ToDiagramModel(Model model)
    {
        var diagram = new DiagramModel();
        foreach (var table in model.Tables)
        {
            diagram.Tables.Add(new TableModel
            {
                Name = table.Name,
                IsHidden = table.IsHidden,
                Columns = [.. table.Columns
                    .Where(c => c.Type != ColumnType.RowNumber)
                    .Select(c => new ColumnModel
                    {
                        Name = c.Name,
                        DataType = ToColumnDataType(c.DataType),
                        IsHidden = c.IsHidden,
                        IsCalculated = c.Type == ColumnType.Calculated,
                        IsKey = c.IsKey,
                        SourceColumn = (c as DataColumn)?.SourceColumn
                    })],
                Measures = [.. table.Measures.Select(m =>
                    new MeasureModel { Name = m.Name, IsHidden = m.IsHidden })],
                Hierarchies = [.. table.Hierarchies.Select(h =>
                {
                    // Levels are sorted by Ordinal so the Levels list follows the hierarchy's
                    // drill order. ToDictionary throws if two levels share a name, and levels
                    // without a column get no entry in LevelSourceColumns.
                    var levels = h.Levels.OrderBy(l => l.Ordinal).ToList();
                    return new HierarchyModel
                    {
                        Name = h.Name,
                        Levels = [.. levels.Select(l => l.Name)],
                        LevelSourceColumns = levels
                            .Where(l => l.Column != null)
                            .ToDictionary(
                                l => l.Name,
                                l => l.Column!.Name)
                    };
                })]
            });
        }

        // Only single-column relationships are drawn; any other relationship type is skipped.
        foreach (var rel in model.Relationships.OfType<SingleColumnRelationship>())
        {
            // A relationship missing either endpoint column is skipped rather than mapped.
            if (rel.FromColumn is null || rel.ToColumn is null) continue;
            // Every cross-filter value other than BothDirections maps to Single.
            diagram.Relationships.Add(new RelationshipModel
            {
                Id = rel.Name,
                FromTable = rel.FromTable.Name,
                FromColumn = rel.FromColumn.Name,
                ToTable = rel.ToTable.Name,
                ToColumn = rel.ToColumn.Name,
                FromCardinality = ToCardinality(rel.FromCardinality),
                ToCardinality = ToCardinality(rel.ToCardinality),
                CrossFilter = rel.CrossFilteringBehavior == CrossFilteringBehavior.BothDirections
                    ? CrossFilter.Both : CrossFilter.Single,
                IsActive = rel.IsActive
            });
        }

        return diagram;
    }

    /// <summary>
    /// Types without a dedicated diagram value, such as binary or variant, fall through to Other.
    /// </summary>
    public static ColumnDataType ToColumnDataType(DataType dataType) => dataType switch
    {
        DataType.String => ColumnDataType.String,
        DataType.Int64 => ColumnDataType.Int64,
        DataType.Double => ColumnDataType.Double,
        DataType.DateTime => ColumnDataType.DateTime,
        DataType.Decimal => ColumnDataType.Decimal,
        DataType.Boolean => ColumnDataType.Boolean,
        _ => ColumnDataType.Other
    };

    /// <summary>Tabular object path of a diagram item, e.g. "Tables/Sales/Columns/Amount".</summary>
    public static string? ToObjectPath(ItemRef item) => item.Kind switch
    {
        ItemKind.Table => item.Table is null ? null : $"Tables/{item.Table}",
        ItemKind.Column => item.Table is null || item.Name is null
            ? null : $"Tables/{item.Table}/Columns/{item.Name}",
        ItemKind.Measure => item.Table is null || item.Name is null
            ? null : $"Tables/{item.Table}/Measures/{item.Name}",
        ItemKind.Hierarchy => item.Table is null || item.Name is null
            ? null : $"Tables/{item.Table}/Hierarchies/{item.Name}",
        ItemKind.Level => item.Table is null || item.Hierarchy is null
            ? null : $"Tables/{item.Table}/Hierarchies/{item.Hierarchy}",
        ItemKind.Relationship => item.Id is null
            ? null : RelationshipPath.ForExisting(item.Id),
        _ => null
    };

    /// <summary>Whether an activated diagram selection should open the Properties
    /// pane: only when selecting the first object (nothing active) or while the
    /// pane is closed. Purposeful activations with the pane already open keep it
    /// closed-state unchanged.</summary>
    public static bool OpensClosedPropertiesPane(string? newPath,
        string? activePath, bool panelVisible)
        => newPath is not null &&
           (string.IsNullOrEmpty(activePath) || !panelVisible);

    /// <summary>Renamable model kind for a renameable diagram item kind; null for
    /// kinds without an inline rename.</summary>
    public static InlineRenameKind? ToInlineRenameKind(ItemKind kind) => kind switch
    {
        ItemKind.Column => InlineRenameKind.Column,
        ItemKind.Measure => InlineRenameKind.Measure,
        ItemKind.Hierarchy => InlineRenameKind.Hierarchy,
        ItemKind.Level => InlineRenameKind.Level,
        _ => null
    };

    /// <summary>
    /// Returns null when the clicked kind has no menu, when its table is not in the model, or when
    /// a non-table item has no name. Relationship clicks never reach the field logic below.
    /// </summary>
    public static DiagramMenuContext? BuildMenuContext(
        Model model, ItemRef item, IReadOnlyList<ItemRef> selection, double x, double y)
    {
        if (item.Kind == ItemKind.Relationship)
            return BuildRelationshipMenuContext(model, item, x, y);

        var kind = item.Kind switch
        {
            ItemKind.Table => DiagramMenuKind.Table,
            ItemKind.Column => DiagramMenuKind.Column,
            ItemKind.Measure => DiagramMenuKind.Measure,
            ItemKind.Hierarchy => DiagramMenuKind.Hierarchy,
            ItemKind.Level => DiagramMenuKind.Level,
            _ => (DiagramMenuKind?)null,
        };
        if (kind is null || item.Table is null) return null;
        var table = model.Tables.Find(item.Table);
        if (table is null) return null;
        if (kind != DiagramMenuKind.Table && item.Name is null) return null;

        // The menu acts on the whole selection only when the clicked field is part of it. With
        // Sales/Amount and Sales/Qty selected, clicking Amount yields both fields, while clicking
        // Sales/Price yields only Price. The membership test relies on FieldKey's equality.
        var fields = new List<Services.FieldKey>();
        if (kind is DiagramMenuKind.Column or DiagramMenuKind.Measure)
        {
            fields.AddRange(selection
                .Where(s => s.Kind is ItemKind.Column or ItemKind.Measure &&
                            s.Table is not null && s.Name is not null)
                .Select(ToFieldKey));
            var clicked = ToFieldKey(item);
            if (!fields.Contains(clicked)) fields = [clicked];
        }

        // Hierarchies can only be created from columns: the clicked column plus any
        // other columns of the same table in the selection form the bundle.
        var hierarchyColumns = new List<string>();
        // Only columns in the clicked column's table are kept, so the bundle stays within one
        // table even when the selection spans several tables. If the filter leaves nothing, the
        // clicked column is used on its own.
        if (kind == DiagramMenuKind.Column)
        {
            hierarchyColumns.AddRange(fields
                .Where(f => f.Kind == Services.FieldKind.Column && f.Table == item.Table)
                .Select(f => f.Name));
            if (hierarchyColumns.Count == 0) hierarchyColumns.Add(item.Name!);
        }

        // Only a level click loads the hierarchy's ordered level names. An unknown hierarchy gives
        // null, which the next line turns into an empty list, and every other kind starts with an
        // empty list.
        var levels = kind == DiagramMenuKind.Level && item.Hierarchy is not null
            ? table.Hierarchies.Find(item.Hierarchy) is { } h
                ? (h.Levels.OrderBy(l => l.Ordinal).Select(l => l.Name)).ToList()
                : null
            : new List<string>();
        levels ??= [];

        // Fields that no longer resolve in the model set neither flag. A mixed selection sets both
        // flags, so the menu state can reflect visible and hidden fields at once.
        var anyVisible = false;
        var anyHidden = false;
        foreach (var f in fields)
        {
            var hidden = f.Kind == Services.FieldKind.Column
                ? model.Tables.Find(f.Table)?.Columns.Find(f.Name)?.IsHidden
                : model.Tables.Find(f.Table)?.Measures.Find(f.Name)?.IsHidden;
            if (hidden == true) anyHidden = true;
            else if (hidden == false) anyVisible = true;
        }

        // A hierarchy is offered when at least one bundled column is not yet among its levels,
        // matched by level name or by the level's column name. Levels Year and Month with bundle
        // [Year, Day] qualify because Day is new, while bundle [Year] does not. Non-column kinds
        // have an empty bundle, so they get no hierarchies. The Math.Max calls keep both counts at
        // least 1, and LevelIndex is -1 when the name is not found.
        var menu = new DiagramMenuState(kind.Value,
            kind == DiagramMenuKind.Table ? item.Table! : item.Name!, x, y)
        {
            AvailableHierarchies = [.. table.Hierarchies
                .Where(h => hierarchyColumns.Any(c => h.Levels.All(l => l.Name != c && l.Column?.Name != c)))
                .Select(h => h.Name)],
            HierarchyColumnCount = Math.Max(1, hierarchyColumns.Count),
            FieldCount = Math.Max(1, fields.Count),
            AnyVisible = anyVisible,
            AnyHidden = anyHidden,
            LevelIndex = levels.IndexOf(item.Name ?? string.Empty),
            LevelCount = levels.Count
        };
        return new DiagramMenuContext(item, menu, fields, hierarchyColumns, levels);
    }

    /// <summary>
    /// Returns null when the item has no Id or when the Id does not resolve to a single-column
    /// relationship.
    /// </summary>
    private static DiagramMenuContext? BuildRelationshipMenuContext(
        Model model, ItemRef item, double x, double y)
    {
        if (item.Id is null ||
            model.Relationships.Find(item.Id) is not SingleColumnRelationship rel)
            return null;

        // The lookup runs only for an inactive relationship. Its result, if any, is rendered as
        // one line in ActivateBlockedBy.
        var blocker = rel.IsActive ? null : RelationshipRules.FindOtherActiveRelationship(
            model, rel.FromTable.Name, rel.ToTable.Name, rel.Name);
        var menu = new DiagramMenuState(DiagramMenuKind.Relationship,
            RelationshipDisplay.FromEnd(rel), x, y)
        {
            TitleSecondLine = RelationshipDisplay.ToEnd(rel),
            RelationshipIsActive = rel.IsActive,
            RelationshipFiltersBoth =
                rel.CrossFilteringBehavior == CrossFilteringBehavior.BothDirections,
            ActivateBlockedBy = blocker is null ? null : RelationshipDisplay.OneLine(blocker)
        };
        // Relationship menus carry no fields, hierarchy columns or levels, so empty collections
        // are passed.
        return new DiagramMenuContext(item, menu, Array.Empty<Services.FieldKey>(),
            Array.Empty<string>(), new List<string>());
    }

    /// <summary>
    /// Callers ensure Table and Name are set before this runs. Every kind other than Measure
    /// becomes a column key.
    /// </summary>
    private static Services.FieldKey ToFieldKey(ItemRef item) =>
        new(item.Table!, item.Name!,
            item.Kind == ItemKind.Measure ? Services.FieldKind.Measure : Services.FieldKind.Column);

    /// <summary>The widget's node positions plus viewport, for persistence.
    /// Null when there is no stored layout worth saving (first open).</summary>
    public static DiagramLayout? ToDiagramLayout(
        IReadOnlyDictionary<string, Point> positions, ModelViewCanvasState canvas,
        IReadOnlyDictionary<string, NodeSize>? sizes = null)
    {
        // With no node positions there is nothing to save, so null is returned. Nodes without a
        // measured size are stored with Width and Height 0, and a zoom of 0 or less stores no
        // viewport.
        if (positions.Count == 0) return null;
        return new DiagramLayout
        {
            Nodes = positions.ToDictionary(p => p.Key,
                p => new NodeLayout
                {
                    X = p.Value.X,
                    Y = p.Value.Y,
                    // Actual measured node size (grows with content) so the
                    // canvas auto-fit covers every node's full extent.
                    Width = sizes is not null && sizes.TryGetValue(p.Key, out var s)
                        ? s.Width : 0,
                    Height = sizes is not null && sizes.TryGetValue(p.Key, out var s2)
                        ? s2.Height : 0
                }),
            Viewport = canvas.Zoom > 0
                ? new Viewport { X = canvas.PanX, Y = canvas.PanY, Zoom = canvas.Zoom }
                : null
        };
    }

    /// <summary>Stores a persisted layout's node positions, sizes and viewport
    /// into the open model state.</summary>
    public static void StoreLayout(DiagramLayout layout, OpenModelState model)
    {
        // Replaces the stored positions outright instead of merging them with earlier ones.
        model.DiagramNodePositions = layout.Nodes.ToDictionary(
            n => n.Key, n => new Point(n.Value.X, n.Value.Y));
        // Only sizes with both dimensions above 0 are kept, so nodes saved with the 0 placeholder
        // get no size entry and are measured afresh.
        model.DiagramNodeSizes = layout.Nodes
            .Where(n => n.Value.Width > 0 && n.Value.Height > 0)
            .ToDictionary(n => n.Key, n => new NodeSize(n.Value.Width, n.Value.Height));
        // When the layout has no viewport, the current pan and zoom stay as they are.
        if (layout.Viewport is not { } v) return;
        model.CanvasState.PanX = v.X;
        model.CanvasState.PanY = v.Y;
        model.CanvasState.Zoom = v.Zoom;
    }

    /// <summary>A comparable signature of the rendered diagram.</summary>
    public static string Signature(DiagramModel model) =>
        System.Text.Json.JsonSerializer.Serialize(model);

    /// <summary>
    /// Every end other than One, including any value without its own case, maps to Many.
    /// </summary>
    private static Cardinality ToCardinality(RelationshipEndCardinality c) => c switch
    {
        RelationshipEndCardinality.One => Cardinality.One,
        _ => Cardinality.Many
    };
}
