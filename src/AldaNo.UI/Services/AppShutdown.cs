using Microsoft.Extensions.DependencyInjection;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.UI.Services;

/// <summary>
/// Releases long-lived background services (git auto-fetch, autosave, profiler session, working-model
/// auto-deploy) before the process exits. Each release is isolated so one failure can't block the rest.
/// </summary>
public static class AppShutdown
{
    /// <summary>Release every background service, then end the process.</summary>
    public static void ReleaseAndExit(IServiceProvider services)
    {
        // Release must finish first, because Environment.Exit does not return and nothing placed
        // after it would run.
        Release(services);
        Environment.Exit(0);
    }

    /// <summary>
    /// Writes the active project's live state and the session, the same snapshot an orderly quit
    /// takes, so a restart reopens what was open.
    /// </summary>
    public static async Task SaveSessionStateAsync(IServiceProvider services)
    {
        var projects = services.GetRequiredService<ProjectService>();
        var models = services.GetRequiredService<ModelSessionService>();
        if (projects.ActiveProject is not null)
        {
            projects.CaptureCurrentState(projects.ActiveProject);
            await projects.SaveProjectAsync(projects.ActiveProject);
        }
        await services.GetRequiredService<SessionService>().SaveSessionAsync(models.OpenModels,
            models.ActiveModel?.FilePath, services.GetRequiredService<UIStateService>().ManualGitRepoPath);
    }

    /// <summary>Release every background service that was resolved from <paramref name="services"/>.</summary>
    public static void Release(IServiceProvider? services)
    {
        // A null provider means nothing was resolved, so there is nothing to release.
        if (services is null) return;

        // The logger is resolved through Try, so a failure to resolve it leaves log null instead
        // of skipping every release.
        var log = Try(() => services.GetService<DebugLogService>());
        Release(log, "git auto-fetch", () => services.GetService<GitAutoFetchService>()?.Stop());
        Release(log, "autosave", () => services.GetService<ModelEditPersistence>()?.StopAutoSave());
        Release(log, "profiler", () => services.GetService<IProfilerService>()?.Disconnect());
        Release(log, "working-model auto-deploy", () => services.GetService<WorkingModelAutoDeployService>()?.Dispose());
    }

    /// <summary>
    /// Each release gets its own try, so a throwing service is logged and the remaining ones still
    /// run.
    /// </summary>
    private static void Release(DebugLogService? log, string what, Action release)
    {
        try
        {
            release();
        }
        catch (Exception ex)
        {
            try
            {
                log?.LogWarning("Shutdown", "Couldn't release " + what + " on exit: " + ex.Message, (string?)null);
            }
            catch
            {
                // Logging must never stop the shutdown.
            }
        }
    }

    private static T? Try<T>(Func<T> get)
    {
        try { return get(); }
        catch { return default; }
    }
}
