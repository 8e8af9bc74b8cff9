using System;
using System.Threading.Tasks;
using Photino.Blazor;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AldaNo.UI.Services;
using AldaNo.UI.Extensions;
using AldaNo.Core.Connectors.KeyStorage;
using AldaNo.App.Services;
using AldaNo.Core.Services;

class Program
{
    /// <summary>
    /// Startup order matters: installer hooks run before anything else, GDK_BACKEND is set before
    /// the window is built, and crash and close handlers are registered before Run, which blocks
    /// until the window closes.
    /// </summary>
    static void Main(string[] args)
    {
        // If launched by Velopack during a post-install or post-uninstall hook, handle the hook and exit.
        Velopack.VelopackApp.Build().Run();

        // Work around the fractional-scale rendering problem on Linux/Wayland: force
        // X11/XWayland unless the user has explicitly chosen a GDK backend.
        if (OperatingSystem.IsLinux()
            && string.Equals(Environment.GetEnvironmentVariable("XDG_SESSION_TYPE"), "wayland", StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("GDK_BACKEND")))
        {
            // Only set when GDK_BACKEND is empty or whitespace, so a value the user chose is never
            // overridden.
            Environment.SetEnvironmentVariable("GDK_BACKEND", "x11");
        }

        var appBuilder = PhotinoBlazorAppBuilder.CreateDefault(args);
        appBuilder.Services.AddAldaNoServices();
        appBuilder.Services.AddLogging(logging =>
        {
            logging.AddConsole();
            logging.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Information);
        });

        // Key store backed by the OS secret service.
        appBuilder.Services.AddSingleton<IInstallKeyStore>(sp =>
            new SecretServiceKeyStore(sp.GetRequiredService<AldaNo.Core.Services.DebugLogService>(), "credential-store-key", null));

        appBuilder.Services.AddSingleton<NativeDialogService>();
        // Both registrations resolve to one instance, so the window given to Initialize is the one
        // that interface consumers see.
        appBuilder.Services.AddSingleton<INativeDialogService>(sp => sp.GetRequiredService<NativeDialogService>());
        appBuilder.Services.AddSingleton<INativeAppService, PhotinoNativeAppService>();

        appBuilder.RootComponents.Add<AldaNo.UI.App>("app");

        // Platform-appropriate application/window icon.
        var iconName = OperatingSystem.IsLinux() ? "aldano-icon-linux.png" : "aldano-icon.png";
        var iconPath = System.IO.Path.Combine(AppContext.BaseDirectory, "wwwroot", "icons", iconName);

        // On Linux, create a small per-user .desktop entry so the desktop shell can match
        // the window to the application icon.
        if (OperatingSystem.IsLinux() && System.IO.File.Exists(iconPath))
        {
            // Runs before Build and is best-effort; a missing icon file skips it entirely.
            EnsureLinuxDesktopEntry(iconPath);
        }

        var app = appBuilder.Build();

        // Enable the in-memory debug log buffer as early as possible so startup logs
        // are captured. Detailed logging is gated on the persisted user preference.
        var debugLog = app.Services.GetRequiredService<DebugLogService>();
        // Set right after Build so later startup steps are captured; only the detailed level
        // depends on the saved setting.
        debugLog.IsEnabled = true;
        debugLog.DetailedLogging = app.Services.GetRequiredService<AldaNo.Core.Services.Interfaces.ISettingsService>()
            .Settings.DetailedLoggingEnabled;

        TelemetryStartup.SendStartupBeacon(app.Services);

        // Initialize native dialog service with Photino window
        var dialogService = app.Services.GetRequiredService<NativeDialogService>();
        // Until this runs, every picker returns null instead of opening a dialog.
        dialogService.Initialize(app.MainWindow);

        // Authenticate through the window-aware web UI and use its redirect URI.
        var webUi = new PhotinoAuthWebUi(app.MainWindow, app.Services.GetRequiredService<DebugLogService>());
        // The cast assumes the registered IAuthService is the concrete AuthService; any other
        // implementation throws here.
        var authService = (AuthService)app.Services.GetRequiredService<AldaNo.Core.Services.Interfaces.IAuthService>();
        authService.SetRedirectUri(webUi.RedirectUri);
        authService.CustomWebUi = webUi;

        // Flush pending project/session writes before the process dies. Normally the
        // debounced/immediate saves keep files current, but an edit made after the last
        // save (e.g. toggling a selection just before exit) would otherwise be lost.
        var sessionService = app.Services.GetRequiredService<AldaNo.Core.Services.SessionService>();
        var modelSessionService = app.Services.GetRequiredService<AldaNo.Core.Services.ModelSessionService>();
        var projectService = app.Services.GetRequiredService<AldaNo.Core.Services.ProjectService>();
        app.MainWindow.RegisterWindowClosingHandler((_, _) =>
        {
            try
            {
                var uiState = app.Services.GetRequiredService<AldaNo.Core.Services.UIStateService>();
                // Bounded wait: exit must never hang on a save.
                var done = Task.Run(async () =>
                {
                    if (projectService.ActiveProject is not null)
                    {
                        // Captures the live UI state into the project first, so the save writes
                        // the latest edits and not the last snapshot.
                        projectService.CaptureCurrentState(projectService.ActiveProject);
                        await projectService.SaveProjectAsync(projectService.ActiveProject);
                    }
                    // The session is saved even with no active project, so the open models and the
                    // active model path still persist.
                    await sessionService.SaveSessionAsync(modelSessionService.OpenModels, modelSessionService.ActiveModel?.FilePath, uiState.ManualGitRepoPath);
                }).Wait(TimeSpan.FromSeconds(5));
                // On timeout the save task keeps running in the background and may be cut off by
                // the exit below.
                if (!done)
                {
                    debugLog.LogWarning("Shutdown", "Project/session save on close timed out (5s) — closing anyway");
                }

                // Persist any buffered telemetry before the process dies; a hung sink
                // must not block exit.
                if (!TelemetryStartup.FlushOnCloseAsync(app.Services).Wait(TimeSpan.FromSeconds(2)))
                {
                    debugLog.Log("Telemetry", "Flush on close timed out (2s) — closing anyway");
                }
            }
            catch (Exception ex)
            {
                // Logging is wrapped a second time so that a logging failure cannot stop the
                // release-and-exit step.
                try { debugLog.LogError("Shutdown", $"Save-on-close failed: {ex.Message}", ex.ToString()); }
                catch { }
            }

            // Release held resources before exit.
            AppShutdown.ReleaseAndExit(app.Services);
            // The lambda returns false, but ReleaseAndExit is expected to end the process before
            // this is reached.
            return false;
        });

        app.MainWindow
            .SetTitle("AldaNo")
            .SetSize(1400, 900)
            .SetUseOsDefaultSize(false)  // Explicitly not maximized
            .SetResizable(true);

        // Set the window icon if it exists
        if (System.IO.File.Exists(iconPath))
        {
            app.MainWindow.IconFile = iconPath;
            // Also call SetIconFile to ensure it's applied on Linux and other platforms.
            app.MainWindow.SetIconFile(iconPath);
            
            // Also register a handler to ensure icon is set after window is fully initialized
            app.MainWindow.RegisterWindowCreatedHandler((s, e) =>
            {
                // Applied again after the window is created, because the earlier calls can come
                // before a native window exists.
                app.MainWindow.SetIconFile(iconPath);
            });
        }
        
        // Window positioning - center on Windows and macOS, let the window manager
        // position the window elsewhere.
        if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
        {
            app.MainWindow.Center();
        }
        else
        {
            app.MainWindow.SetUseOsDefaultLocation(true);
        }

        AppDomain.CurrentDomain.UnhandledException += (sender, error) =>
        {
            var logFile = CrashLogger.Write("AppDomain.UnhandledException", error.ExceptionObject);
            try
            {
                var message = (logFile != null ? "A crash log was written to:\n" + logFile + "\n\n" : "") + error.ExceptionObject?.ToString();
                // Showing the dialog can fail while the process is crashing; the log file is
                // written first so it exists either way.
                app.MainWindow.ShowMessage("Fatal exception", message);
            }
            catch { }
        };

        TaskScheduler.UnobservedTaskException += (sender, error) =>
        {
            CrashLogger.Write("TaskScheduler.UnobservedTaskException", error.Exception);
            // Marking the exception observed stops it from escalating after it is logged.
            error.SetObserved();
        };

        app.Run();
    }

    /// <summary>
    /// Writes a per-user Linux .desktop entry with the application icon, whose StartupWMClass
    /// is the executable file name, so the desktop shell can resolve the correct icon.
    /// Best-effort: any failure is ignored.
    /// </summary>
    internal static void EnsureLinuxDesktopEntry(string iconPath)
    {
        try
        {
            var home = Environment.GetEnvironmentVariable("HOME");
            var executablePath = Environment.ProcessPath;
            // Without a home directory or a process path the entry cannot be placed or pointed at,
            // so nothing is written.
            if (string.IsNullOrWhiteSpace(home) || string.IsNullOrWhiteSpace(executablePath)) return;

            var exec = System.IO.Path.GetFileName(executablePath);
            if (string.IsNullOrWhiteSpace(exec)) exec = "AldaNo.App";

            var dir = System.IO.Path.Combine(home, ".local", "share", "applications");
            System.IO.Directory.CreateDirectory(dir);
            // One file per executable name, and it is rewritten on every start, so the Exec and
            // Icon paths follow the app if it moves.
            var desktopPath = System.IO.Path.Combine(dir, exec + ".desktop");

            // Quote the Exec path (per the Desktop Entry spec).
            var escapedExec = executablePath.Replace("\"", "\\\"");
            var content = new System.Text.StringBuilder()
                .AppendLine("[Desktop Entry]")
                .AppendLine("Version=1.0")
                .AppendLine("Type=Application")
                .AppendLine("Name=AldaNo")
                .AppendLine("Comment=AldaNo")
                .AppendLine($"Exec=\"{escapedExec}\"")
                .AppendLine($"Icon={iconPath}")
                .AppendLine("Terminal=false")
                .AppendLine("Categories=Development;")
                .AppendLine("StartupNotify=true")
                .AppendLine($"StartupWMClass={exec}")
                .ToString();

            // UTF-8 without a BOM, because a leading BOM would come before the [Desktop Entry]
            // header.
            System.IO.File.WriteAllText(desktopPath, content, new System.Text.UTF8Encoding(false));
        }
        catch
        {
        }
    }
}

namespace Microsoft.Extensions.Validation.Embedded
{
    using System;

    /// <summary>
    /// Marker attribute for validatable types.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    internal sealed class ValidatableTypeAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ValidatableTypeAttribute"/> class.
        /// </summary>
        public ValidatableTypeAttribute()
        {
        }
    }
}
