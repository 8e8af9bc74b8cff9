using System.Text;
using BelveFen.ModelDiagram.Blazor;
using BelveFen.TelemetryForge.Desktop;
using Blazor.Diagrams;
using Blazor.Diagrams.Components;
using Blazor.Diagrams.Core.Behaviors;
using Blazor.Diagrams.Core.Models;
using Blazor.Diagrams.Core.Models.Base;
using Blazor.Diagrams.Options;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Services;
using GeoPoint = Blazor.Diagrams.Core.Geometry.Point;

namespace AldaNo.UI.Components.Diagram;

/// <summary>
/// The model's relationships diagram: one <see cref="TableNodeWidget"/> card per table and one
/// <see cref="RelationshipLinkWidget"/> per relationship, over a BlazorDiagram that
/// <see cref="ModelDiagramMapper"/> feeds from the active model. Card positions, sizes, pan and zoom
/// are kept in the open model's diagram layout. The static members are the hub the cards, links and
/// editors call; they reach the diagram on screen.
/// </summary>
public class RelationshipsDiagram : ComponentBase, IDisposable
{
    private const string LogCategory = "RelationshipsDiagram";

    /// <summary>The PNG is drawn at twice the on-screen size; the PDF prints it back at screen size.</summary>
    private const double ExportScale = 2;

    private const string Styles = """
        <style>
            .relationships-diagram {
                display: flex;
                flex-direction: column;
                width: 100%;
                height: 100%;
            }

            .relationships-diagram .diagram-toolbar {
                display: flex;
                justify-content: flex-end;
                padding: 4px 8px;
                flex-shrink: 0;
            }

            .relationships-diagram .diagram-canvas-host {
                position: relative;
                flex: 1;
                min-height: 0;
            }
        </style>
        """;

    [Inject] private ModelSessionService SessionService { get; set; } = null!;
    [Inject] private ISettingsService SettingsService { get; set; } = null!;
    [Inject] private DiagramObjectActions Actions { get; set; } = null!;
    [Inject] private FieldSelectionService FieldSelection { get; set; } = null!;
    [Inject] private NotificationService Notifications { get; set; } = null!;
    [Inject] private DebugLogService DebugLog { get; set; } = null!;
    [Inject] private IFeatureTracker FeatureTracker { get; set; } = null!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;

    /// <summary>The diagram on screen, which the static hub hands calls to; null while none is shown.</summary>
    private static RelationshipsDiagram? _current;

    /// <summary>Raised after the diagram changed the selected model object, so the cards redraw their highlight.</summary>
    public static event Action? ObjectSelectionChanged;

    /// <summary>The two ends of the relationship under the pointer, or four nulls when it leaves.</summary>
    public static event Action<string?, string?, string?, string?>? RelationshipHoverChanged;

    /// <summary>Asks the card of a table to start renaming a member in place (table, name).</summary>
    public static event Action<string, string>? ColumnInlineEditRequested;
    public static event Action<string, string>? MeasureInlineEditRequested;
    public static event Action<string, string>? HierarchyInlineEditRequested;

    /// <summary>Asks the card of a table to rename a hierarchy level in place (table, hierarchy, level).</summary>
    public static event Action<string, string, string>? LevelInlineEditRequested;

    private readonly BlazorDiagram _diagram = new(new BlazorDiagramOptions());
    private ElementReference _canvasHost;
    private Guid? _modelId;
    private string? _signature;
    private DiagramModel _data = new();
    private bool _loading;
    private RelationshipLinkModel? _hoveredLink;
    private DiagramMenuContext? _menu;

    // The relationship form: a new relationship (with its proposed ends) or an existing one by name.
    private bool _formOpen;
    private int _formKey;
    private string? _formRelationship;
    private string? _formFromTable, _formFromColumn, _formToTable, _formToColumn;

    protected override void OnInitialized()
    {
        // The cards hold text inputs, so the diagram's Delete and other key shortcuts stay off: they
        // would remove cards from the drawing, not objects from the model.
        _diagram.UnregisterBehavior<KeyboardShortcutsBehavior>();
        _diagram.RegisterComponent<TableNodeModel, TableNodeWidget>();
        _diagram.RegisterComponent<RelationshipLinkModel, RelationshipLinkWidget>();
        _diagram.PointerEnter += (model, _) => { if (model is RelationshipLinkModel link) _hoveredLink = link; };
        _diagram.PointerLeave += (model, _) => { if (model == _hoveredLink) _hoveredLink = null; };
        _diagram.SelectionChanged += OnDiagramSelectionChanged;
        _diagram.PanChanged += SaveLayout;
        _diagram.ZoomChanged += SaveLayout;
        _current = this;
        SessionService.SessionChanged += OnSessionChanged;
        SyncDiagram();
    }

    public void Dispose()
    {
        SessionService.SessionChanged -= OnSessionChanged;
        if (_current == this) _current = null;
    }

    // ---- Static hub ---------------------------------------------------------

    /// <summary>Selects a table, or one of its columns, measures or hierarchies, for the properties pane.</summary>
    public static void TriggerObjectSelection(string tableName, string? objectName = null, bool isMeasure = false, bool isHierarchy = false)
    {
        if (_current is { } diagram)
            _ = diagram.InvokeAsync(() => diagram.SelectObjectAsync(tableName, objectName, isMeasure, isHierarchy));
    }

    /// <summary>Opens the context menu of a table card (no object name) or of one of its members.</summary>
    public static void TriggerTableNodeContextMenu(string tableName, string? objectName, bool isMeasure, bool isHierarchy, double clientX, double clientY)
    {
        var item = objectName is null ? ItemRef.ForTable(tableName)
            : isHierarchy ? ItemRef.ForHierarchy(tableName, objectName)
            : isMeasure ? ItemRef.ForMeasure(tableName, objectName)
            : ItemRef.ForColumn(tableName, objectName);
        if (_current is { } diagram)
            _ = diagram.InvokeAsync(() => diagram.OpenMenu(item, clientX, clientY));
    }

    public static void TriggerLevelContextMenu(string tableName, string hierarchyName, string levelName, double clientX, double clientY)
    {
        if (_current is { } diagram)
            _ = diagram.InvokeAsync(() => diagram.OpenMenu(ItemRef.ForLevel(tableName, hierarchyName, levelName), clientX, clientY));
    }

    /// <summary>Opens the relationship form for a new relationship between two columns (a column dropped on another).</summary>
    public static void TriggerRelationshipCreation(string fromTable, string fromColumn, string toTable, string toColumn)
    {
        if (_current is { } diagram)
            _ = diagram.InvokeAsync(() => diagram.OpenRelationshipForm(null, fromTable, fromColumn, toTable, toColumn));
    }

    public static void NotifyRelationshipHover(string? fromTable, string? fromColumn, string? toTable, string? toColumn) =>
        RelationshipHoverChanged?.Invoke(fromTable, fromColumn, toTable, toColumn);

    /// <summary>Shows a hierarchy renamed elsewhere (the hierarchy editor) under its new name on its card.</summary>
    public static void UpdateHierarchyName(string tableName, string oldName, string newName)
    {
        var node = _current?._diagram.Nodes.OfType<TableNodeModel>().FirstOrDefault(n => n.TableName == tableName);
        var hierarchy = node?.Hierarchies.FirstOrDefault(h => h.Name == oldName);
        if (hierarchy is null) return;
        hierarchy.Name = newName;
        node!.Refresh();
    }

    // ---- Model to diagram ---------------------------------------------------

    private void OnSessionChanged() => _ = InvokeAsync(() =>
    {
        SyncDiagram();
        StateHasChanged();
    });

    /// <summary>
    /// Brings the drawing in line with the active model. Cards are kept and refilled, so open edits
    /// and positions survive; the links are drawn anew. Nothing happens while the model's diagram
    /// signature is unchanged.
    /// </summary>
    private void SyncDiagram()
    {
        var open = SessionService.ActiveModel;
        if (open?.Id != _modelId)
        {
            // Another model: its own layout replaces this one's, the viewport first so that the
            // restored pan and zoom are what the layout then stores.
            _modelId = open?.Id;
            _signature = null;
            _diagram.Links.Clear();
            _diagram.Nodes.Clear();
            var zoom = open?.CanvasState.Zoom ?? 1;
            _diagram.SetZoom(zoom > 0 ? zoom : 1);
            _diagram.SetPan(open?.CanvasState.PanX ?? 0, open?.CanvasState.PanY ?? 0);
        }

        var tom = open?.TomModel?.Model;
        var data = tom is null ? new DiagramModel() : ModelDiagramMapper.ToDiagramModel(tom);
        var signature = ModelDiagramMapper.Signature(data);
        if (signature == _signature) return;
        _signature = signature;
        _data = data;
        _loading = true;
        try
        {
            _diagram.Batch(() => Load(open, data));
        }
        finally
        {
            _loading = false;
        }
        SaveLayout();
    }

    private void Load(OpenModelState? open, DiagramModel data)
    {
        _diagram.Links.Clear();
        var nodes = _diagram.Nodes.OfType<TableNodeModel>().ToDictionary(n => n.TableName);
        foreach (var gone in nodes.Values.Where(n => data.Tables.All(t => t.Name != n.TableName)).ToList())
        {
            _diagram.Nodes.Remove(gone);
            nodes.Remove(gone.TableName);
        }

        // Cards without a stored position go in four columns below the cards already placed, each
        // under the shortest column.
        var top = nodes.Count == 0 ? 40 : nodes.Values.Max(n => n.Position.Y + (n.CustomHeight ?? n.EstimatedHeight)) + 60;
        var columnBottoms = new[] { top, top, top, top };
        foreach (var table in data.Tables)
        {
            if (nodes.TryGetValue(table.Name, out var node))
            {
                node.Load(table);
                node.Refresh();
                continue;
            }

            node = new TableNodeModel(table.Name, new GeoPoint(0, 0));
            if (open?.DiagramNodeSizes.TryGetValue(table.Name, out var size) == true)
            {
                node.CustomWidth = size.Width;
                node.CustomHeight = size.Height;
            }
            node.Load(table);
            if (open?.DiagramNodePositions.TryGetValue(table.Name, out var position) == true)
                node.Position = new GeoPoint(position.X, position.Y);
            else
            {
                var column = Array.IndexOf(columnBottoms, columnBottoms.Min());
                node.Position = new GeoPoint(40 + column * 320, columnBottoms[column]);
                columnBottoms[column] += (node.CustomHeight ?? node.EstimatedHeight) + 60;
            }
            node.PlacePorts();
            node.Moved += OnNodeMoved;
            node.SizeChanged += OnNodeResized;
            _diagram.Nodes.Add(node);
        }
        AddLinks(data);
    }

    private void AddLinks(DiagramModel data)
    {
        var nodes = _diagram.Nodes.OfType<TableNodeModel>().ToDictionary(n => n.TableName);
        foreach (var rel in data.Relationships)
        {
            if (!nodes.TryGetValue(rel.FromTable, out var from) || !nodes.TryGetValue(rel.ToTable, out var to)) continue;
            // Each end leaves from the side of its card that faces the other card.
            var fromRight = from.Position.X + from.Size!.Width / 2 <= to.Position.X + to.Size!.Width / 2;
            var source = from.GetColumnPort(rel.FromColumn, fromRight ? PortAlignment.Right : PortAlignment.Left);
            var target = to.GetColumnPort(rel.ToColumn, fromRight ? PortAlignment.Left : PortAlignment.Right);
            if (source is null || target is null) continue;
            _diagram.Links.Add(new RelationshipLinkModel(source, target)
            {
                RelationshipName = rel.Id,
                FromTable = rel.FromTable,
                FromColumn = rel.FromColumn,
                ToTable = rel.ToTable,
                ToColumn = rel.ToColumn,
                FromCardinality = rel.FromCardinality,
                ToCardinality = rel.ToCardinality,
                CrossFilterDirection = rel.CrossFilter,
                IsActive = rel.IsActive
            });
        }
    }

    /// <summary>A card dropped somewhere else: its links may now leave from the other side.</summary>
    private void OnNodeMoved(MovableModel _)
    {
        _diagram.Batch(() =>
        {
            _diagram.Links.Clear();
            AddLinks(_data);
        });
        SaveLayout();
    }

    /// <summary>A resized card moves its ports; its links follow them.</summary>
    private void OnNodeResized(NodeModel node)
    {
        node.RefreshLinks();
        SaveLayout();
    }

    /// <summary>Keeps the card positions, resized cards' sizes, pan and zoom in the open model's layout.</summary>
    private void SaveLayout()
    {
        var open = SessionService.ActiveModel;
        if (_loading || open is null || open.Id != _modelId) return;
        var nodes = _diagram.Nodes.OfType<TableNodeModel>().ToList();
        var layout = ModelDiagramMapper.ToDiagramLayout(
            nodes.ToDictionary(n => n.TableName, n => new AldaNo.Core.Models.Point(n.Position.X, n.Position.Y)),
            new ModelViewCanvasState { PanX = _diagram.Pan.X, PanY = _diagram.Pan.Y, Zoom = _diagram.Zoom },
            nodes.Where(n => n.CustomWidth is not null || n.CustomHeight is not null)
                .ToDictionary(n => n.TableName, n => new NodeSize(n.Size!.Width, n.Size.Height)));
        if (layout is not null) ModelDiagramMapper.StoreLayout(layout, open);
    }

    // ---- Selection ----------------------------------------------------------

    private async Task SelectObjectAsync(string tableName, string? objectName, bool isMeasure, bool isHierarchy)
    {
        await Actions.SelectAsync(tableName, objectName, isMeasure, isHierarchy);
        ObjectSelectionChanged?.Invoke();
    }

    /// <summary>A clicked relationship line becomes the active object of the properties pane.</summary>
    private void OnDiagramSelectionChanged(SelectableModel model)
    {
        if (model is RelationshipLinkModel { Selected: true } link)
            _ = InvokeAsync(() => SelectRelationshipAsync(link.RelationshipName));
    }

    private async Task SelectRelationshipAsync(string relationshipName)
    {
        var open = SessionService.ActiveModel;
        if (open is null) return;
        var path = ModelDiagramMapper.ToObjectPath(ItemRef.ForRelationship(relationshipName));
        if (ModelDiagramMapper.OpensClosedPropertiesPane(path, open.ActiveObjectPath, SettingsService.Settings.PropertiesPanelVisible))
        {
            SettingsService.Settings.PropertiesPanelVisible = true;
            await SettingsService.SaveAsync();
        }
        open.ActiveObjectPath = path;
        SessionService.NotifySessionChanged();
        ObjectSelectionChanged?.Invoke();
    }

    // ---- Context menu -------------------------------------------------------

    private void OpenMenu(ItemRef item, double x, double y)
    {
        var model = SessionService.ActiveModel?.TomModel?.Model;
        if (model is null) return;
        // A field's menu acts on the field selection when the field is part of it.
        var selection = item.Kind is ItemKind.Column or ItemKind.Measure
            ? FieldSelection.ResolveActionSet(new FieldKey(item.Table!, item.Name!,
                    item.Kind == ItemKind.Measure ? FieldKind.Measure : FieldKind.Column))
                .Select(f => f.Kind == FieldKind.Measure ? ItemRef.ForMeasure(f.Table, f.Name) : ItemRef.ForColumn(f.Table, f.Name))
                .ToList()
            : new List<ItemRef>();
        _menu = ModelDiagramMapper.BuildMenuContext(model, item, selection, x, y);
        StateHasChanged();
    }

    /// <summary>A right click on the canvas opens the menu of the relationship line under the pointer.</summary>
    private void OnCanvasContextMenu(MouseEventArgs e)
    {
        if (_hoveredLink is { } link)
            OpenMenu(ItemRef.ForRelationship(link.RelationshipName), e.ClientX, e.ClientY);
    }

    private async Task OnMenuChoose(DiagramMenuChoice choice)
    {
        var context = _menu;
        _menu = null;
        if (context is null) return;
        var item = context.Item;
        var table = item.Table ?? "";
        switch (choice.Command)
        {
            case DiagramMenuCommand.Rename:
                switch (ModelDiagramMapper.ToInlineRenameKind(item.Kind))
                {
                    case InlineRenameKind.Column: ColumnInlineEditRequested?.Invoke(table, item.Name!); break;
                    case InlineRenameKind.Measure: MeasureInlineEditRequested?.Invoke(table, item.Name!); break;
                    case InlineRenameKind.Hierarchy: HierarchyInlineEditRequested?.Invoke(table, item.Name!); break;
                    case InlineRenameKind.Level: LevelInlineEditRequested?.Invoke(table, item.Hierarchy!, item.Name!); break;
                    // A table has no inline rename on its card: its name is edited in the properties pane.
                    default: await SelectObjectAsync(table, null, false, false); break;
                }
                break;
            case DiagramMenuCommand.NewMeasure: await Actions.CreateMeasureAsync(table); break;
            case DiagramMenuCommand.NewCalculatedColumn: await Actions.CreateCalculatedColumnAsync(table); break;
            case DiagramMenuCommand.AddHierarchy:
                // The new hierarchy is named on its card right away.
                if (Actions.AddHierarchy(table) is { } hierarchy)
                {
                    SyncDiagram();
                    HierarchyInlineEditRequested?.Invoke(table, hierarchy);
                }
                break;
            case DiagramMenuCommand.DuplicateTable: await Actions.DuplicateTableAsync(table); break;
            case DiagramMenuCommand.RefreshSchema: Actions.RefreshSchema(table); break;
            case DiagramMenuCommand.DeleteTable: await Actions.DeleteTableAsync(table); break;
            case DiagramMenuCommand.AddToHierarchy:
                if (choice.Hierarchy is not null)
                    await Actions.AddColumnsToHierarchyAsync(table, choice.Hierarchy, context.HierarchyColumns);
                break;
            case DiagramMenuCommand.DeleteHierarchy: await Actions.DeleteHierarchyAsync(table, item.Name!); break;
            case DiagramMenuCommand.Hide: await Actions.HideShowAsync(context.Fields, true); break;
            case DiagramMenuCommand.Show: await Actions.HideShowAsync(context.Fields, false); break;
            case DiagramMenuCommand.MoveLevelUp: Actions.MoveLevel(table, item.Hierarchy!, item.Name!, -1, context.LevelNames); break;
            case DiagramMenuCommand.MoveLevelDown: Actions.MoveLevel(table, item.Hierarchy!, item.Name!, 1, context.LevelNames); break;
            case DiagramMenuCommand.DeleteColumn: await Actions.DeleteColumnAsync(table, item.Name!); break;
            case DiagramMenuCommand.DeleteMeasure: await Actions.DeleteMeasureAsync(table, item.Name!); break;
            case DiagramMenuCommand.ToggleRelationshipActive:
                Actions.SetRelationshipActive(item.Id!, !context.State.RelationshipIsActive);
                break;
            case DiagramMenuCommand.CrossFilterSingle: Actions.SetRelationshipCrossFilter(item.Id!, false); break;
            case DiagramMenuCommand.CrossFilterBoth: Actions.SetRelationshipCrossFilter(item.Id!, true); break;
            case DiagramMenuCommand.Properties when item.Kind == ItemKind.Relationship:
                OpenRelationshipForm(item.Id, null, null, null, null);
                break;
            case DiagramMenuCommand.Properties:
                await SelectObjectAsync(table, item.Kind == ItemKind.Table ? null : item.Name,
                    item.Kind == ItemKind.Measure, item.Kind == ItemKind.Hierarchy);
                break;
            case DiagramMenuCommand.DeleteRelationship: await Actions.DeleteRelationshipAsync(item.Id!); break;
        }
        SyncDiagram();
    }

    // ---- Relationship form --------------------------------------------------

    /// <summary>Opens the form on an existing relationship (by name) or on a new one with its proposed ends.</summary>
    private void OpenRelationshipForm(string? relationshipName, string? fromTable, string? fromColumn, string? toTable, string? toColumn)
    {
        _formRelationship = relationshipName;
        (_formFromTable, _formFromColumn, _formToTable, _formToColumn) = (fromTable, fromColumn, toTable, toColumn);
        // A new key gives a fresh form, which reads its parameters once when it starts.
        _formKey++;
        _formOpen = true;
        StateHasChanged();
    }

    private void CloseRelationshipForm(bool changed)
    {
        _formOpen = false;
        if (!changed) return;
        SyncDiagram();
        SessionService.NotifySessionChanged();
    }

    // ---- Export -------------------------------------------------------------

    private async Task ExportImageAsync(bool pdf)
    {
        FeatureTracker.TrackFeature(pdf ? "export-diagram-pdf" : "export-diagram-png");
        try
        {
            var png = await JSRuntime.InvokeAsync<string>("exportDiagramPng", _canvasHost, ExportScale);
            if (pdf)
                await DownloadAsync(".pdf", "application/pdf",
                    Convert.ToBase64String(PngToPdf.Convert(Convert.FromBase64String(png), ExportScale)));
            else
                await DownloadAsync(".png", "image/png", png);
        }
        catch (Exception ex)
        {
            DebugLog.LogError(LogCategory, $"Diagram export failed: {ex.Message}", ex.ToString());
            Notifications.Add($"Diagram export failed: {ex.Message}", Severity.Error);
        }
    }

    private async Task ExportSvgAsync()
    {
        FeatureTracker.TrackFeature("export-diagram-svg");
        try
        {
            var svg = await JSRuntime.InvokeAsync<string>("exportDiagramSvg", _canvasHost);
            await DownloadAsync(".svg", "image/svg+xml", Convert.ToBase64String(Encoding.UTF8.GetBytes(svg)));
        }
        catch (Exception ex)
        {
            DebugLog.LogError(LogCategory, $"Diagram export failed: {ex.Message}", ex.ToString());
            Notifications.Add($"Diagram export failed: {ex.Message}", Severity.Error);
        }
    }

    private async Task DownloadAsync(string extension, string contentType, string base64)
    {
        var filename = $"{SessionService.ActiveModel?.DisplayName ?? "Model"}_Diagram{extension}";
        await JSRuntime.InvokeVoidAsync("downloadFile", filename, contentType, base64);
        Notifications.Add($"Exported {filename}", Severity.Success);
    }

    // ---- Rendering ----------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "relationships-diagram");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "diagram-toolbar");
        builder.OpenComponent<DiagramExportMenu>(4);
        builder.AddComponentParameter(5, "OnExportPng", EventCallback.Factory.Create(this, () => ExportImageAsync(false)));
        builder.AddComponentParameter(6, "OnExportPdf", EventCallback.Factory.Create(this, () => ExportImageAsync(true)));
        builder.AddComponentParameter(7, "OnExportSvg", EventCallback.Factory.Create(this, ExportSvgAsync));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "diagram-canvas-host");
        builder.AddAttribute(10, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, OnCanvasContextMenu));
        builder.AddEventPreventDefaultAttribute(11, "oncontextmenu", true);
        builder.AddElementReferenceCapture(12, element => _canvasHost = element);
        builder.OpenComponent<CascadingValue<BlazorDiagram>>(13);
        builder.AddComponentParameter(14, "Value", _diagram);
        builder.AddComponentParameter(15, "IsFixed", true);
        builder.AddComponentParameter(16, "ChildContent", (RenderFragment)(canvas =>
        {
            canvas.OpenComponent<DiagramCanvas>(0);
            canvas.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<DiagramContextMenu>(17);
        builder.AddComponentParameter(18, "State", _menu?.State);
        builder.AddComponentParameter(19, "OnChoose", EventCallback.Factory.Create<DiagramMenuChoice>(this, OnMenuChoose));
        builder.AddComponentParameter(20, "OnClose", EventCallback.Factory.Create(this, () => { _menu = null; }));
        builder.CloseComponent();

        builder.OpenComponent<MudDialog>(21);
        builder.AddComponentParameter(22, "Visible", _formOpen);
        builder.AddComponentParameter(23, "VisibleChanged", EventCallback.Factory.Create<bool>(this, open => { _formOpen = open; }));
        builder.AddComponentParameter(24, "Options", new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true, CloseOnEscapeKey = true });
        builder.AddComponentParameter(25, "TitleContent", (RenderFragment)(title =>
            title.AddContent(0, _formRelationship is null ? "New Relationship" : "Edit Relationship")));
        builder.AddComponentParameter(26, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<RelationshipForm>(0);
            content.SetKey(_formKey);
            content.AddComponentParameter(1, "IsNewRelationship", _formRelationship is null);
            content.AddComponentParameter(2, "RelationshipName", _formRelationship);
            content.AddComponentParameter(3, "FromTable", _formFromTable);
            content.AddComponentParameter(4, "FromColumn", _formFromColumn);
            content.AddComponentParameter(5, "ToTable", _formToTable);
            content.AddComponentParameter(6, "ToColumn", _formToColumn);
            content.AddComponentParameter(7, "OnSaved", EventCallback.Factory.Create<string>(this, _ => CloseRelationshipForm(true)));
            content.AddComponentParameter(8, "OnDeleted", EventCallback.Factory.Create(this, () => CloseRelationshipForm(true)));
            content.AddComponentParameter(9, "OnCancelled", EventCallback.Factory.Create(this, () => CloseRelationshipForm(false)));
            content.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
        builder.AddMarkupContent(27, Styles);
    }
}
