using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Models;
using AldaNo.Core.Services;

namespace AldaNo.UI.Components;

/// <summary>
/// The strip of activity buttons at the left edge of the workspace. A click opens that activity
/// through <see cref="UIStateService.ShowActivity"/>; Settings sits alone at the bottom.
/// </summary>
public partial class ActivityBar : ComponentBase, IDisposable
{
    [Inject] private UIStateService UIState { get; set; } = null!;

    /// <summary>
    /// The activities MainLayout renders a view for, in bar order.
    /// </summary>
    private static readonly (ActivityType Activity, string Icon, string Title)[] Activities =
    [
        (ActivityType.Editor, Icons.Material.Outlined.Schema, "Models"),
        (ActivityType.Git, Icons.Material.Outlined.AccountTree, "Source Control"),
        (ActivityType.DaxQuery, Icons.Material.Outlined.ManageSearch, "DAX Query"),
        (ActivityType.Ontology, Icons.Material.Outlined.Hub, "Ontology"),
        (ActivityType.Profiler, Icons.Material.Outlined.Speed, "Profiler"),
        (ActivityType.Settings, Icons.Material.Outlined.Settings, "Settings"),
    ];

    protected override void OnInitialized() => UIState.StateChanged += OnStateChanged;

    private void OnStateChanged() => InvokeAsync(StateHasChanged);

    public void Dispose() => UIState.StateChanged -= OnStateChanged;
}
