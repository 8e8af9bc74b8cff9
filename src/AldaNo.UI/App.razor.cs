/*
 * Root component of the UI: it renders MudBlazor's theme, popover and dialog providers, a
 * ManifestFixPrompt and the router, wrapping every page in MainLayout. On start it loads settings,
 * sets the debug-log policy, applies cached handshake and licensing data, loads the project and
 * restores the previous session, then refreshes handshake and licensing data from the network on a
 * background task. After the restore, bursts of session changes are merged into coalesced saves.
 * Models opened later are deployed to a cloud process workspace, and a DAX row count then marks
 * which of their tables hold data. During the restore the session handlers are detached, so the
 * restore's own changes neither save nor deploy.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using BelveFen.TelemetryForge.Desktop;
using AldaNo.Core.Models;
using AldaNo.Core.Helpers;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Layout;
using AldaNo.UI.Services;
using AldaNo.UI.Components;

using Microsoft.AspNetCore.Components.Web.Virtualization;

namespace AldaNo.UI;

/// <summary>
/// Dispose undoes every event subscription made in OnInitializedAsync and RestoreSessionAsync and
/// cancels the background licensing refresh.
/// </summary>
public class App : ComponentBase, IDisposable
{
    /// <summary>
    /// The framework assigns injected properties before OnInitializedAsync runs; the null!
    /// initialisers only satisfy nullable analysis until then.
    /// </summary>
    [Inject] private NotificationService Notifications { get; set; } = null!;
    [Inject] private IAppHandshakeService AppHandshakeService { get; set; } = null!;
    [Inject] private ILicensingService LicensingService { get; set; } = null!;
    [Inject] private ProjectService ProjectService { get; set; } = null!;
    [Inject] private AldaNo.Core.Services.Ai.AiActivityLogService AiActivityLog { get; set; } = null!;
    [Inject] private DebugLogService DebugLogService { get; set; } = null!;
    [Inject] private UIStateService UIState { get; set; } = null!;
    [Inject] private ThemeService ThemeService { get; set; } = null!;

    [Inject] private IProcessingService ProcessingService { get; set; } = null!;
    [Inject] private IDeploymentService DeploymentService { get; set; } = null!;
    [Inject] private IEnvironmentService EnvironmentService { get; set; } = null!;
    [Inject] private IModelService ModelService { get; set; } = null!;
    [Inject] private ModelSessionService ModelSessionService { get; set; } = null!;
    [Inject] private SessionService SessionService { get; set; } = null!;
    [Inject] private ISettingsService SettingsService { get; set; } = null!;

    /// <summary>
    /// Touch keeps MudBlazor's default layout and typography and overrides only the secondary
    /// colour; AccentedTheme writes Primary into this shared instance on each render.
    /// </summary>
    private static readonly MudTheme TouchTheme = new()
    {
        PaletteLight = new PaletteLight
        {
            Secondary = "#7B1FA2"
        },
        PaletteDark = new PaletteDark
        {
            Secondary = "#CE93D8"
        }
        // Default Size.Medium touch targets stay in place for the Touch theme.
    };

    // The Standard theme differs from Touch in its border radius and a smaller type scale.
    private static readonly MudTheme StandardTheme = new()
    {
        PaletteLight = new PaletteLight
        {
            Secondary = "#7B1FA2"
        },
        PaletteDark = new PaletteDark
        {
            Secondary = "#CE93D8"
        },
        LayoutProperties = new LayoutProperties
        {
            DefaultBorderRadius = "4px"
        },
        Typography = new Typography
        {
            Default = new DefaultTypography { FontSize = ".8125rem" },
            Body1 = new Body1Typography { FontSize = ".8125rem" },
            Body2 = new Body2Typography { FontSize = ".75rem" },
            Subtitle1 = new Subtitle1Typography { FontSize = ".8125rem" },
            Subtitle2 = new Subtitle2Typography { FontSize = ".75rem" },
            Button = new ButtonTypography { FontSize = ".8125rem", TextTransform = "none" },
            Caption = new CaptionTypography { FontSize = ".6875rem" },
            Overline = new OverlineTypography { FontSize = ".6875rem" },
            H1 = new H1Typography { FontSize = "2rem" },
            H2 = new H2Typography { FontSize = "1.75rem" },
            H3 = new H3Typography { FontSize = "1.5rem" },
            H4 = new H4Typography { FontSize = "1.25rem" },
            H5 = new H5Typography { FontSize = "1.0625rem" },
            H6 = new H6Typography { FontSize = ".9375rem" }
        }
    };

    // The accent colour is the primary colour of both palettes (light, dark).
    private static readonly Dictionary<string, (string Light, string Dark)> AccentColors = new()
    {
        ["Blue"] = ("#1976D2", "#64B5F6"), ["Purple"] = ("#7B1FA2", "#BA68C8"), ["Green"] = ("#2E7D32", "#66BB6A"),
        ["Orange"] = ("#EF6C00", "#FFA726"), ["Red"] = ("#D32F2F", "#EF5350"), ["Teal"] = ("#00796B", "#4DB6AC"),
        ["Pink"] = ("#C2185B", "#F06292"), ["Amber"] = ("#FF8F00", "#FFCA28")
    };

    /// <summary>
    /// Called from BuildRenderTree on every render. Example: standard density with accent "Teal"
    /// returns StandardTheme whose light Primary is #00796B and dark Primary is #4DB6AC.
    /// StandardTheme's .8125rem body text is 13px when the root font size is 16px.
    /// </summary>
    private MudTheme AccentedTheme()
    {
        var theme = ThemeService.IsTouchDensity ? TouchTheme : StandardTheme;
        // The dictionary uses the default case-sensitive string comparer, so "teal" would not
        // match. An unknown name leaves Primary at whatever value that shared theme instance last
        // held, which is MudBlazor's default if no accent was ever applied.
        if (AccentColors.TryGetValue(ThemeService.AccentColor, out var accent))
        {
            theme.PaletteLight.Primary = accent.Light;
            theme.PaletteDark.Primary = accent.Dark;
        }
        return theme;
    }

    /// <summary>
    /// Set for the whole of RestoreSessionAsync, including its final save. OnModelAdded reads it to
    /// skip deployment.
    /// </summary>
    private bool _isRestoringSession;
    /// <summary>
    /// Null until OnInitializedAsync reaches the background refresh, which is why Dispose uses
    /// null-conditional calls.
    /// </summary>
    private System.Threading.CancellationTokenSource? _licensingRefreshCts;
    /// <summary>
    /// Created on the first SessionChanged after the restore and then reused, so every later
    /// trigger goes through the same coalescing instance.
    /// </summary>
    private AldaNo.Core.Helpers.CoalescingSaver? _sessionSaver;

    /// <summary>
    /// Hand-written render tree. Each sequence number is a fixed constant for its source position,
    /// which the renderer's diff uses to match frames between renders, so numbers must stay unique
    /// and stable. The markup-content frames only carry whitespace.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
    builder.OpenElement(0, "div");
    // Null concatenates as an empty string. Touch density in dark mode gives " theme-dark";
    // standard density in light mode gives "density-standard theme-light".
    builder.AddAttribute(1, "class", (ThemeService.IsTouchDensity ? null : "density-standard") + " " + (ThemeService.IsDarkTheme ? "theme-dark" : "theme-light"));
    // The editors read the chosen font size and, unless "Default", the monospace font family from these variables.
    builder.AddAttribute(2, "style", $"display: contents; --sse-font-size: {ThemeService.FontSize}px" + (ThemeService.FontFamily == "Default" ? null : $"; --sse-font-family: \"{ThemeService.FontFamily}\", monospace"));
    builder.OpenComponent<MudBlazor.MudThemeProvider>(3);
    // Both themes are static and shared by every render. Which one is passed changes with density;
    // AccentedTheme gives it the accent colour.
    builder.AddComponentParameter(4, "Theme", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.MudTheme>(AccentedTheme()));
    // Dark mode is passed separately; the provider picks PaletteDark or PaletteLight by this flag,
    // and both palettes already carry the accent colour.
    builder.AddComponentParameter(5, "IsDarkMode", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(ThemeService.IsDarkTheme));
    builder.CloseComponent();
    builder.AddMarkupContent(6, "\r\n    ");
    // MudBlazor popovers and dialogs need these providers somewhere in the tree; placing them at
    // the root lets any page open them.
    builder.OpenComponent<MudBlazor.MudPopoverProvider>(7);
    builder.CloseComponent();
    builder.AddMarkupContent(8, "\r\n    ");
    builder.OpenComponent<MudBlazor.MudDialogProvider>(9);
    builder.CloseComponent();
    builder.AddMarkupContent(10, "\r\n\r\n    ");
    // Rendered outside the Router, so the prompt is present on every route, including the
    // not-found view.
    builder.OpenComponent<ManifestFixPrompt>(11);
    builder.CloseComponent();
    builder.AddMarkupContent(12, "\r\n\r\n    ");
    // The router looks for routable components in the assembly that contains MainLayout. Matched
    // routes render through RouteView with MainLayout as the default layout.
    builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.Router>(13);
    builder.AddComponentParameter(14, "AppAssembly", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Reflection.Assembly>(typeof(Layout.MainLayout).Assembly));
    builder.AddAttribute(15, "Found", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.RouteData>)((routeData) => (content) => {
        content.OpenComponent<Microsoft.AspNetCore.Components.RouteView>(16);
        content.AddComponentParameter(17, "RouteData", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.RouteData>(routeData));
        content.AddComponentParameter(18, "DefaultLayout", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Type>(typeof(Layout.MainLayout)));
        content.CloseComponent();
    }
    ));
    // Unmatched addresses still get MainLayout, with a single h6 heading as the page body.
    builder.AddAttribute(19, "NotFound", (Microsoft.AspNetCore.Components.RenderFragment)((content) => {
        content.OpenComponent<Microsoft.AspNetCore.Components.LayoutView>(20);
        content.AddComponentParameter(21, "Layout", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Type>(typeof(Layout.MainLayout)));
        content.AddAttribute(22, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((childContent) => {
            childContent.OpenComponent<MudBlazor.MudText>(23);
            childContent.AddComponentParameter(24, "Typo", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(MudBlazor.Typo.h6));
            childContent.AddAttribute(25, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((text) => {
                text.AddContent(26, "Page not found");
            }
            ));
            childContent.CloseComponent();
        }
        ));
        content.CloseComponent();
    }
    ));
    builder.CloseComponent();
    builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscribe to session changes for saving
        ModelSessionService.SessionChanged += OnSessionChanged;

        // Subscribe to model added event for deployment
        ModelSessionService.ModelAdded += OnModelAdded;

        // The handler only requests a re-render; BuildRenderTree reads every theme value from
        // ThemeService itself.
        ThemeService.ThemeChanged += OnThemeChanged;

        // Load app settings first so they are applied before services use them
        await SettingsService.LoadAsync();

        // Runs right after settings load because it reads the logging flags from Settings. The
        // licensing status at this point is whatever LicensingService holds before
        // InitializeFromCache, and the StatusChanged subscription below picks up later changes.
        ApplyDebugLogPolicy();

        // Re-apply the logging policy whenever the license status changes.
        LicensingService.StatusChanged += ApplyDebugLogPolicy;

        // Load UI state (sidebar/panel collapsed states)
        UIState.LoadFromSettings();

        // AI prompt/response trail follows the settings toggle.
        AiActivityLog.IsEnabled = SettingsService.Settings.AiActivityLoggingEnabled;

        // Apply the cached lists and entitlements without touching the network.
        AppHandshakeService.InitializeFromCache();

        // If this changes Status and raises StatusChanged, the handler subscribed just above
        // re-applies the logging policy.
        LicensingService.InitializeFromCache();

        // The project must be loaded before the session is restored.
        await ProjectService.LoadAsync();

        // Blazor renders once at the first await that does not complete synchronously, so the UI
        // can appear before settings, project and session are loaded; BuildRenderTree reads
        // current values on each render.
        await RestoreSessionAsync();

        // Refresh lists and entitlements from the network in the background, on its own token.
        _licensingRefreshCts = new System.Threading.CancellationTokenSource();
        // Started only after the restore has finished. The task is discarded, and it catches its
        // own exceptions, so a failure is logged instead of leaving a faulted task unobserved.
        _ = RefreshLicensingInBackgroundAsync(_licensingRefreshCts.Token);
    }

    /// <summary>
    /// Runs sequentially: if the handshake refresh throws, the licensing refresh is skipped.
    /// Cancellation from Dispose ends it silently; any other error is logged under "Startup".
    /// </summary>
    private async Task RefreshLicensingInBackgroundAsync(System.Threading.CancellationToken ct)
    {
        try
        {
            await AppHandshakeService.RefreshAsync(ct);
            await LicensingService.RefreshAsync(ct);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            DebugLogService.LogError("Startup", $"Background licensing refresh failed: {ex.Message}", ex.ToString());
        }
    }

    /// <summary>
    /// Example: settings with debug logging off and detailed logging on, while the status is
    /// UpgradeNeeded, give IsEnabled true and DetailedLogging false. Once the status leaves
    /// UpgradeNeeded, both flags follow the settings again.
    /// </summary>
    private void ApplyDebugLogPolicy()
    {
        if (LicensingService.Status == LicenseStatus.UpgradeNeeded)
        {
            // Force debug logging on regardless of settings so version mismatches can be diagnosed.
            DebugLogService.IsEnabled = true;
            DebugLogService.DetailedLogging = false;
        }
        else
        {
            DebugLogService.IsEnabled = SettingsService.Settings.DebugLoggingEnabled;
            DebugLogService.DetailedLogging = SettingsService.Settings.DetailedLoggingEnabled;
        }
    }

    /// <summary>
    /// InvokeAsync dispatches StateHasChanged onto the renderer's context whatever thread raised
    /// the event; the returned task is discarded.
    /// </summary>
    private void OnThemeChanged()
    {
        // Re-render so the theme provider picks up the new theme.
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Tries three paths in order: restore the active project; otherwise migrate a legacy session
    /// into a project and restore that; otherwise restore nothing. The third path still counts as
    /// success and triggers a save. Handlers are detached for the duration and reattached in
    /// finally on every path.
    /// </summary>
    private async Task RestoreSessionAsync()
    {
        _isRestoringSession = true;
        ModelSessionService.SessionChanged -= OnSessionChanged;
        ModelSessionService.ModelAdded -= OnModelAdded;

        var restoreSucceeded = false;
        try
        {
            // Try to restore from project first
            if (ProjectService.ActiveProject != null)
            {
                DebugLogService.Log("App", $"Restoring from project: {ProjectService.ActiveProject.Name}");
                await ProjectService.RestoreProjectAsync(ProjectService.ActiveProject);
                restoreSucceeded = true;
                // Returning from inside try still runs the finally block, so handlers are
                // reattached and the session is saved on this path too.
                return;
            }

            // Fall back to legacy session restore for migration
            await SessionService.LoadSessionAsync();
            if (SessionService.LastSession != null)
            {
                // Migrate legacy session to project
                DebugLogService.Log("App", "Migrating legacy session to default project");
                await ProjectService.MigrateFromSessionAsync(SessionService.LastSession);

                // Restore from newly created project
                if (ProjectService.ActiveProject != null)
                {
                    await ProjectService.RestoreProjectAsync(ProjectService.ActiveProject);
                }
            }

            // Also reached when there is neither a project nor a legacy session; the save in
            // finally then writes whatever state is current.
            restoreSucceeded = true;
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("App", $"Session restore failed: {ex.Message}", ex.ToString());
            // restoreSucceeded stays false here, so the finally block skips the save and the
            // stored files keep their previous contents.
            Notifications.Add("Could not restore the previous session — your saved state was left untouched. See the debug logs for details.", Severity.Warning);
        }
        finally
        {
            // Reattached on success, failure and the early return alike, so normal session saving
            // and deployment resume after any outcome.
            ModelSessionService.SessionChanged += OnSessionChanged;
            ModelSessionService.ModelAdded += OnModelAdded;

            // Save only after a successful restore, so a failed restore never overwrites the saved state.
            if (restoreSucceeded)
            {
                await SaveSessionAsync();
            }

            // Cleared only after the save await, so a ModelAdded raised during that await reaches
            // OnModelAdded but does not deploy.
            _isRestoringSession = false;

            // Show the notification once at the end of the restore attempt.
            var activeModel = ModelSessionService.ActiveModel;
            // Shown whenever an active model exists, including after a failed restore, where it
            // appears alongside the warning.
            if (activeModel != null)
            {
                Notifications.Add($"Loaded {activeModel.DisplayName}", Severity.Info);
            }
        }
    }

    /// <summary>
    /// Every mutation calls Trigger on the one lazily created saver, which merges a burst of calls
    /// into a single SaveSessionAsync run.
    /// </summary>
    private void OnSessionChanged()
    {
        // Coalesce bursts of session mutations into a single save.
        (_sessionSaver ??= new CoalescingSaver(SaveSessionAsync, 400)).Trigger();
    }

    /// <summary>
    /// Closes any open activity and shows the sidebar only when an activity was open; otherwise the
    /// sidebar state is left as it is.
    /// </summary>
    private void OnModelAdded(OpenModelState model)
    {
        if (UIState.ActiveActivity != ActivityType.None)
        {
            UIState.ActiveActivity = ActivityType.None;
            UIState.SidebarVisible = true;
        }

        // Deploy only models opened after the session restore has completed.
        if (!_isRestoringSession)
        {
            // Discarded task; DeployModelToProcessWorkspaceAsync catches and reports its own
            // exceptions.
            _ = DeployModelToProcessWorkspaceAsync(model);
        }
    }

    /// <summary>
    /// Does nothing unless the model has a TOM model and a process workspace of type Cloud.
    /// Example: a source name "Sales Model (v2)" with suffix "_wk" deploys as "SalesModelv2_wk".
    /// IsLetterOrDigit also keeps non-ASCII letters, and a name made only of punctuation leaves
    /// just the suffix.
    /// </summary>
    private async Task DeployModelToProcessWorkspaceAsync(OpenModelState model)
    {
        try
        {
            // Deploy only to a cloud process workspace
            var workspace = model.ProcessWorkspace;
            if (workspace == null || workspace.WorkspaceType != Core.Models.WorkspaceType.Cloud)
            {
                return;
            }

            if (model.TomModel == null)
            {
                return;
            }

            // Deployed model name: the source model name (or display name) reduced to letters, digits and
            // underscores, followed by the workspace's suffix.
            string sanitizedName = new string((model.TomModel.Model?.Name ?? model.DisplayName).Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
            var deployedName = sanitizedName + workspace.DeployedModelSuffix;

            // This method runs on a discarded task, so every notification is marshalled through
            // InvokeAsync onto the renderer's context.
            await InvokeAsync(() => Notifications.Add($"Deploying '{deployedName}' to process workspace...", Severity.Info));

            // overwriteExisting replaces an earlier deployment of the same name. The default token
            // means the deployment is not cancelled by Dispose.
            var result = await DeploymentService.DeployToFabricAsync(
                model.TomModel,
                workspace.ServerUrl,
                deployedName,
                overwriteExisting: true,
                workingModelDeploy: true,
                ct: default,
                progress: new Progress<DeploymentProgress>(p =>
                {
                    // Each non-empty progress message becomes a separate notification.
                    if (!string.IsNullOrEmpty(p.CurrentOperation))
                    {
                        _ = InvokeAsync(() => Notifications.Add(p.CurrentOperation, Severity.Info));
                    }
                })
            );

            await InvokeAsync(() =>
            {
                if (result.Success)
                {
                    // The deployed name is recorded on the model only on success, inside the same
                    // UI-context callback as the success notification.
                    model.DeployedModelName = deployedName;
                    Notifications.Add($"'{deployedName}' deployed to process workspace", Severity.Success);
                }
                else
                {
                    // A non-empty Errors list replaces Message. Errors ["A", "B"] give "A; B"; a
                    // null Message with no errors gives "Unknown error".
                    var errorDetail = result.Message ?? "Unknown error";
                    if (result.Errors?.Count > 0)
                    {
                        errorDetail = string.Join("; ", result.Errors);
                    }
                    Notifications.Add($"Failed to deploy '{deployedName}': {errorDetail}", Severity.Warning);
                }
            });

            // On success, detect which tables of the deployed model hold data.
            if (result.Success)
            {
                // Awaited inside the try, but DetectProcessedTablesAsync swallows its own
                // failures, so a detection error never reaches the deployment error handler.
                await DetectProcessedTablesAsync(model, deployedName, workspace);
            }
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("App", $"Deployment of '{model.DisplayName}' failed: {ex.Message}", ex.ToString());
            await InvokeAsync(() => Notifications.Add($"Deployment of '{model.DisplayName}' failed: {ex.Message}", Severity.Error));
        }
    }

    /// <summary>
    /// Counts the rows of every table in the deployed model and records each table with rows in
    /// <see cref="OpenModelState.ProcessedTables"/>.
    /// </summary>
    private async Task DetectProcessedTablesAsync(OpenModelState model, string deployedModelName, ProcessWorkspaceConfig workspace)
    {
        // No tables → nothing to check.
        if (!(model.TomModel?.Model?.Tables is { Count: > 0 } modelTables))
        {
            return;
        }

        try
        {
            var tableNames = modelTables.Select(t => t.Name).ToList();
            // One row per table: its name and its row count (0 when the count fails).
            var unionExpr = string.Join(", ", tableNames.Select(name => $"ROW(\"T\", \"{EscapeDaxStringLiteral(name)}\", \"R\", IFERROR(COUNTROWS('{EscapeDaxTableName(name)}'), 0))"));
            // DAX UNION takes two or more tables, so a single table's ROW is evaluated on its own.
            // Two tables Sales and O'Hara give EVALUATE UNION(ROW("T", "Sales", "R",
            // IFERROR(COUNTROWS('Sales'), 0)), ROW("T", "O'Hara", "R",
            // IFERROR(COUNTROWS('O''Hara'), 0))).
            var query = tableNames.Count == 1 ? "EVALUATE " + unionExpr : "EVALUATE UNION(" + unionExpr + ")";
            var result = await ProcessingService.ExecuteDaxAsync(deployedModelName, query, workspace);

            // A failed, scalar or row-less result records nothing and leaves existing
            // ProcessedTables entries unchanged.
            if (result.IsSuccess && !result.IsScalar && result.Rows != null)
            {
                var cols = result.Columns?.ToList();
                if (cols != null)
                {
                    // Columns are located by exact name; if either T or R is missing, nothing is
                    // recorded.
                    var tCol = cols.FindIndex(c => c.Name == "T");
                    var rCol = cols.FindIndex(c => c.Name == "R");
                    if (tCol >= 0 && rCol >= 0)
                    {
                        foreach (var row in result.Rows!)
                        {
                            var rowValues = row.ToList();
                            // Rows too short to hold both columns are skipped rather than indexed
                            // out of range.
                            if (rowValues.Count <= Math.Max(tCol, rCol)) continue;
                            var tableName = rowValues[tCol]?.ToString();
                            if (string.IsNullOrEmpty(tableName)) continue;
                            long rowCount = 0;
                            // long.TryParse sets rowCount to 0 on failure, so a null or
                            // non-integer count is treated as an empty table.
                            if (rowValues[rCol] != null)
                                long.TryParse(rowValues[rCol]?.ToString(), out rowCount);
                            // Only tables with rows are added or overwritten; a table that now
                            // counts zero keeps any entry it already had.
                            if (rowCount > 0)
                            {
                                model.ProcessedTables[tableName] = new TableProcessingState(
                                    TableName: tableName,
                                    IsProcessed: true,
                                    RowCount: rowCount,
                                    LastProcessed: null
                                );
                            }
                        }

                        // Counts every entry in the dictionary, including earlier ones, so a
                        // notification can follow even when this query added none.
                        if (model.ProcessedTables.Count > 0)
                        {
                            // This runs off a fire-and-forget task; raise the change on the UI thread.
                            await InvokeAsync(() =>
                            {
                                ModelSessionService.NotifySessionChanged();
                            });
                        }

                    }
                }
            }
        }
        catch
        {
            // Swallow — processed-state detection is advisory.
        }
    }

    // DAX double-quoted string literals escape a double quote by doubling it.
    internal static string EscapeDaxStringLiteral(string name) => name.Replace("\"", "\"\"");

    // DAX single-quoted table names escape a single quote by doubling it.
    internal static string EscapeDaxTableName(string name) => name.Replace("'", "''");

    /// <summary>
    /// Captures the current state into the active project and saves it, then always saves the
    /// session file with the open models, the active model's path and the manual Git repo path.
    /// Both saves share one try, so a failed project save skips the session save. Failures are
    /// logged but not shown to the user.
    /// </summary>
    private async Task SaveSessionAsync()
    {
        try
        {
            // Save to project
            if (ProjectService.ActiveProject != null)
            {
                ProjectService.CaptureCurrentState(ProjectService.ActiveProject);
                await ProjectService.SaveProjectAsync(ProjectService.ActiveProject);
            }

            // Save the session with the UI's manual Git repo path
            await SessionService.SaveSessionAsync(
                ModelSessionService.OpenModels,
                ModelSessionService.ActiveModel?.FilePath,
                manualGitRepoPath: UIState.ManualGitRepoPath);
        }
        catch (Exception ex)
        {
            // Log the failure
            DebugLogService.LogError("App", $"Session save failed: {ex.Message}", ex.ToString());
        }
    }

    #region IDisposable

    public void Dispose()
    {
        // Cancelled before disposal so a running refresh observes cancellation and exits through
        // its OperationCanceledException catch.
        _licensingRefreshCts?.Cancel();
        _licensingRefreshCts?.Dispose();
        // Removing a handler that is not currently subscribed is a no-op for C# events, so this is
        // harmless even if the restore's finally block never ran.
        ModelSessionService.SessionChanged -= OnSessionChanged;
        ModelSessionService.ModelAdded -= OnModelAdded;
        ThemeService.ThemeChanged -= OnThemeChanged;
        LicensingService.StatusChanged -= ApplyDebugLogPolicy;
    }

    #endregion
}
