using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.UI.Components.Dialogs;

/// <summary>
/// Picks the Fabric workspace a shared ontology will be published to.
/// Returns the chosen workspace id.
/// </summary>
public partial class PickFabricWorkspaceDialog
{
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }

    /// <summary>Workspaces to choose from.</summary>
    [Parameter] public IReadOnlyList<DeploymentWorkspace> Workspaces { get; set; } = Array.Empty<DeploymentWorkspace>();

    /// <summary>Pre-selected workspace.</summary>
    [Parameter] public Guid? Selected { get; set; }

    private Guid? _selected;

    /// <summary>
    /// "Update" only when the user keeps the pre-selected workspace; any other choice, or no
    /// pre-selection, creates a new item.
    /// </summary>
    private string HelpText => Selected is { } s && _selected == s
        ? "Updates the ontology item already published to this workspace."
        : "Creates a new ontology item in this workspace.";

    protected override void OnInitialized()
    {
        // With no pre-selection, a single workspace is chosen for the user; with zero or several,
        // Publish stays disabled until one is picked.
        _selected = Selected ?? (Workspaces.Count == 1 ? Workspaces[0].Id : null);
    }

    private void Cancel() => MudDialog?.Cancel();

    private void Confirm()
    {
        if (_selected is { } id)
            MudDialog?.Close(DialogResult.Ok(id));
    }
}
