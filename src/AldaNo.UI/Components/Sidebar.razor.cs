using Microsoft.AspNetCore.Components;
using AldaNo.Core.Models;
using AldaNo.Core.Services;

namespace AldaNo.UI.Components;

/// <summary>
/// The side pane of the active activity: in the Editor the project's model files above the
/// active model's object tree, in Git the Source Control panel, in DAX Query the model pane, in
/// Profiler the Activity Monitor pane.
/// </summary>
public partial class Sidebar : ComponentBase
{
    [Inject] private ModelSessionService SessionService { get; set; } = null!;

    [Parameter] public ActivityType ActiveActivity { get; set; }

    /// <summary>Forwarded to the model tree's Preview Data action; the parameter is the table name.</summary>
    [Parameter] public EventCallback<string> OnPreviewTable { get; set; }
}
