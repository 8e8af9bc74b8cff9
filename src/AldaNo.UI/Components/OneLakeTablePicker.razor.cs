/*
 * A cascading workspace, lakehouse and table picker that binds a FabricSourceTable two-way. On
 * initialization it parses the incoming ids, loads workspaces, then lakehouses and tables for
 * whichever levels are already set, and reports the resolved lakehouse. Picking a level clears
 * every level below it, reloads the next list and emits a fresh FabricSourceTable through
 * ValueChanged. A failed load is logged, shown as an error notification and leaves its list empty
 * or unchanged.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Models.FabricOntology;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components;

public partial class OneLakeTablePicker : ComponentBase
{
    [Parameter]
    public FabricSourceTable Value { get; set; } = new();

    [Parameter]
    public EventCallback<FabricSourceTable> ValueChanged { get; set; }

    /// <summary>
    /// Fires when the selected Lakehouse changes. The full FabricLakehouse object
    /// is passed, or null when no lakehouse is selected.
    /// </summary>
    [Parameter]
    public EventCallback<FabricLakehouse> LakehouseChanged { get; set; }

    [Inject] private NotificationService Notifications { get; set; } = default!;
    [Inject] private DebugLogService DebugLogService { get; set; } = default!;
    [Inject] private IFabricLakehouseService LakehouseService { get; set; } = default!;
    [Inject] private IDeploymentService DeploymentService { get; set; } = default!;

    private List<DeploymentWorkspace> _workspaces = new();
    private IReadOnlyList<FabricLakehouse> _lakehouses = Array.Empty<FabricLakehouse>();
    private IReadOnlyList<FabricLakehouseTable> _tables = Array.Empty<FabricLakehouseTable>();

    /// <summary>
    /// Ids are held as Guid? so a missing or unparseable id from Value simply means that level is
    /// unselected.
    /// </summary>
    private Guid? _workspaceId;
    private Guid? _lakehouseId;
    private string? _table;

    private bool _loadingWorkspaces;
    private bool _loadingLakehouses;
    private bool _loadingTables;

    /// <summary>
    /// Null until the lakehouse list is loaded, or when the id is not among the loaded lakehouses.
    /// </summary>
    private FabricLakehouse? SelectedLakehouse =>
        _lakehouses.FirstOrDefault(l => l.Id == _lakehouseId);

    protected override async Task OnInitializedAsync()
    {
        // A null or non-GUID string such as "abc" parses to null, so that level and the levels
        // below it are not loaded.
        _workspaceId = Guid.TryParse(Value.WorkspaceId, out var w) ? w : null;
        _lakehouseId = Guid.TryParse(Value.ItemId, out var l) ? l : null;
        _table = Value.SourceTableName;

        await LoadWorkspacesAsync();

        // Order matters: lakehouses need a workspace id, and tables need both ids.
        if (_workspaceId is not null)
            await LoadLakehousesAsync();

        // If the workspace id was invalid but the lakehouse id parsed, LoadTablesAsync returns
        // early through its own guard.
        if (_lakehouseId is not null)
            await LoadTablesAsync();

        // Initial state -- surface the resolved lakehouse to the parent.
        await LakehouseChanged.InvokeAsync(SelectedLakehouse);
    }

    private async Task LoadWorkspacesAsync()
    {
        _loadingWorkspaces = true;
        try
        {
            var all = await DeploymentService.GetWorkspacesAsync();
            // On failure _workspaces keeps whatever it held before, unlike the lakehouse and table
            // lists, which are reset.
            _workspaces = all.OrderBy(w => w.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("OneLakeTablePicker", "Failed to list workspaces", ex.ToString());
            Notifications.Add($"Couldn't list workspaces: {ex.Message}", Severity.Error);
        }
        finally { _loadingWorkspaces = false; }
    }

    private async Task LoadLakehousesAsync()
    {
        if (_workspaceId is not Guid wsId) return;
        _loadingLakehouses = true;
        try
        {
            _lakehouses = await LakehouseService.ListLakehousesAsync(wsId);
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("OneLakeTablePicker", "Failed to list lakehouses", ex.ToString());
            Notifications.Add($"Couldn't list lakehouses: {ex.Message}", Severity.Error);
            // Reset so a list from a previous workspace is not left selectable.
            _lakehouses = Array.Empty<FabricLakehouse>();
        }
        finally { _loadingLakehouses = false; }
    }

    private async Task LoadTablesAsync()
    {
        if (_workspaceId is not Guid wsId || _lakehouseId is not Guid lhId) return;
        _loadingTables = true;
        try
        {
            _tables = await LakehouseService.ListTablesAsync(wsId, lhId);
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("OneLakeTablePicker", "Failed to list lakehouse tables", ex.ToString());
            Notifications.Add($"Couldn't list tables: {ex.Message}", Severity.Error);
            _tables = Array.Empty<FabricLakehouseTable>();
        }
        finally { _loadingTables = false; }
    }

    private async Task OnWorkspaceChanged(Guid? id)
    {
        _workspaceId = id;
        // Lower selections belong to the old workspace, so they are cleared before reloading to
        // keep the emitted value consistent.
        _lakehouseId = null;
        _table = null;
        _lakehouses = Array.Empty<FabricLakehouse>();
        _tables = Array.Empty<FabricLakehouseTable>();

        await LoadLakehousesAsync();
        // No lakehouse can be selected yet, so the parent is told null.
        await LakehouseChanged.InvokeAsync(null);
        await EmitAsync();
    }

    private async Task OnLakehouseChanged(Guid? id)
    {
        _lakehouseId = id;
        _table = null;
        _tables = Array.Empty<FabricLakehouseTable>();

        await LoadTablesAsync();
        // SelectedLakehouse resolves against the current _lakehouses list, so it is null if that
        // list failed to load.
        await LakehouseChanged.InvokeAsync(SelectedLakehouse);
        await EmitAsync();
    }

    private async Task OnTableChanged(string? table)
    {
        _table = table;
        await EmitAsync();
    }

    private Task EmitAsync()
    {
        // A new object is emitted each time rather than mutating Value; the schema follows the
        // selected lakehouse's DefaultSchema and is null when none is resolved.
        return ValueChanged.InvokeAsync(new FabricSourceTable
        {
            SourceType = "LakehouseTable",
            WorkspaceId = _workspaceId?.ToString(),
            ItemId = _lakehouseId?.ToString(),
            SourceTableName = _table,
            SourceSchema = SelectedLakehouse?.DefaultSchema
        });
    }
}
