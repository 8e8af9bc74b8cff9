/*
 * A MudBlazor dialog, built directly in BuildRenderTree, lets the user edit a working copy of a
 * relationship's contextualization. OnInitialized clones Existing and copies its key bindings into
 * two per-side dictionaries keyed by property id. The table and lakehouse pickers update the copy
 * and reload the lakehouse column list. Each property row writes the typed column name back into
 * its side's dictionary. Save turns both dictionaries into binding lists, checks them and closes
 * with the copy; Remove closes with the sentinel string, and Cancel closes with no result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using AldaNo.Core.Models.FabricOntology;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components.Dialogs;

/// <summary>
/// Edit ONE contextualization: where a relationship's data lives (a delta
/// table) and which of its columns carry each side's identifying keys.
///
/// Save requires the table and at least one key binding for each side.
/// Close the dialog with <see cref="FabricContextualization"/>, or <see cref="RemoveResult"/> to remove.
/// </summary>
public class FabricContextualizationDialog : ComponentBase
{
    /// <summary>Sentinel returned by Remove.</summary>
    public const string RemoveResult = "remove";

    /// <summary>
    /// Emitted as raw markup after the dialog; the class names here are the ones BuildContent and
    /// AddKeySection assign to the form, rows and fields.
    /// </summary>
    private const string Styles =
        "<style>\n" +
        "    .fabric-binding-form { min-width: 520px; padding: 4px 0; }\n" +
        "    .fabric-binding-hint { opacity: 0.7; }\n" +
        "    .fabric-binding-map-row { display: flex; align-items: center; gap: 8px; }\n" +
        "    .fabric-binding-prop { flex: 0 0 200px; font-size: 0.85rem; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; }\n" +
        "    .fabric-binding-type { opacity: 0.6; font-size: 0.75rem; }\n" +
        "    .fabric-binding-col { flex: 1 1 auto; }\n" +
        "</style>";

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>The relationship being contextualized.</summary>
    [Parameter] public FabricRelationshipType Relationship { get; set; } = new();

    /// <summary>Source and target entity types, for column-mapping dropdowns.</summary>
    [Parameter] public FabricEntityType Source { get; set; } = new();
    /// <summary>
    /// Like Source, it supplies the rows of one key section and is read again by Save to build that
    /// side's bindings.
    /// </summary>
    [Parameter] public FabricEntityType Target { get; set; } = new();

    /// <summary>The relationship's existing contextualization; null when authoring a new one.</summary>
    [Parameter] public FabricContextualization? Existing { get; set; }

    /// <summary>
    /// Working copy that OnInitialized replaces with a clone of Existing, so edits never reach the
    /// caller's object unless Save closes the dialog with it.
    /// </summary>
    private FabricContextualization _ctx = new();
    /// <summary>
    /// Set only by Save; it stays on screen until a later Save replaces it or the dialog closes.
    /// </summary>
    private string? _error;

    [Inject] private NotificationService Notifications { get; set; } = null!;
    [Inject] private DebugLogService DebugLogService { get; set; } = null!;
    [Inject] private IFabricLakehouseService LakehouseService { get; set; } = null!;

    /// <summary>The lakehouse picked in the table picker (null until one is picked).</summary>
    private FabricLakehouse? _lakehouse;
    /// <summary>
    /// Null while no lakehouse and table are both picked, while loading, or after a failed load;
    /// the column fields then receive null.
    /// </summary>
    private IReadOnlyList<FabricLakehouseColumn>? _lakehouseColumns;
    private bool _loadingColumns;

    /// <summary>The mapping-table column per property id, for the source and target keys.</summary>
    private readonly Dictionary<string, string> _sourceColumns = new(StringComparer.Ordinal);
    /// <summary>
    /// Entries can hold empty or whitespace text after the user clears a field; Keys skips those,
    /// so they never become bindings.
    /// </summary>
    private readonly Dictionary<string, string> _targetColumns = new(StringComparer.Ordinal);

    /// <summary>
    /// Regular properties come first, then timeseries ones; this order fixes both the row order on
    /// screen and the binding order Save produces.
    /// </summary>
    private static IEnumerable<FabricProperty> Props(FabricEntityType e) => e.Properties.Concat(e.TimeseriesProperties);

    /// <summary>
    /// An unmapped property yields "", which shows as an empty field and counts as unmapped in
    /// Keys.
    /// </summary>
    private static string Col(Dictionary<string, string> map, string id) => map.TryGetValue(id, out var v) ? v : "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        // Method groups are passed as fragments, so each render reads the current _ctx, column
        // list and error.
        builder.AddAttribute(1, "DialogContent", (RenderFragment)BuildContent);
        builder.AddAttribute(2, "DialogActions", (RenderFragment)BuildActions);
        builder.CloseComponent();
        builder.AddMarkupContent(3, Styles);
    }

    private void BuildContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fabric-binding-form");

        AddCaption(builder, 2, "mb-1", b => b.AddContent(0, "Mapping table (OneLake lakehouse)"));

        builder.OpenComponent<OneLakeTablePicker>(3);
        builder.AddAttribute(4, "Value", _ctx.DataBindingTable);
        builder.AddAttribute(5, "ValueChanged", EventCallback.Factory.Create<FabricSourceTable>(this, OnTableChanged));
        builder.AddAttribute(6, "LakehouseChanged", EventCallback.Factory.Create<FabricLakehouse>(this, OnLakehouseChanged));
        builder.CloseComponent();

        // Only one hint shows: the progress bar while loading, else a column count when columns
        // arrived, else a prompt to type names once a table is picked.
        if (_loadingColumns)
        {
            builder.OpenComponent<MudProgressLinear>(7);
            builder.AddAttribute(8, "Indeterminate", true);
            builder.AddAttribute(9, "Class", "mt-1");
            builder.CloseComponent();
        }
        else if (_lakehouseColumns is { Count: > 0 } columns)
        {
            // With 12 columns loaded, the caption reads "12 columns from the lakehouse".
            var count = columns.Count;
            AddCaption(builder, 10, "fabric-binding-hint mt-1", b =>
            {
                b.AddContent(0, count);
                b.AddContent(1, " columns from the lakehouse");
            });
        }
        else if (!string.IsNullOrEmpty(_ctx.DataBindingTable.SourceTableName))
        {
            // Reached when a table is set but no columns are available: no lakehouse, a failed
            // load, or an empty list.
            AddCaption(builder, 11, "fabric-binding-hint mt-1", b => b.AddContent(0, "Type the column names"));
        }

        // The "s" and "t" prefixes keep row keys distinct when both sides share property ids, such
        // as a relationship from an entity type to itself.
        AddKeySection(builder, 12, Source, "source", "s", _sourceColumns);
        AddKeySection(builder, 13, Target, "target", "t", _targetColumns);

        if (_error != null)
        {
            // Copied into a local so the caption fragment renders the message as it is at this
            // render.
            var error = _error;
            AddCaption(builder, 14, "mt-2", b => b.AddContent(0, error), Color.Error);
        }

        builder.CloseElement();
    }

    private void AddKeySection(RenderTreeBuilder builder, int sequence, FabricEntityType entity, string role,
        string keyPrefix, Dictionary<string, string> columns)
    {
        // The region gives this section its own sequence numbers, so each loop pass can reuse 0 to
        // 15.
        builder.OpenRegion(sequence);

        AddCaption(builder, 0, "mt-3 mb-1", b =>
        {
            b.AddContent(0, "Columns identifying ");
            b.OpenElement(1, "b");
            b.AddContent(2, entity.Name);
            b.CloseElement();
            b.AddContent(3, $" ({role})");
        });

        // Every property of the entity gets a row; any row with a non-blank column becomes a key
        // binding on Save.
        foreach (var prop in Props(entity))
        {
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "fabric-binding-map-row");
            // Keying by property id keeps each row and its field tied to the same property across
            // re-renders.
            builder.SetKey(keyPrefix + prop.Id);

            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "fabric-binding-prop");
            builder.AddContent(5, prop.Name);
            builder.AddContent(6, " ");
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "fabric-binding-type");
            builder.AddContent(9, $"({prop.ValueType})");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenComponent<FabricColumnField>(10);
            builder.AddAttribute(11, "Value", Col(columns, prop.Id));
            // Edits go only into the dictionary, so _ctx's bindings stay unchanged until Save
            // rebuilds them, and Cancel discards them.
            builder.AddAttribute(12, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { columns[prop.Id] = v; }));
            builder.AddAttribute(13, "Columns", _lakehouseColumns);
            builder.AddAttribute(14, "Label", "Mapping-table column");
            builder.AddAttribute(15, "Class", "fabric-binding-col");
            builder.CloseComponent();

            builder.CloseElement();
        }

        builder.CloseRegion();
    }

    private void BuildActions(RenderTreeBuilder builder)
    {
        // Remove is offered only when editing an existing contextualization; a new one has nothing
        // to remove.
        if (Existing is not null)
            AddButton(builder, 0, "Remove binding", Remove, Variant.Text, Color.Error);
        AddButton(builder, 1, "Cancel", Cancel, Variant.Outlined);
        AddButton(builder, 2, "Save", Save, Variant.Filled, Color.Primary);
    }

    private static void AddCaption(RenderTreeBuilder builder, int sequence, string cssClass, RenderFragment content, Color? color = null)
    {
        // Wrapping in a region lets callers pass any sequence number without clashing with the
        // inner 0 to 4.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudText>(0);
        builder.AddAttribute(1, "Typo", Typo.caption);
        // With no color given, the attribute is left out and MudText keeps its default color.
        if (color is not null) builder.AddAttribute(2, "Color", color.Value);
        builder.AddAttribute(3, "Class", cssClass);
        builder.AddAttribute(4, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void AddButton(RenderTreeBuilder builder, int sequence, string text, Action onClick, Variant variant, Color? color = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudButton>(0);
        // Creating the callback with this as receiver makes the dialog re-render after the click,
        // so a validation error from Save shows up.
        builder.AddAttribute(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        if (color is not null) builder.AddAttribute(2, "Color", color.Value);
        builder.AddAttribute(3, "Variant", variant);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(b => b.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    protected override void OnInitialized()
    {
        // If the existing bindings list one property id twice, the later binding's column wins in
        // the dictionaries below.
        _ctx = Existing is null ? new FabricContextualization() : Clone(Existing);
        foreach (var b in _ctx.SourceKeyRefBindings) _sourceColumns[b.TargetPropertyId] = b.SourceColumnName;
        foreach (var b in _ctx.TargetKeyRefBindings) _targetColumns[b.TargetPropertyId] = b.SourceColumnName;
    }

    /// <summary>A lakehouse was picked; reload the column list for the mapping dropdowns.</summary>
    private async Task OnLakehouseChanged(FabricLakehouse? lakehouse)
    {
        _lakehouse = lakehouse;
        // A new lakehouse invalidates the current column list, so it is reloaded even if the table
        // did not change.
        await LoadColumnsAsync();
    }

    private async Task OnTableChanged(FabricSourceTable table)
    {
        // The table is stored before loading, because LoadColumnsAsync reads its schema and name.
        _ctx.DataBindingTable = table;
        await LoadColumnsAsync();
    }

    /// <summary>Best-effort column list for the mapping dropdowns — typing still works when this fails.</summary>
    private async Task LoadColumnsAsync()
    {
        // Cleared first so a previous table's columns never remain on offer; with no lakehouse or
        // no table name the load stops here.
        _lakehouseColumns = null;
        if (_lakehouse is null || string.IsNullOrEmpty(_ctx.DataBindingTable.SourceTableName)) return;
        // The event handler's await lets the dialog render with the progress bar; finally clears
        // it whether the call succeeds or throws.
        _loadingColumns = true;
        try
        {
            _lakehouseColumns = await LakehouseService.ListColumnsAsync(
                _lakehouse, _ctx.DataBindingTable.SourceSchema, _ctx.DataBindingTable.SourceTableName);
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("FabricContextualizationDialog", "Failed to load lakehouse columns", ex.ToString());
            // A failure only warns; the fields still accept typed column names, so Save does not
            // depend on this list.
            Notifications.Add($"Couldn't list columns — type them instead. {ex.Message}", Severity.Warning);
        }
        finally { _loadingColumns = false; }
    }

    private void Save()
    {
        // Bindings are rebuilt before the checks, so _ctx reflects the form even when validation
        // fails.
        _ctx.SourceKeyRefBindings = Keys(Source, _sourceColumns);
        _ctx.TargetKeyRefBindings = Keys(Target, _targetColumns);

        // The checks run in this order and only the first failing one is reported: table, then
        // source keys, then target keys.
        if (string.IsNullOrEmpty(_ctx.DataBindingTable.SourceTableName)) _error = "Pick the mapping table.";
        else if (_ctx.SourceKeyRefBindings.Count == 0) _error = $"Map at least one column that identifies {Source.Name}.";
        else if (_ctx.TargetKeyRefBindings.Count == 0) _error = $"Map at least one column that identifies {Target.Name}.";
        else MudDialog.Close(DialogResult.Ok(_ctx));
    }

    /// <summary>
    /// Given map {"p1": " Id ", "p2": "  "}, p2 is skipped as blank and p1 yields one binding with
    /// column "Id"; results follow Props order, not map order.
    /// </summary>
    private static List<FabricPropertyBinding> Keys(FabricEntityType entity, Dictionary<string, string> map) =>
        Props(entity)
            .Where(p => !string.IsNullOrWhiteSpace(Col(map, p.Id)))
            .Select(p => new FabricPropertyBinding { SourceColumnName = Col(map, p.Id).Trim(), TargetPropertyId = p.Id })
            .ToList();

    /// <summary>
    /// The sentinel travels as an Ok result, so callers tell Remove from Save by the result's type
    /// or value.
    /// </summary>
    private void Remove() => MudDialog.Close(DialogResult.Ok(RemoveResult));
    private void Cancel() => MudDialog.Cancel();

    /// <summary>
    /// A JSON round trip makes a deep copy of whatever System.Text.Json serializes, so nested
    /// tables and binding lists are not shared with Existing.
    /// </summary>
    private static FabricContextualization Clone(FabricContextualization ctx) =>
        System.Text.Json.JsonSerializer.Deserialize<FabricContextualization>(System.Text.Json.JsonSerializer.Serialize(ctx))!;
}
