/*
 * Edits a copy of an entity type's data binding in a hand-built Blazor dialog. The user picks a
 * OneLake table, can mark the binding as time series with a timestamp column, and maps a source
 * column to each of the entity's properties. Typed column names are kept in `_columns`, which is
 * seeded from the existing binding. They are only turned back into `PropertyBindings` when Save
 * runs. Picking a table or lakehouse reloads the column list shared by every column field. Save
 * validates the copy and closes the dialog with it as the result.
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

public class FabricDataBindingDialog : ComponentBase
{
    /// <summary>
    /// Emitted as raw markup right after the dialog in BuildRenderTree. The class names here match
    /// the ones assigned in BuildDialogContent.
    /// </summary>
    private const string Styles = @"<style>
    .fabric-binding-form { min-width: 520px; padding: 4px 0; }
    .fabric-binding-columns-header { display: flex; align-items: baseline; justify-content: space-between; gap: 8px; }
    .fabric-binding-hint { opacity: 0.7; }
    .fabric-binding-map-row { display: flex; align-items: center; gap: 8px; }
    .fabric-binding-prop { flex: 0 0 200px; font-size: 0.85rem; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; }
    .fabric-binding-type { opacity: 0.6; font-size: 0.75rem; }
    .fabric-binding-col { flex: 1 1 auto; }
</style>";

    [Inject] private NotificationService Notifications { get; set; } = null!;

    [Inject] private DebugLogService DebugLogService { get; set; } = null!;

    [Inject] private IFabricLakehouseService LakehouseService { get; set; } = null!;

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter] public FabricEntityType Entity { get; set; } = new();

    /// <summary>
    /// Null means a new binding is being created. Otherwise OnInitialized clones it, so this
    /// instance itself is never edited.
    /// </summary>
    [Parameter] public FabricDataBinding? Existing { get; set; }

    /// <summary>
    /// The working copy that every handler mutates. Save returns this same object as the dialog
    /// result.
    /// </summary>
    private FabricDataBinding _binding = new();

    // Editable column text keyed by target property id, so the entered values live in one place
    // rather than being pulled out of the bindings on every render.
    private readonly Dictionary<string, string> _columns = new(StringComparer.Ordinal);

    /// <summary>
    /// Set only by Save when validation fails, and rendered in error colour below the mapping rows.
    /// </summary>
    private string? _error;

    // Column list for the selected table's lakehouse — loaded once the table is picked rather than on
    // every render. Null while loading or when the fetch failed, in which case the column fields fall
    // back to plain text entry.
    private FabricLakehouse? _lakehouse;
    private IReadOnlyList<FabricLakehouseColumn>? _lakehouseColumns;
    /// <summary>
    /// True only while LoadColumnsAsync awaits the service. It drives both the loading hint and the
    /// progress bar.
    /// </summary>
    private bool _loadingColumns;

    /// <summary>
    /// Regular properties come first, then time-series ones. This order fixes both the row order
    /// and the order of the saved PropertyBindings.
    /// </summary>
    private IEnumerable<FabricProperty> AllProperties => Entity.Properties.Concat(Entity.TimeseriesProperties);

    /// <summary>
    /// Exact string match against the two values SetTimeSeries writes.
    /// </summary>
    private bool IsTimeSeries => _binding.DataBindingConfiguration.DataBindingType == "TimeSeries";

    private bool HasTable => !string.IsNullOrEmpty(_binding.DataBindingConfiguration.SourceTableProperties.SourceTableName);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "DialogContent", (RenderFragment)BuildDialogContent);
        builder.AddComponentParameter(2, "DialogActions", (RenderFragment)BuildDialogActions);
        builder.CloseComponent();
        builder.AddMarkupContent(3, Styles);
    }

    private void BuildDialogContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fabric-binding-form");

        builder.OpenComponent<MudText>(2);
        builder.AddComponentParameter(3, "Typo", Typo.caption);
        builder.AddComponentParameter(4, "Class", "mb-1");
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Source table (OneLake)")));
        builder.CloseComponent();

        builder.OpenComponent<OneLakeTablePicker>(6);
        builder.AddComponentParameter(7, "Value", _binding.DataBindingConfiguration.SourceTableProperties);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<FabricSourceTable>(this, OnTableChanged));
        builder.AddComponentParameter(9, "LakehouseChanged", EventCallback.Factory.Create<FabricLakehouse>(this, OnLakehouseChanged));
        builder.CloseComponent();

        builder.OpenComponent<MudCheckBox<bool>>(10);
        builder.AddComponentParameter(11, "Value", IsTimeSeries);
        builder.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool on) => SetTimeSeries(on)));
        builder.AddComponentParameter(13, "Label", "Time series (event / telemetry table)");
        builder.AddComponentParameter(14, "Dense", true);
        builder.AddComponentParameter(15, "Class", "mt-2");
        builder.CloseComponent();

        // The timestamp field exists only in time-series mode. It gets the same column list as the
        // property rows.
        if (IsTimeSeries)
        {
            builder.OpenComponent<FabricColumnField>(16);
            builder.AddComponentParameter(17, "Value", _binding.DataBindingConfiguration.TimestampColumnName ?? "");
            builder.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) => { _binding.DataBindingConfiguration.TimestampColumnName = v; }));
            builder.AddComponentParameter(19, "Columns", _lakehouseColumns);
            builder.AddComponentParameter(20, "Label", "Timestamp column");
            builder.CloseComponent();
        }

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "fabric-binding-columns-header mt-3 mb-1");
        builder.OpenComponent<MudText>(23);
        builder.AddComponentParameter(24, "Typo", Typo.caption);
        builder.AddComponentParameter(25, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Map columns to properties (leave blank to skip)")));
        builder.CloseComponent();
        // Hint precedence runs loading, then a non-empty column list, then a chosen table with no
        // columns. With no table picked, no hint is shown.
        if (_loadingColumns)
        {
            BuildHint(builder, 26, b => b.AddContent(0, "Loading columns…"));
        }
        else if (_lakehouseColumns is { Count: > 0 })
        {
            // With 12 columns loaded, the hint reads "12 columns from the lakehouse".
            BuildHint(builder, 27, b =>
            {
                b.AddContent(0, _lakehouseColumns.Count);
                b.AddContent(1, " columns from the lakehouse");
            });
        }
        else if (HasTable)
        {
            BuildHint(builder, 28, b => b.AddContent(0, "Type the column names"));
        }
        builder.CloseElement();

        if (_loadingColumns)
        {
            builder.OpenComponent<MudProgressLinear>(29);
            builder.AddComponentParameter(30, "Indeterminate", true);
            builder.AddComponentParameter(31, "Class", "mb-1");
            builder.CloseComponent();
        }

        // SetKey on prop.Id lets Blazor match each row to its property across renders. Two
        // properties sharing an id would give sibling rows the same key.
        foreach (var prop in AllProperties)
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "fabric-binding-map-row");
            builder.SetKey(prop.Id);

            builder.OpenElement(34, "span");
            builder.AddAttribute(35, "class", "fabric-binding-prop");
            builder.AddContent(36, prop.Name);
            builder.AddContent(37, " ");
            builder.OpenElement(38, "span");
            builder.AddAttribute(39, "class", "fabric-binding-type");
            builder.AddContent(40, "(");
            builder.AddContent(41, prop.ValueType);
            builder.AddContent(42, ")");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenComponent<FabricColumnField>(43);
            builder.AddComponentParameter(44, "Value", ColumnFor(prop.Id));
            // Writes only to `_columns`. The binding's PropertyBindings list is not touched until
            // Save rebuilds it.
            builder.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) => { _columns[prop.Id] = v; }));
            builder.AddComponentParameter(46, "Columns", _lakehouseColumns);
            builder.AddComponentParameter(47, "Label", "Source column");
            builder.AddComponentParameter(48, "Class", "fabric-binding-col");
            builder.CloseComponent();

            builder.CloseElement();
        }

        if (_error is not null)
        {
            builder.OpenComponent<MudText>(49);
            builder.AddComponentParameter(50, "Typo", Typo.caption);
            builder.AddComponentParameter(51, "Color", Color.Error);
            builder.AddComponentParameter(52, "Class", "mt-2");
            builder.AddComponentParameter(53, "ChildContent", (RenderFragment)(b => b.AddContent(0, _error)));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    private static void BuildHint(RenderTreeBuilder builder, int sequence, RenderFragment content)
    {
        // The region gives the hint its own sequence space, so its internal 0–3 numbers do not
        // clash with the caller's. Callers pass 26, 27 or 28 to tell the three branches apart.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.caption);
        builder.AddComponentParameter(2, "Class", "fabric-binding-hint");
        builder.AddComponentParameter(3, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void BuildDialogActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddComponentParameter(2, "Variant", Variant.Outlined);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Cancel")));
        builder.CloseComponent();

        // Plain space so the two buttons do not touch.
        builder.AddMarkupContent(4, " ");

        builder.OpenComponent<MudButton>(5);
        builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.AddComponentParameter(7, "Color", Color.Primary);
        builder.AddComponentParameter(8, "Variant", Variant.Filled);
        builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Save")));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // Cloning means Cancel leaves Existing exactly as it was passed in.
        _binding = Existing is null ? new FabricDataBinding() : Clone(Existing);
        // If the existing binding maps the same property twice, the later entry wins.
        foreach (var b in _binding.DataBindingConfiguration.PropertyBindings)
            _columns[b.TargetPropertyId] = b.SourceColumnName;
    }

    /// <summary>
    /// Unmapped properties read as an empty string, which Save treats as "skip".
    /// </summary>
    private string ColumnFor(string propertyId) => _columns.TryGetValue(propertyId, out var col) ? col : "";

    // A different lakehouse means a different column set — reload columns against the new lakehouse.
    private async Task OnLakehouseChanged(FabricLakehouse lakehouse)
    {
        // Only the lakehouse is stored here. The reload still needs a table name already set on
        // the binding.
        _lakehouse = lakehouse;
        await LoadColumnsAsync();
    }

    private async Task OnTableChanged(FabricSourceTable table)
    {
        // The table is stored before reloading because LoadColumnsAsync reads it back from the
        // binding, not from this argument.
        _binding.DataBindingConfiguration.SourceTableProperties = table;
        await LoadColumnsAsync();
    }

    // Pulls the column list for the selected table. Failure is non-fatal: the dialog falls back to
    // typing names by hand.
    private async Task LoadColumnsAsync()
    {
        // Cleared first so columns from a previous table are never offered for a new one. When the
        // lakehouse is unknown or the table name is empty, the method returns with the list still
        // null, and the fields accept typed names.
        _lakehouseColumns = null;
        var table = _binding.DataBindingConfiguration.SourceTableProperties;
        if (_lakehouse is null || string.IsNullOrEmpty(table.SourceTableName)) return;

        // Set before the await, so the render Blazor performs while an async event handler is
        // pending shows the loading state.
        _loadingColumns = true;
        try
        {
            _lakehouseColumns = await LakehouseService.ListColumnsAsync(
                _lakehouse, table.SourceSchema, table.SourceTableName);
        }
        catch (Exception ex)
        {
            // The full exception goes to the debug log and the user gets a short warning.
            // `_lakehouseColumns` stays null, so the column fields fall back to free text.
            DebugLogService.LogError("FabricDataBindingDialog", "Failed to load lakehouse columns", ex.ToString());
            Notifications.Add("Couldn't list columns — type them instead. " + ex.Message, Severity.Warning);
        }
        finally
        {
            // In finally so the spinner clears whether the fetch succeeded or threw.
            _loadingColumns = false;
        }
    }

    private void SetTimeSeries(bool on)
    {
        _binding.DataBindingConfiguration.DataBindingType = on ? "TimeSeries" : "NonTimeSeries";
        // Turning time series off drops the timestamp, so a hidden value is not saved with a
        // NonTimeSeries binding.
        if (!on) _binding.DataBindingConfiguration.TimestampColumnName = null;
    }

    private void Save()
    {
        var config = _binding.DataBindingConfiguration;
        // Rebuilds the list from `_columns` in AllProperties order, skipping blank or whitespace
        // entries and trimming the rest. For example, "  Temp " is saved as "Temp" and "   " is
        // skipped. Ids in `_columns` that no longer belong to the entity are dropped. This runs
        // before validation, so the working copy is updated even when Save then refuses.
        config.PropertyBindings = AllProperties
            .Where(p => !string.IsNullOrWhiteSpace(ColumnFor(p.Id)))
            .Select(p => new FabricPropertyBinding { TargetPropertyId = p.Id, SourceColumnName = ColumnFor(p.Id).Trim() })
            .ToList();

        // Checks run in a fixed order: table first, then at least one mapping, then the timestamp.
        // Only the first failure is reported.
        if (!HasTable) { _error = "Pick a lakehouse table."; return; }
        if (config.PropertyBindings.Count == 0) { _error = "Map at least one column to a property."; return; }
        if (IsTimeSeries && string.IsNullOrWhiteSpace(config.TimestampColumnName)) { _error = "A time-series binding needs a timestamp column."; return; }

        // The result data is the edited copy, not Existing.
        MudDialog.Close(DialogResult.Ok(_binding));
    }

    private void Cancel() => MudDialog.Cancel();

    // Round-trip through the wire shape so editing a copy can never mutate the item's live binding.
    private static FabricDataBinding Clone(FabricDataBinding binding) =>
        JsonSerializer.Deserialize<FabricDataBinding>(JsonSerializer.Serialize(binding))!;
}
