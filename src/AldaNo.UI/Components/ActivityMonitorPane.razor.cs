using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components;

/// <summary>
/// The Activity Monitor pane of the Profiler activity, which the profiler's empty state points to:
/// connect to the active model's working server, then start and stop the capture that
/// <see cref="ProfilerPanel"/> lists.
/// </summary>
public partial class ActivityMonitorPane : ComponentBase, IDisposable
{
    [Inject] private IProfilerService Profiler { get; set; } = null!;
    [Inject] private ModelSessionService SessionService { get; set; } = null!;
    [Inject] private NotificationService Notifications { get; set; } = null!;

    private ProcessWorkspaceConfig? Server => SessionService.ActiveModel?.ProcessWorkspace;

    protected override void OnInitialized() => Profiler.StateChanged += OnStateChanged;

    private void OnStateChanged() => InvokeAsync(StateHasChanged);

    private Task ConnectAsync() => RunAsync("connect", () => Profiler.ConnectAsync(Server!));

    private Task StartAsync() => RunAsync("start the capture", () => Profiler.StartCaptureAsync(new ProfilerEventFilter()));

    private async Task RunAsync(string what, Func<Task> call)
    {
        try { await call(); }
        catch (Exception ex) { Notifications.Add($"Couldn't {what}: {ex.Message}", Severity.Error); }
    }

    public void Dispose() => Profiler.StateChanged -= OnStateChanged;
}
