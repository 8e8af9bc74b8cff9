/*
 * Loads the workspace list once on initialisation, sorted by name, then fetches ontology items
 * each time a workspace is chosen. Choosing a workspace first clears the previous item selection
 * and list, so an item from another workspace can never be confirmed. Confirm closes the dialog
 * with a Choice only when both ids are set and the item is in the current list. Load failures are
 * logged, shown as error notifications and leave the list empty, while the loading flags bracket
 * each fetch.
 */
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Services;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using FabricOntologyItem = AldaNo.Core.Services.Interfaces.FabricOntologyItem;

namespace AldaNo.UI.Components.Dialogs;

/// <summary>
/// Picks a Fabric workspace and one of its ontology items.
/// Result: the chosen Fabric workspace ID + the chosen ontology item.
/// </summary>
public partial class PickFabricOntologyDialog
{
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
    [Inject] private NotificationService Notifications { get; set; } = default!;
    [Inject] private DebugLogService DebugLogService { get; set; } = default!;
    [Inject] private IFabricOntologyService FabricOntologies { get; set; } = default!;
    [Inject] private IDeploymentService DeploymentService { get; set; } = default!;

    /// <summary>The chosen workspace + ontology item.</summary>
    public sealed record Choice(Guid WorkspaceId, FabricOntologyItem Item);

    private List<DeploymentWorkspace> _workspaces = new();
    private IReadOnlyList<FabricOntologyItem> _ontologies = Array.Empty<FabricOntologyItem>();
    private Guid? _workspaceId, _itemId;
    private bool _loadingWorkspaces, _loadingOntologies;

    protected override async Task OnInitializedAsync()
    {
        _loadingWorkspaces = true;
        try
        {
            // Sort workspaces by name, case-insensitively.
            var workspaces = await DeploymentService.GetWorkspacesAsync();
            // Ignoring case puts "alpha" before "Beta", where an ordinal sort would put uppercase
            // first.
            _workspaces = workspaces.OrderBy(w => w.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("PickFabricOntologyDialog", "Failed to list workspaces", ex.ToString());
            Notifications.Add($"Couldn't list workspaces: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Cleared in finally so the loading state ends even when listing throws.
            _loadingWorkspaces = false;
        }
    }

    private async Task OnWorkspaceChanged(Guid? id)
    {
        _workspaceId = id;
        // Reset before the await so the old item cannot be confirmed while the new list loads.
        _itemId = null;
        _ontologies = Array.Empty<FabricOntologyItem>();
        // A cleared selection (null) stops here with an empty list and no fetch.
        if (id is not { } wsId) return;

        _loadingOntologies = true;
        try { _ontologies = await FabricOntologies.ListAsync(wsId); }
        catch (Exception ex)
        {
            DebugLogService.LogError("PickFabricOntologyDialog", "Failed to list ontologies", ex.ToString());
            Notifications.Add($"Couldn't list ontologies: {ex.Message}", Severity.Error);
        }
        finally
        {
            _loadingOntologies = false;
        }
    }

    private void Cancel() => MudDialog?.Cancel();

    private void Confirm()
    {
        // Both ids must be set, otherwise nothing happens and the dialog stays open.
        if (_workspaceId is not { } wsId || _itemId is not { } itemId) return;
        var item = _ontologies.FirstOrDefault(o => o.Id == itemId);
        // An id missing from the current list also leaves the dialog open.
        if (item is null) return;
        MudDialog?.Close(DialogResult.Ok(new Choice(wsId, item)));
    }
}
