/*
 * Builds the application shell's render tree by hand and picks one whole-screen state per render.
 * The choices are a blocked-app notice, a splash while licensing is checked, a connection-failure
 * screen for trial registration, the license settings when the app is unusable, a welcome overlay
 * on first launch, or the full workspace. The workspace places an activity bar, optional side
 * panes, a center editor inside an error boundary, an optional properties panel and a status bar
 * in one wrapping flex row, styled by a single inline stylesheet. Service events subscribed in
 * OnInitialized re-render the shell through InvokeAsync and are detached in Dispose. Pane widths
 * load from settings, change through JavaScript drag callbacks and are saved when a drag ends.
 * Opening a model can raise dialogs offering connection repairs, and feature use is reported to a
 * tracker with repeats suppressed.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using BelveFen.TelemetryForge.Desktop;
using AldaNo.UI.Components;
using AldaNo.UI.Services;

namespace AldaNo.UI.Layout;

/// <summary>
/// Implements IDisposable so that every event handler attached to the long-lived services in
/// OnInitialized is detached again. Otherwise those services would keep delegates pointing at this
/// component.
/// </summary>
public class MainLayout : LayoutComponentBase, IDisposable
{
    [Inject] private ProjectTenantAutoBinder TenantAutoBinder { get; set; } = default!;
    /// <summary>
    /// Used only by the data-source setup offer, to read and create environment profiles and to add
    /// named data sources to a model.
    /// </summary>
    [Inject] private IEnvironmentService EnvironmentService { get; set; } = default!;
    /// <summary>
    /// Only its DeployStarted and DeployFinished events are used here, to show toasts. The deploy
    /// work itself runs inside the service.
    /// </summary>
    [Inject] private WorkingModelAutoDeployService AutoDeploy { get; set; } = default!;
    /// <summary>
    /// Started once from OnInitialized.
    /// </summary>
    [Inject] private GitAutoFetchService GitAutoFetch { get; set; } = default!;
    /// <summary>
    /// Auto-save is started once from OnInitialized.
    /// </summary>
    [Inject] private ModelEditPersistence EditPersistence { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private NotificationService Notifications { get; set; } = default!;
    [Inject] private DebugLogService DebugLogService { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ThemeService ThemeService { get; set; } = default!;
    [Inject] private IDeploymentService DeploymentService { get; set; } = default!;
    [Inject] private IModelService ModelService { get; set; } = default!;
    [Inject] private IFeatureTracker FeatureTracker { get; set; } = default!;
    /// <summary>
    /// IsAppBlocked is checked before anything else in BuildRenderTree. A blocked app therefore
    /// shows only the update notice, never the splash, license or workspace screens.
    /// </summary>
    [Inject] private IAppHandshakeService AppHandshakeService { get; set; } = default!;
    /// <summary>
    /// Status, IsAppUsable and IsFirstLaunch together decide which screen BuildRenderTree draws.
    /// StatusChanged triggers a re-render whenever any of them may have moved.
    /// </summary>
    [Inject] private ILicensingService LicensingService { get; set; } = default!;
    /// <summary>
    /// Settings is mutated in place by this component and then written out with SaveAsync. Panel
    /// visibility and the three pane widths are read from it at start-up.
    /// </summary>
    [Inject] private ISettingsService SettingsService { get; set; } = default!;
    [Inject] private MeasureHealthService MeasureHealth { get; set; } = default!;
    [Inject] private ModelSessionService SessionService { get; set; } = default!;
    /// <summary>
    /// Supplies the active activity, the explorer view mode, pane visibility flags and the open
    /// diff. Every render branch below reads from it.
    /// </summary>
    [Inject] private UIStateService UIState { get; set; } = default!;

    /// <summary>
    /// Captured by the reference capture on the grid in RenderEditorContent. OnPreviewTable clears
    /// it before switching to Data mode, so only a grid rendered after the switch receives the
    /// preview.
    /// </summary>
    private AldaNo.UI.Components.GridViewLayout? _gridViewLayout;
    /// <summary>
    /// Mirrors SettingsService.Settings.PropertiesPanelVisible. OnStateChanged re-reads it from
    /// settings on each state event, so TogglePropertiesPanel must write both the field and the
    /// setting to keep them in step.
    /// </summary>
    private bool _propertiesPanelVisible = true;
    /// <summary>
    /// Width in pixels. At load only a floor of 250 is applied; drags keep it within 250..800.
    /// </summary>
    private double _propertiesPanelWidth = 400;
    /// <summary>
    /// True between StartPropertiesResize and EndPropertiesResize. OnPropertiesResize ignores
    /// deltas while it is false.
    /// </summary>
    private bool _isResizing;
    /// <summary>
    /// Kept within 200..600 both at load and during drags, the same bounds as the .sidebar
    /// min-width and max-width in the stylesheet.
    /// </summary>
    private double _sidebarWidth = 280;
    /// <summary>
    /// Gates OnSidebarResize the same way _isResizing gates the properties drag.
    /// </summary>
    private bool _isSidebarResizing;
    /// <summary>
    /// Shared by the Projects and Branches panes, because RenderSidePane uses this one width for
    /// whichever pane it draws. Kept within 180..500.
    /// </summary>
    private double _projectsPaneWidth = 240;
    /// <summary>
    /// Gates OnProjectsPaneResize between StartProjectsPaneResize and EndProjectsPaneResize.
    /// </summary>
    private bool _isProjectsPaneResizing;
    /// <summary>
    /// The ErrorBoundary around the center editor, captured so RecoverFromRenderError can reset it.
    /// </summary>
    private ErrorBoundary? _errorBoundary;
    /// <summary>
    /// The exception instance last written to the debug log. The error content can render more than
    /// once for the same failure, and this keeps it to one log entry.
    /// </summary>
    private Exception? _lastLoggedRenderError;
    /// <summary>
    /// While true, the retry button is disabled and shows a spinner with "Connecting...", so a
    /// second click cannot start another registration attempt.
    /// </summary>
    private bool _isRetrying;
    /// <summary>
    /// Set before the consent dialog opens, so it is shown at most once per component instance.
    /// </summary>
    private bool _consentPromptShown;
    /// <summary>
    /// Nullable so the first TrackTheme call always reports, since null equals neither true nor
    /// false. After that only actual light/dark switches are reported.
    /// </summary>
    private bool? _lastTrackedDark;
    /// <summary>
    /// Last surface bucket sent by TrackActiveSurface. Moving between two measures, for example,
    /// reports "editor-measure" only once.
    /// </summary>
    private string? _lastTrackedFeature;

    /// <summary>
    /// Static readonly, so the version is read once per process and reused by every splash render.
    /// </summary>
    private static readonly string _appVersion = AppVersion.Get();

    /// <summary>
    /// Raw SVG path markup, used below as Icon and StartIcon parameter values.
    /// </summary>
    private const string UpdateRequiredIcon = "<path d=\"M0 .5h24v24H0z\" fill=\"none\"/><path d=\"M12 16.5l4-4h-3v-9h-2v9H8l4 4zm9-13h-6v1.99h6v14.03H3V5.49h6V3.5H3c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h18c1.1 0 2-.9 2-2v-14c0-1.1-.9-2-2-2z\"/>";
    private const string NoConnectionIcon = "<path d=\"M24 .01c0-.01 0-.01 0 0L0 0v24h24V.01zM0 0h24v24H0V0zm0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M22.99 9C19.15 5.16 13.8 3.76 8.84 4.78l2.52 2.52c3.47-.17 6.99 1.05 9.63 3.7l2-2zm-4 4c-1.29-1.29-2.840-2.13-4.49-2.56l3.53 3.53.96-.97zM2 3.05L5.07 6.1C3.6 6.82 2.22 7.78 1 9l1.99 2c1.24-1.24 2.67-2.16 4.2-2.77l2.24 2.24C7.81 10.89 6.27 11.73 5 13v.01L6.99 15c1.36-1.36 3.14-2.04 4.920-2.06L18.98 20l1.27-1.26L3.29 1.79 2 3.05zM9 17l3 3 3-3c-1.65-1.66-4.34-1.66-6 0z\"/>";
    private const string RetryIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";
    private const string CollapseIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M15.41 7.41L14 6l-6 6 6 6 1.41-1.41L10.83 12l4.58-4.59z\"/>";
    private const string RenderErrorIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11 15h2v2h-2zm0-8h2v6h-2zm.99-5C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z\"/>";
    private const string CloseIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z\"/>";

    /// <summary>
    /// Overrides the row-wrapping .main-layout so that the centered state area and the status bar
    /// stack vertically on the locked screens.
    /// </summary>
    private const string LockedLayoutStyle = "flex-direction: column; flex-wrap: nowrap;";
    /// <summary>
    /// flex: 1 with min-height: 0 lets the centered area take the height left above the status bar
    /// without pushing the bar off screen.
    /// </summary>
    private const string CenteredStateStyle = "flex: 1; min-height: 0; overflow: hidden; display: flex; align-items: center; justify-content: center;";

    /// <summary>
    /// Appended after whichever screen is drawn, so every state gets these rules. Side panels and
    /// main content are sized calc(100vh - 22px) to leave room for the 22px status bar. The status
    /// bar takes width 100% and so wraps onto its own row under the flex-wrap row.
    /// </summary>
    private const string LayoutStyles = """
        <style>
            .main-layout {
                display: flex;
                flex-wrap: wrap;
                height: 100vh;
                width: 100vw;
                overflow: hidden;
                background-color: var(--mud-palette-background);
                /* The line between major panels (Projects | Models | canvas | Properties). A plain
                   lines-default border vanished — every panel shares the surface bg, so sections bled
                   together. This is a stronger, brand-tinted divider; tune the primary % to taste. */
                --section-divider: 1px solid color-mix(in srgb, var(--mud-palette-primary) 40%, var(--mud-palette-lines-default));
            }

            .main-layout > .activity-bar {
                flex-shrink: 0;
                width: 48px;
                height: calc(100vh - 22px);
                background-color: color-mix(in srgb, var(--mud-palette-primary) 12%, var(--mud-palette-surface));
                border-right: var(--section-divider);
            }

            .main-layout > .projects-pane {
                position: relative; /* anchors the resize handle */
                flex-shrink: 0;
                width: 240px; /* fallback; inline style carries the user's persisted width */
                height: calc(100vh - 22px);
                background-color: var(--mud-palette-surface);
                border-right: var(--section-divider);
                overflow: hidden;
                display: flex;
                flex-direction: column;
            }

            .main-layout > .collapsed-pane-bar {
                flex-shrink: 0;
                width: 22px;
                height: calc(100vh - 22px);
                background-color: var(--mud-palette-surface);
                border-right: var(--section-divider);
                cursor: pointer;
                display: flex;
                align-items: center;
                justify-content: center;
            }

            .main-layout > .collapsed-pane-bar:hover {
                background-color: color-mix(in srgb, var(--mud-palette-primary) 10%, var(--mud-palette-surface));
            }

            .collapsed-pane-label {
                writing-mode: vertical-rl;
                text-orientation: mixed;
                font-size: 11px;
                font-weight: 600;
                letter-spacing: 0.5px;
                color: var(--mud-palette-text-secondary);
                white-space: nowrap;
                user-select: none;
            }

            .main-layout > .sidebar {
                flex-shrink: 0;
                width: 280px;
                min-width: 200px;
                max-width: 600px;
                height: calc(100vh - 22px);
                background-color: var(--mud-palette-surface);
                border-right: var(--section-divider);
                overflow: hidden;
                display: flex;
                flex-direction: row;
            }

            .sidebar > .sidebar-pane-content {
                flex: 1;
                min-width: 0;
                overflow: hidden;
            }

            .projects-pane-resize-handle {
                position: absolute;
                top: 0;
                right: 0;
                bottom: 0;
                width: 4px;
                cursor: ew-resize;
                background: transparent;
                z-index: 10;
            }

            .projects-pane-resize-handle:hover {
                background-color: var(--mud-palette-primary);
            }

            .sidebar-resize-handle {
                flex-shrink: 0;
                width: 4px;
                cursor: ew-resize;
                background: transparent;
                z-index: 10;
            }

            .sidebar-resize-handle:hover {
                background-color: var(--mud-palette-primary);
            }

            .main-layout > .main-content {
                flex: 1;
                min-width: 0;
                height: calc(100vh - 22px);
                display: flex;
                flex-direction: column;
                overflow: hidden;
            }

            .main-content > .tab-bar {
                flex-shrink: 0;
                height: 36px;
                background-color: color-mix(in srgb, var(--mud-palette-primary) 12%, var(--mud-palette-surface));
                border-bottom: 2px solid color-mix(in srgb, var(--mud-palette-primary) 25%, var(--mud-palette-lines-default));
                display: flex;
                align-items: center;
            }

            .tab-bar > .tab-bar-menu {
                flex-shrink: 0;
                padding: 0 4px;
                border-right: 1px solid var(--mud-palette-lines-default);
            }

            .main-content > .center-editor {
                flex-grow: 1;
                overflow: hidden;
                min-height: 0;
                display: flex;
                flex-direction: row;
            }

            .center-editor > .editor-main {
                flex: 1;
                min-width: 0;
                overflow: hidden;
            }

            .center-editor > .properties-panel {
                flex-shrink: 0;
                display: flex;
                flex-direction: row;
                border-left: var(--section-divider);
                background-color: var(--mud-palette-surface);
                min-width: 250px;
                max-width: 800px;
                overflow: hidden;
            }

            .render-error-panel {
                display: flex;
                flex-direction: column;
                align-items: center;
                justify-content: center;
                height: 100%;
                padding: 24px;
                text-align: center;
            }

            .properties-resize-handle {
                flex-shrink: 0;
                width: 4px;
                cursor: ew-resize;
                background: transparent;
                z-index: 10;
            }

            .properties-resize-handle:hover {
                background-color: var(--mud-palette-primary);
            }

            .properties-panel > .properties-panel-content {
                flex: 1;
                display: flex;
                flex-direction: column;
                min-width: 0;
                min-height: 0;
                overflow: hidden;
            }

            .properties-header {
                display: flex;
                align-items: center;
                justify-content: space-between;
                padding: 8px 8px 8px 16px;
                border-bottom: 1px solid var(--mud-palette-lines-default);
                flex-shrink: 0;
            }

            .properties-title {
                font-weight: 600;
                letter-spacing: 0.5px;
                color: var(--mud-palette-text-secondary);
            }

            .properties-content {
                flex: 1;
                min-height: 0;
                display: flex;
                flex-direction: column;
                overflow-x: hidden;
                overflow-y: auto;
            }

            .projects-pane > .pane-header {
                padding: 12px 16px 8px;
                flex-shrink: 0;
                display: flex;
                align-items: center;
                justify-content: space-between;
            }

            .pane-title {
                font-weight: 600;
                letter-spacing: 0.5px;
                color: var(--mud-palette-text-secondary);
            }

            .pane-collapse-btn {
                opacity: 0.5;
                padding: 2px !important;
            }

            .pane-collapse-btn:hover {
                opacity: 1;
            }

            .projects-pane > .pane-body {
                flex-grow: 1;
                overflow-y: auto;
                padding: 0 8px;
            }

            .main-layout > .status-bar {
                width: 100%;
                flex-shrink: 0;
                height: 22px;
                background-color: var(--mud-palette-primary);
                display: flex;
                align-items: center;
                padding: 0 8px 0 12px;
                font-size: 11px;
                color: white;
                overflow: hidden;
                position: relative;
                z-index: 100;
            }

            .git-empty-state {
                display: flex;
                flex-direction: column;
                align-items: center;
                justify-content: center;
                height: 100%;
                width: 100%;
            }

            .registration-failed-state {
                display: flex;
                flex-direction: column;
                align-items: center;
                justify-content: center;
                height: 100%;
                width: 100%;
            }

            .splash-screen {
                display: flex;
                flex-direction: column;
                align-items: center;
                justify-content: center;
                height: 100vh;
                width: 100%;
                gap: 4px;
            }
        </style>
        """;

    /// <summary>
    /// True only in the Editor activity when the active object path begins with "Perspectives". A
    /// missing model or path falls through ?? to false.
    /// </summary>
    private bool IsPerspectivesActive =>
        UIState.ActiveActivity == ActivityType.Editor &&
        (SessionService.ActiveModel?.ActiveObjectPath?.StartsWith("Perspectives") ?? false);

    /// <summary>
    /// Same prefix test as IsPerspectivesActive, for paths beginning with "Translations".
    /// </summary>
    private bool IsTranslationsActive =>
        UIState.ActiveActivity == ActivityType.Editor &&
        (SessionService.ActiveModel?.ActiveObjectPath?.StartsWith("Translations") ?? false);

    /// <summary>
    /// True for a path such as "Tables/Sales/Partitions", but false for "Tables/Sales", because the
    /// path must start with "Tables/" and also contain "/Partitions".
    /// </summary>
    private bool IsPartitionsActive
    {
        get
        {
            if (UIState.ActiveActivity != ActivityType.Editor) return false;
            // A null path returns false through the null check below, before any string test runs.
            var p = SessionService.ActiveModel?.ActiveObjectPath;
            return p != null && p.StartsWith("Tables/") && p.Contains("/Partitions");
        }
    }

    /// <summary>
    /// Same prefix test for paths beginning with "CalculationGroups". It is checked after the
    /// partitions test wherever the panel surfaces are tested in order.
    /// </summary>
    private bool IsCalculationGroupsActive =>
        UIState.ActiveActivity == ActivityType.Editor &&
        (SessionService.ActiveModel?.ActiveObjectPath?.StartsWith("CalculationGroups") ?? false);

    /// <summary>
    /// The order of the branches sets priority: blocked beats a license check in progress, which
    /// beats a failed registration, which beats an unusable license, which beats first launch. Each
    /// branch uses its own range of sequence numbers, so the renderer can tell the screens apart
    /// when the state changes.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (AppHandshakeService.IsAppBlocked)
        {
            RenderAppBlocked(builder);
        }
        else if (LicensingService.Status == LicenseStatus.Checking)
        {
            RenderSplash(builder);
        }
        else if (LicensingService.Status == LicenseStatus.RegistrationFailed)
        {
            RenderRegistrationFailed(builder);
        }
        else if (!LicensingService.IsAppUsable)
        {
            RenderLicenseLocked(builder);
        }
        else if (LicensingService.IsFirstLaunch)
        {
            // Both overlay callbacks call CompleteFirstLaunch, so either button ends the
            // first-launch state. OnOpenLicense also moves to the Settings activity.
            builder.OpenComponent<WelcomeTrialOverlay>(124);
            builder.AddComponentParameter(125, "OnContinue", EventCallback.Factory.Create(this, OnWelcomeContinue));
            builder.AddComponentParameter(126, "OnOpenLicense", EventCallback.Factory.Create(this, OnOpenLicense));
            builder.CloseComponent();
        }
        else
        {
            RenderWorkspace(builder);
        }

        // Sequence 352 is used only here, so the stylesheet keeps a stable position whichever
        // screen rendered before it.
        builder.AddMarkupContent(352, LayoutStyles);
    }

    /// <summary>
    /// Draws a centered update notice with no action button, then the status bar, inside the
    /// vertically stacked locked layout.
    /// </summary>
    private void RenderAppBlocked(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "main-layout license-locked");
        builder.AddAttribute(2, "style", LockedLayoutStyle);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "style", CenteredStateStyle);
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "registration-failed-state");

        builder.OpenComponent<MudIcon>(7);
        builder.AddComponentParameter(8, "Icon", UpdateRequiredIcon);
        builder.AddComponentParameter(9, "Size", Size.Large);
        builder.AddComponentParameter(10, "Style", "opacity: 0.5; color: var(--mud-palette-error);");
        builder.CloseComponent();

        builder.OpenComponent<MudText>(11);
        builder.AddComponentParameter(12, "Typo", Typo.h6);
        builder.AddComponentParameter(13, "Style", "margin-top: 16px;");
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Update Required")));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(15);
        builder.AddComponentParameter(16, "Typo", Typo.body2);
        builder.AddComponentParameter(17, "Style", "opacity: 0.7; margin-top: 8px; max-width: 400px; text-align: center;");
        // The handshake service's own message is preferred. The fixed text appears only when
        // BlockedMessage is null.
        builder.AddAttribute(18, "ChildContent", (RenderFragment)(b => b.AddContent(0,
            AppHandshakeService.BlockedMessage ?? "This version of AldaNo is no longer supported. Please update to the latest version.")));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
        RenderStatusBar(builder);
        builder.CloseElement();
    }

    /// <summary>
    /// The splash has no status bar and no actions. It shows only the name and the version read
    /// once into _appVersion.
    /// </summary>
    private void RenderSplash(RenderTreeBuilder builder)
    {
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "main-layout splash-screen");

        builder.OpenComponent<MudText>(32);
        builder.AddComponentParameter(33, "Typo", Typo.h5);
        builder.AddComponentParameter(34, "Style", "opacity: 0.6;");
        builder.AddAttribute(35, "ChildContent", (RenderFragment)(b => b.AddContent(0, "AldaNo")));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(36);
        builder.AddComponentParameter(37, "Typo", Typo.caption);
        builder.AddComponentParameter(38, "Style", "opacity: 0.4;");
        builder.AddAttribute(39, "ChildContent", (RenderFragment)(b =>
        {
            b.AddContent(0, "v");
            b.AddContent(1, _appVersion);
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Shown while trial registration has failed. It offers a retry, which calls the licensing
    /// service again, and a route to entering a license key instead.
    /// </summary>
    private void RenderRegistrationFailed(RenderTreeBuilder builder)
    {
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "main-layout license-locked");
        builder.AddAttribute(52, "style", LockedLayoutStyle);
        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "style", CenteredStateStyle);
        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "registration-failed-state");

        builder.OpenComponent<MudIcon>(57);
        builder.AddComponentParameter(58, "Icon", NoConnectionIcon);
        builder.AddComponentParameter(59, "Size", Size.Large);
        builder.AddComponentParameter(60, "Style", "opacity: 0.5; color: var(--mud-palette-warning);");
        builder.CloseComponent();

        builder.OpenComponent<MudText>(61);
        builder.AddComponentParameter(62, "Typo", Typo.h6);
        builder.AddComponentParameter(63, "Style", "margin-top: 16px;");
        builder.AddAttribute(64, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Unable to Connect")));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(65);
        builder.AddComponentParameter(66, "Typo", Typo.body2);
        builder.AddComponentParameter(67, "Style", "opacity: 0.7; margin-top: 8px; max-width: 400px; text-align: center;");
        builder.AddAttribute(68, "ChildContent", (RenderFragment)(b => b.AddContent(0,
            "An internet connection is required to start your free trial. Please check your connection and try again.")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(69);
        builder.AddComponentParameter(70, "Variant", Variant.Filled);
        builder.AddComponentParameter(71, "Color", Color.Primary);
        builder.AddComponentParameter(72, "StartIcon", RetryIcon);
        builder.AddComponentParameter(73, "Style", "margin-top: 24px;");
        // Disabled during a retry so overlapping RetryTrialRegistrationAsync calls cannot start
        // from repeated clicks.
        builder.AddComponentParameter(74, "Disabled", _isRetrying);
        builder.AddComponentParameter(75, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RetryTrialRegistration));
        // The button label is rebuilt on each render from _isRetrying: a spinner and
        // "Connecting..." while waiting, otherwise "Retry Connection".
        builder.AddAttribute(76, "ChildContent", (RenderFragment)(b =>
        {
            if (_isRetrying)
            {
                b.OpenComponent<MudProgressCircular>(0);
                b.AddComponentParameter(1, "Size", Size.Small);
                b.AddComponentParameter(2, "Indeterminate", true);
                b.AddComponentParameter(3, "Style", "margin-right: 8px;");
                b.CloseComponent();
                b.AddContent(4, "Connecting...");
                return;
            }
            b.AddContent(5, "Retry Connection");
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudDivider>(77);
        builder.AddComponentParameter(78, "Class", "my-4");
        // flex-grow: 0 keeps MudDivider's full-width class from stretching it down the column.
        builder.AddComponentParameter(79, "Style", "width: 300px; flex-grow: 0;");
        builder.CloseComponent();

        builder.OpenComponent<MudText>(80);
        builder.AddComponentParameter(81, "Typo", Typo.caption);
        builder.AddComponentParameter(82, "Style", "opacity: 0.5;");
        builder.AddAttribute(83, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Already have a license key?")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(84);
        builder.AddComponentParameter(85, "Variant", Variant.Text);
        builder.AddComponentParameter(86, "Color", Color.Primary);
        builder.AddComponentParameter(87, "Size", Size.Small);
        // SwitchToLicenseEntry ends first launch and selects the Settings activity.
        builder.AddComponentParameter(88, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SwitchToLicenseEntry));
        builder.AddAttribute(89, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Enter License Key")));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
        RenderStatusBar(builder);
        builder.CloseElement();
    }

    /// <summary>
    /// Used when the license leaves the app unusable. It fills the space above the status bar with
    /// the settings view opened on its License tab, with no activity bar or panes.
    /// </summary>
    private void RenderLicenseLocked(RenderTreeBuilder builder)
    {
        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "main-layout license-locked");
        builder.AddAttribute(112, "style", LockedLayoutStyle);
        builder.OpenElement(113, "div");
        builder.AddAttribute(114, "style", "flex: 1; min-height: 0; overflow: hidden;");
        builder.OpenComponent<SettingsView>(115);
        builder.AddComponentParameter(116, "InitialTab", "License");
        builder.CloseComponent();
        builder.CloseElement();
        RenderStatusBar(builder);
        builder.CloseElement();
    }

    /// <summary>
    /// The order of children is the left-to-right order on screen: activity bar, then the Projects
    /// or Branches pane or its collapsed bar, then the sidebar or its collapsed bar, then the main
    /// content. The status bar comes last and wraps onto its own row.
    /// </summary>
    private void RenderWorkspace(RenderTreeBuilder builder)
    {
        builder.OpenElement(127, "div");
        builder.AddAttribute(128, "class", "main-layout");

        builder.OpenElement(129, "div");
        builder.AddAttribute(130, "class", "activity-bar");
        builder.OpenComponent<ActivityBar>(131);
        builder.CloseComponent();
        builder.CloseElement();

        // In the Editor activity a hidden Projects pane becomes a collapsed bar. In any other
        // activity neither the pane nor the bar is drawn.
        if (ShouldShowProjectsPane())
            RenderSidePane<ProjectsPanel>(builder, "Projects", "Collapse projects", UIState.ToggleProjectsPane);
        else if (UIState.ActiveActivity == ActivityType.Editor)
            RenderCollapsedBar(builder, "Projects", UIState.ToggleProjectsPane);

        // The Branches pane follows the same rule, for the Git activity only.
        if (ShouldShowGitBranchesPane())
            RenderSidePane<BranchesPanel>(builder, "Branches", "Collapse branches", UIState.ToggleGitBranchesPane);
        else if (UIState.ActiveActivity == ActivityType.Git)
            RenderCollapsedBar(builder, "Branches", UIState.ToggleGitBranchesPane);

        // In Settings the sidebar and its collapsed bar are both omitted. Elsewhere a hidden
        // sidebar leaves a collapsed bar labeled by GetSidebarTitle, and that label is empty for
        // activities without a title.
        if (ShouldShowSidebar())
            RenderSidebar(builder);
        else if (UIState.ActiveActivity != ActivityType.Settings)
            RenderCollapsedBar(builder, GetSidebarTitle(), UIState.ToggleSidebar);

        builder.OpenElement(200, "div");
        builder.AddAttribute(201, "class", "main-content");

        // The tab bar appears only in the Editor activity with at least one open model.
        if (UIState.ActiveActivity == ActivityType.Editor && SessionService.OpenModels.Count > 0)
        {
            builder.OpenElement(202, "div");
            builder.AddAttribute(203, "class", "tab-bar");
            builder.OpenComponent<TabBar>(204);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(205, "div");
        builder.AddAttribute(206, "class", "center-editor");
        builder.OpenElement(207, "div");
        builder.AddAttribute(208, "class", "editor-main");
        // Only the center editor sits inside the ErrorBoundary. A view that throws while rendering
        // is replaced by the error panel, and the panes and status bar keep rendering.
        builder.OpenComponent<ErrorBoundary>(209);
        builder.AddAttribute(210, "ChildContent", (RenderFragment)RenderEditorContent);
        builder.AddAttribute(211, "ErrorContent", (RenderFragment<Exception>)RenderErrorContent);
        // Captured so the Try Again button can call Recover on this boundary.
        builder.AddComponentReferenceCapture(212, value => _errorBoundary = (ErrorBoundary)value);
        builder.CloseComponent();
        builder.CloseElement();

        // The properties panel needs the Editor activity, an open model, the user's visibility
        // setting and a non-empty active object path. It is left out for the four panel surfaces
        // and for the Tmdl, Bim and Health view modes, which RenderEditorContent draws as full
        // views of their own. It still appears in Data and Diagram modes.
        if (UIState.ActiveActivity == ActivityType.Editor && SessionService.OpenModels.Count > 0 && _propertiesPanelVisible
            && !string.IsNullOrEmpty(SessionService.ActiveModel?.ActiveObjectPath)
            && !IsPerspectivesActive && !IsTranslationsActive && !IsPartitionsActive && !IsCalculationGroupsActive
            && UIState.ExplorerViewMode != ExplorerViewMode.Tmdl
            && UIState.ExplorerViewMode != ExplorerViewMode.Bim
            && UIState.ExplorerViewMode != ExplorerViewMode.Health)
        {
            RenderPropertiesPanel(builder);
        }

        builder.CloseElement();
        builder.CloseElement();

        RenderStatusBar(builder);
        builder.CloseElement();
    }

    /// <summary>
    /// Draws both the Projects and the Branches pane. Both use the projects-pane class,
    /// _projectsPaneWidth and the projects-pane resize handler, so the two share one width. They
    /// are gated by different activities, so at most one is drawn per render.
    /// </summary>
    private void RenderSidePane<TPanel>(RenderTreeBuilder builder, string title, string collapseTooltip, Action collapse)
        where TPanel : IComponent
    {
        builder.OpenElement(140, "div");
        builder.AddAttribute(141, "class", "projects-pane");
        builder.AddAttribute(142, "style", WidthStyle(_projectsPaneWidth));

        builder.OpenElement(143, "div");
        builder.AddAttribute(144, "class", "projects-pane-resize-handle");
        // The mousedown starts the JavaScript-driven drag. Preventing the default stops the
        // browser from starting a text selection, and stopping propagation keeps the press from
        // reaching parent elements.
        builder.AddAttribute(145, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, StartProjectsPaneResize));
        builder.AddEventPreventDefaultAttribute(146, "onmousedown", true);
        builder.AddEventStopPropagationAttribute(147, "onmousedown", true);
        builder.CloseElement();

        builder.OpenElement(148, "div");
        builder.AddAttribute(149, "class", "pane-header");
        builder.OpenComponent<MudText>(150);
        builder.AddComponentParameter(151, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(152, "Class", "pane-title");
        builder.AddAttribute(153, "ChildContent", (RenderFragment)(b => b.AddContent(0, title)));
        builder.CloseComponent();
        builder.OpenComponent<MudTooltip>(154);
        builder.AddComponentParameter(155, "Text", collapseTooltip);
        builder.AddComponentParameter(156, "Placement", Placement.Left);
        builder.AddAttribute(157, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudIconButton>(0);
            b.AddComponentParameter(1, "Icon", CollapseIcon);
            b.AddComponentParameter(2, "Size", Size.Small);
            b.AddComponentParameter(3, "Color", Color.Default);
            b.AddComponentParameter(4, "Class", "pane-collapse-btn");
            // The collapse button calls the pane's toggle action on UIState, which raises
            // StateChanged and re-renders through OnStateChanged.
            b.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, collapse));
            b.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(158, "div");
        builder.AddAttribute(159, "class", "pane-body");
        // The pane's content component is created from the type argument with no parameters.
        builder.OpenComponent<TPanel>(160);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// A narrow bar that calls the same toggle action to reopen its pane. The title attribute gives
    /// hover text such as "Expand Projects", and the label is written vertically by the
    /// .collapsed-pane-label rule.
    /// </summary>
    private void RenderCollapsedBar(RenderTreeBuilder builder, string label, Action expand)
    {
        builder.OpenElement(170, "div");
        builder.AddAttribute(171, "class", "collapsed-pane-bar");
        builder.AddAttribute(172, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, expand));
        builder.AddAttribute(173, "title", "Expand " + label);
        builder.OpenElement(174, "span");
        builder.AddAttribute(175, "class", "collapsed-pane-label");
        builder.AddContent(176, label);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The resize handle comes after the sidebar content, on its right edge, which is why
    /// OnSidebarResize adds the drag delta.
    /// </summary>
    private void RenderSidebar(RenderTreeBuilder builder)
    {
        builder.OpenElement(180, "div");
        builder.AddAttribute(181, "class", "sidebar");
        builder.AddAttribute(182, "style", WidthStyle(_sidebarWidth));

        builder.OpenElement(183, "div");
        builder.AddAttribute(184, "class", "sidebar-pane-content");
        builder.OpenComponent<Sidebar>(185);
        // The sidebar receives the active activity as a parameter so it can switch its content
        // when the activity changes.
        builder.AddComponentParameter(186, "ActiveActivity", UIState.ActiveActivity);
        // Table previews requested from the sidebar go through OnPreviewTable, which may switch
        // the center view to Data mode first.
        builder.AddComponentParameter(187, "OnPreviewTable", EventCallback.Factory.Create<string>(this, OnPreviewTable));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(188, "div");
        builder.AddAttribute(189, "class", "sidebar-resize-handle");
        builder.AddAttribute(190, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, StartSidebarResize));
        builder.AddEventPreventDefaultAttribute(191, "onmousedown", true);
        builder.AddEventStopPropagationAttribute(192, "onmousedown", true);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The switch first handles activities that own the whole center area whether or not models are
    /// open; in Git an open diff replaces the commit graph. Other activities, or Editor with no
    /// open models, get the routed page Body. In Editor the order is: open diff, the four panel
    /// surfaces, code and health modes, diagram, and finally the grid as the default.
    /// </summary>
    private void RenderEditorContent(RenderTreeBuilder builder)
    {
        switch (UIState.ActiveActivity)
        {
            case ActivityType.Settings:
                builder.OpenComponent<SettingsView>(0);
                builder.CloseComponent();
                return;
            case ActivityType.Profiler:
                builder.OpenComponent<ProfilerPanel>(1);
                builder.CloseComponent();
                return;
            case ActivityType.Git:
                if (UIState.OpenDiff != null)
                {
                    RenderDiffViewer(builder);
                    return;
                }
                builder.OpenComponent<CommitGraphView>(2);
                builder.CloseComponent();
                return;
            case ActivityType.Ontology:
                builder.OpenComponent<OntologyEditorView>(3);
                builder.CloseComponent();
                return;
            case ActivityType.DaxQuery:
                builder.OpenComponent<DaxQueryPanel>(4);
                builder.CloseComponent();
                return;
        }

        // For example, the Projects activity is not in the switch above, so it always falls
        // through to Body.
        if (UIState.ActiveActivity != ActivityType.Editor || SessionService.OpenModels.Count == 0)
        {
            builder.AddContent(5, Body);
            return;
        }

        // An open diff takes precedence over every object panel and view mode in the Editor
        // activity.
        if (UIState.OpenDiff != null)
        {
            RenderDiffViewer(builder);
            return;
        }

        // The panel surfaces are tested in the same order as in ClassifyActiveSurface, so the
        // tracked surface matches the view drawn.
        if (IsPerspectivesActive)
        {
            builder.OpenComponent<PerspectivesPanel>(6);
            builder.CloseComponent();
            return;
        }

        if (IsTranslationsActive)
        {
            builder.OpenComponent<TranslationEditor>(7);
            builder.CloseComponent();
            return;
        }

        if (IsPartitionsActive)
        {
            builder.OpenComponent<PartitionsPanel>(8);
            builder.CloseComponent();
            return;
        }

        if (IsCalculationGroupsActive)
        {
            builder.OpenComponent<CalculationGroupPanel>(9);
            builder.CloseComponent();
            return;
        }

        // Tmdl and Bim share one code view, which is told which of the two to show through its
        // Mode parameter.
        if (UIState.ExplorerViewMode == ExplorerViewMode.Tmdl || UIState.ExplorerViewMode == ExplorerViewMode.Bim)
        {
            builder.OpenComponent<ModelCodeView>(10);
            builder.AddComponentParameter(11, "Mode", UIState.ExplorerViewMode);
            builder.CloseComponent();
            return;
        }

        if (UIState.ExplorerViewMode == ExplorerViewMode.Health)
        {
            builder.OpenComponent<ModelHealthDashboard>(12);
            builder.CloseComponent();
            return;
        }

        if (UIState.ExplorerViewMode == ExplorerViewMode.Diagram)
        {
            builder.OpenComponent<Components.Diagram.RelationshipsDiagram>(13);
            builder.CloseComponent();
            return;
        }

        // Data mode, and any view mode not matched above, shows the grid. It receives the toggle
        // callback and the current visibility so it can offer its own properties toggle.
        builder.OpenComponent<AldaNo.UI.Components.GridViewLayout>(14);
        builder.AddComponentParameter(15, "OnTogglePropertiesPanel", EventCallback.Factory.Create(this, TogglePropertiesPanel));
        builder.AddComponentParameter(16, "PropertiesPanelVisible", _propertiesPanelVisible);
        builder.AddComponentReferenceCapture(17, value => _gridViewLayout = (AldaNo.UI.Components.GridViewLayout)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// Shared by the Git activity and the Editor activity. Closing calls CloseDiffView and staging
    /// calls OnDiffFileStaged.
    /// </summary>
    private void RenderDiffViewer(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DiffViewerTab>(20);
        builder.AddComponentParameter(21, "DiffState", UIState.OpenDiff);
        builder.AddComponentParameter(22, "OnClose", EventCallback.Factory.Create(this, CloseDiffView));
        builder.AddComponentParameter(23, "OnFileStaged", EventCallback.Factory.Create(this, OnDiffFileStaged));
        builder.CloseComponent();
    }

    /// <summary>
    /// Called by the ErrorBoundary with the exception thrown by its child content. The panel logs
    /// it, shows its message, and offers a Try Again button wired to RecoverFromRenderError.
    /// </summary>
    private RenderFragment RenderErrorContent(Exception renderException) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "render-error-panel");
        // Logging happens while rendering. LogRenderError's same-instance check keeps repeated
        // renders of one failure to a single log entry.
        LogRenderError(renderException);

        builder.OpenComponent<MudIcon>(2);
        builder.AddComponentParameter(3, "Icon", RenderErrorIcon);
        builder.AddComponentParameter(4, "Size", Size.Large);
        builder.AddComponentParameter(5, "Color", Color.Error);
        builder.CloseComponent();

        builder.OpenComponent<MudText>(6);
        builder.AddComponentParameter(7, "Typo", Typo.body1);
        builder.AddComponentParameter(8, "Class", "mt-2");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Something went wrong displaying this view.")));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(10);
        builder.AddComponentParameter(11, "Typo", Typo.caption);
        builder.AddComponentParameter(12, "Color", Color.Secondary);
        builder.AddComponentParameter(13, "Class", "mt-1");
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(b => b.AddContent(0, renderException.Message)));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(15);
        builder.AddComponentParameter(16, "Variant", Variant.Outlined);
        builder.AddComponentParameter(17, "Size", Size.Small);
        builder.AddComponentParameter(18, "Color", Color.Primary);
        builder.AddComponentParameter(19, "Class", "mt-3");
        builder.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RecoverFromRenderError));
        builder.AddAttribute(21, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Try Again")));
        builder.CloseComponent();

        builder.CloseElement();
    };

    /// <summary>
    /// The resize handle is placed first, on the panel's left edge, which is why OnPropertiesResize
    /// subtracts the drag delta. The close button uses TogglePropertiesPanel, so closing here is
    /// saved to settings like any other toggle.
    /// </summary>
    private void RenderPropertiesPanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(220, "div");
        builder.AddAttribute(221, "class", "properties-panel");
        builder.AddAttribute(222, "style", WidthStyle(_propertiesPanelWidth));

        builder.OpenElement(223, "div");
        builder.AddAttribute(224, "class", "properties-resize-handle");
        builder.AddAttribute(225, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, StartPropertiesResize));
        builder.AddEventPreventDefaultAttribute(226, "onmousedown", true);
        builder.AddEventStopPropagationAttribute(227, "onmousedown", true);
        builder.CloseElement();

        builder.OpenElement(228, "div");
        builder.AddAttribute(229, "class", "properties-panel-content");

        builder.OpenElement(230, "div");
        builder.AddAttribute(231, "class", "properties-header");
        builder.OpenComponent<MudText>(232);
        builder.AddComponentParameter(233, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(234, "Class", "properties-title");
        builder.AddAttribute(235, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Properties")));
        builder.CloseComponent();
        builder.OpenComponent<MudIconButton>(236);
        builder.AddComponentParameter(237, "Icon", CloseIcon);
        builder.AddComponentParameter(238, "Size", Size.Small);
        builder.AddComponentParameter(239, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePropertiesPanel));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(240, "div");
        builder.AddAttribute(241, "class", "properties-content");
        builder.OpenComponent<ObjectEditorPanel>(242);
        // Preview requests from the object editor take the same path as sidebar previews.
        builder.AddComponentParameter(243, "OnPreviewRequested", EventCallback.Factory.Create<string>(this, OnPreviewRequested));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Static and parameterless because the status bar component gets its data on its own.
    /// Sequences 400-405 recur across screens, but only one screen is drawn per render.
    /// </summary>
    private static void RenderStatusBar(RenderTreeBuilder builder)
    {
        builder.OpenElement(400, "div");
        builder.AddAttribute(401, "class", "status-bar");
        builder.OpenComponent<StatusBar>(402);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Invariant culture keeps "." as the decimal separator, so 312.5 becomes "width: 312.5px;"
    /// even under a locale that would write "312,5", which CSS would reject.
    /// </summary>
    private static string WidthStyle(double width) =>
        "width: " + width.ToString(CultureInfo.InvariantCulture) + "px;";

    /// <summary>
    /// Compares by reference, so a new exception instance is logged again even if its message
    /// matches the previous one.
    /// </summary>
    private void LogRenderError(Exception ex)
    {
        if (ex == _lastLoggedRenderError) return;
        _lastLoggedRenderError = ex;
        DebugLogService.LogError("MainLayout", $"Render error: {ex.Message}", ex.ToString());
    }

    /// <summary>
    /// Recover clears the boundary's error state so its child content renders again. If the view
    /// throws again, the error panel returns.
    /// </summary>
    private void RecoverFromRenderError()
    {
        _errorBoundary?.Recover();
    }

    /// <summary>
    /// Attaches every event handler detached in Dispose, then loads the saved visibility and widths
    /// before the first render so the layout starts at the stored sizes. UIState.StateChanged and
    /// SessionService.SessionChanged both go to OnStateChanged.
    /// </summary>
    protected override void OnInitialized()
    {
        UIState.StateChanged += OnStateChanged;
        SessionService.SessionChanged += OnStateChanged;
        SessionService.ModelAdded += OnModelAdded;
        ModelService.ModelSaved += OnModelSaved;
        DeploymentService.Deployed += OnDeployed;
        ThemeService.ThemeChanged += OnThemeChanged;
        LicensingService.StatusChanged += OnLicenseChanged;
        AppHandshakeService.AppBlocked += OnAppBlocked;

        _propertiesPanelVisible = SettingsService.Settings.PropertiesPanelVisible;
        // Only a floor is applied here. A stored 100 becomes 250, while a stored 1000 stays 1000:
        // the stylesheet's max-width of 800px caps what is drawn, and the first drag clamps the
        // field to 800.
        _propertiesPanelWidth = Math.Max(250, SettingsService.Settings.PropertiesPanelWidth);
        // A stored 150 becomes 200 and a stored 900 becomes 600, the same range the drag handler
        // enforces.
        _sidebarWidth = Math.Clamp(SettingsService.Settings.SidebarWidth, 200, 600);
        // A stored 100 becomes 180 and a stored 700 becomes 500.
        _projectsPaneWidth = Math.Clamp(SettingsService.Settings.ProjectsPaneWidth, 180, 500);

        // Boot-time feature state: record what is configured.
        TrackTheme();
        // The properties panel is recorded at boot only when it starts visible. Later reports come
        // from TogglePropertiesPanel when it is shown again.
        if (_propertiesPanelVisible) FeatureTracker.TrackFeature("properties-panel");

        // Background fetch for the Source Control activity.
        GitAutoFetch.Start();
        // Saves the changed open models while the autosave setting is on.
        EditPersistence.StartAutoSave();

        // Working-server auto-deploy: shell needs the start/finish toasts, since the deploy
        // runs in a service with no Blazor UI of its own.
        AutoDeploy.DeployStarted += OnAutoDeployStarted;
        AutoDeploy.DeployFinished += OnAutoDeployFinished;
    }

    /// <summary>
    /// Runs the consent prompt once, after the first render, and only while the persisted
    /// TelemetryConsentPrompted flag is false. The first render may be any screen, the splash
    /// included. Backdrop clicks and Escape are disabled, so the dialog closes only through its own
    /// buttons.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender || _consentPromptShown) return;
        if (SettingsService.Settings.TelemetryConsentPrompted) return;

        _consentPromptShown = true;
        var options = new DialogOptions
        {
            BackdropClick = false,
            CloseOnEscapeKey = false,
            MaxWidth = MudBlazor.MaxWidth.ExtraSmall,
        };
        await DialogService.ShowAsync<Components.Dialogs.TelemetryConsentDialog>(
            "Help improve AldaNo", options);
    }

    /// <summary>
    /// InvokeAsync runs the toast on the component's dispatcher whichever thread raised the event.
    /// The returned task is discarded.
    /// </summary>
    private void OnAutoDeployStarted(OpenModelState model)
    {
        _ = InvokeAsync(() =>
            Notifications.Add(
                $"Deploying '{model.DisplayName}' to the working server…",
                Severity.Normal));
    }

    /// <summary>
    /// Only Deployed and Failed outcomes produce a toast. A failure with a null error tells the
    /// user to check the debug log.
    /// </summary>
    private void OnAutoDeployFinished(OpenModelState model, AutoDeployOutcome outcome, string? error)
    {
        _ = InvokeAsync(() =>
        {
            switch (outcome)
            {
                case AutoDeployOutcome.Deployed:
                    Notifications.Add(
                        $"'{model.DisplayName}' is ready on the working server.",
                        Severity.Success);
                    break;
                case AutoDeployOutcome.Failed:
                    Notifications.Add(
                        $"Couldn't deploy '{model.DisplayName}' to the working server: {error ?? "see the debug log"}",
                        Severity.Warning);
                    break;
                // Other outcomes get no toast.
            }
        });
    }

    /// <summary>
    /// Records whether the model was newly created or opened, starts the repair offers, then toasts
    /// any load warnings.
    /// </summary>
    private void OnModelAdded(OpenModelState model)
    {
        FeatureTracker.TrackFeature(model.IsNewlyCreated ? "model-created" : "model-opened");

        // Not awaited, so the load warnings below are toasted at once while the first repair
        // dialog may still be open. Each offer catches and logs its own exceptions.
        OfferModelRepairsAsync(model);
        if (model.LoadWarnings.Count == 0) return;

        foreach (var warning in model.LoadWarnings)
            Notifications.Add(warning, Severity.Warning);
        // Cleared after toasting so these warnings are shown only once for this model state.
        model.LoadWarnings.Clear();
    }

    // Serial on purpose: the second offer sees what the first one changed.
    private async Task OfferModelRepairsAsync(Core.Models.OpenModelState model)
    {
        // Each offer returns early when its model has nothing to repair, so the user sees zero,
        // one or two dialogs.
        await OfferConnectionHarvestAsync(model);
        await OfferInlineConnectionHealAsync(model);
    }

    // A model with no named data sources whose connections live only inside table queries:
    // offer to create the data sources and repoint the queries at them.
    private async Task OfferConnectionHarvestAsync(Core.Models.OpenModelState model)
    {
        // Any exception from the harvester, dialog or services is written to the debug log and not
        // shown to the user.
        try
        {
            var modelDef = model.TomModel?.Model;
            // Runs only for a loaded model with zero named data sources. A model with even one
            // data source is skipped.
            if (modelDef == null || modelDef.DataSources.Count > 0) return;

            var harvest = ModelConnectionHarvester.Harvest(modelDef);
            if (harvest.Connections.Count == 0) return;

            var n = harvest.Connections.Count;
            // Joined with "', '" and wrapped in outer quotes in the message, so two names A and B
            // read as 'A', 'B'.
            var names = string.Join("', '", harvest.Connections.Select(c => c.Name));
            // With one connection the text reads "its 1 connection (...) lives"; with three it
            // reads "its 3 connections (...) live".
            var confirmed = await DialogService.ShowMessageBoxAsync(
                "Set Up Data Sources",
                $"'{model.DisplayName}' has no named data sources — its {n} connection{(n == 1 ? "" : "s")} " +
                $"('{names}') live{(n == 1 ? "s" : "")} only inside table queries. " +
                "Without named data sources, Refresh Schema and per-environment connection swapping " +
                "at publish can't work. Create them as named data sources and point the queries at them?",
                yesText: "Set Up Data Sources", cancelText: "Not Now");
            // The message box returns a nullable bool. Only an explicit true continues, so Not Now
            // or dismissing leaves the model untouched.
            if (confirmed != true) return;

            // When the model has no environment profiles, a "Development" profile is created first
            // with the service's fixed auto-created id, so the data sources are added with at
            // least one environment present.
            var envs = EnvironmentService.GetEnvironments(model);
            if (envs == null || envs.Profiles.Count == 0)
                EnvironmentService.AddEnvironment(
                    model, "Development",
                    idOverride: Core.Services.EnvironmentService.AutoCreatedEnvironmentId);

            // Each harvested connection becomes a named data source with its name, connector type
            // and properties.
            foreach (var h in harvest.Connections)
                EnvironmentService.AddDataSource(model, h.Name, h.ConnectorType, h.Properties);

            // Core reports the changed list; the UI only names the count.
            var healed = InlinePartitionConnectionHealer.Heal(modelDef);
            // Partitions and shared expressions are both repointed at the new data sources. Only
            // their counts are used, in the log line below.
            var healedExpressions = InlinePartitionConnectionHealer.HealExpressions(modelDef);

            // The changes exist only in memory until the model is saved, so the model is marked
            // dirty and the toast asks for a save.
            SessionService.MarkDirty(model.Id, isDirty: true);
            // Connections the harvester could not parse stay inline and are listed only in this
            // log entry, not in the toast.
            DebugLogService.Log("MainLayout",
                $"Harvested {harvest.Connections.Count} connection(s) in '{model.DisplayName}' ('{names}'); " +
                $"rewrote {healed.Count} partition(s) + {healedExpressions.Count} shared expression(s)" +
                (harvest.Unparsed.Count > 0
                    ? "; left inline: " + string.Join(", ", harvest.Unparsed) : ""));

            Notifications.Add(
                $"Created {n} data source{(n == 1 ? "" : "s")} and updated the queries to use " +
                "them — save the model to keep the change.", Severity.Success);
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("MainLayout", $"Data-source setup offer failed: {ex.Message}", ex.ToString());
        }
    }

    /// <summary>
    /// Runs after the data-source setup offer, on the same model definition. It looks for
    /// partitions whose queries carry their own copy of a connection instead of referencing a named
    /// one.
    /// </summary>
    private async Task OfferInlineConnectionHealAsync(Core.Models.OpenModelState model)
    {
        try
        {
            var modelDef = model.TomModel?.Model;
            if (modelDef == null) return;

            var found = InlinePartitionConnectionHealer.Find(modelDef);
            if (found.Count == 0) return;

            // Lists at most five distinct table names, while the message count is the number of
            // entries found. Three entries in two tables read "3 table queries (A, B)".
            var tables = string.Join(", ", found.Select(h => h.TableName).Distinct().Take(5));
            // All distinct data source names are listed, with no limit.
            var sources = string.Join("', '", found.Select(h => h.DataSourceName).Distinct());

            // As in the setup offer, only an explicit true from the message box continues.
            bool? confirmed = await DialogService.ShowMessageBoxAsync(
                "Model Needs Repair",
                $"'{model.DisplayName}' has {found.Count} table quer{(found.Count == 1 ? "y" : "ies")} ({tables}) " +
                $"embedding their own copy of the connection instead of referencing the model's named " +
                $"connection ('{sources}'). Ignoring this can cause strange behavior — for example, " +
                "publishing to another environment can attach the old connection alongside the right one. " +
                "Would you like to fix this issue now?",
                yesText: "Fix Model", cancelText: "Not Now");
            if (confirmed != true) return;

            var healed = InlinePartitionConnectionHealer.Heal(modelDef);
            // The repair is in memory only until saved, hence the dirty mark and the save reminder
            // in the toast.
            SessionService.MarkDirty(model.Id, isDirty: true);
            DebugLogService.Log("MainLayout",
                $"Healed {healed.Count} inline partition connection(s) in '{model.DisplayName}': " +
                string.Join(", ", healed.Select(h => $"{h.TableName}/{h.PartitionName}→#\"{h.DataSourceName}\"")));
            Notifications.Add(
                $"Fixed {healed.Count} table connection(s) to reference the named connection — " +
                "save the model to keep the repair.", Severity.Success);
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("MainLayout", $"Inline-connection repair offer failed: {ex.Message}", ex.ToString());
        }
    }

    /// <summary>
    /// Reports each save, with no duplicate suppression.
    /// </summary>
    private void OnModelSaved(OpenModelState _)
    {
        FeatureTracker.TrackFeature("model-saved");
    }

    /// <summary>
    /// Reports each deployment, with no duplicate suppression.
    /// </summary>
    private void OnDeployed(DeploymentResult _)
    {
        FeatureTracker.TrackFeature("publish");
    }

    private void OnThemeChanged() => TrackTheme();

    /// <summary>
    /// The first call, from OnInitialized, always reports. Later calls report only when dark and
    /// light actually change.
    /// </summary>
    private void TrackTheme()
    {
        var dark = ThemeService.IsDarkTheme;
        if (_lastTrackedDark == dark) return;
        _lastTrackedDark = dark;
        FeatureTracker.TrackFeature(dark ? "theme-dark" : "theme-light");
    }

    /// <summary>
    /// Status events come from the licensing service outside the render flow, so the re-render is
    /// marshalled through InvokeAsync and can switch the whole screen.
    /// </summary>
    private void OnLicenseChanged()
    {
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// A block can arrive at any time and replaces whatever screen is showing on the next render.
    /// </summary>
    private void OnAppBlocked()
    {
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The first StateHasChanged shows the spinner before the await. The second restores the button
    /// afterwards. A status change from the retry also arrives through OnLicenseChanged.
    /// </summary>
    private async Task RetryTrialRegistration()
    {
        _isRetrying = true;
        StateHasChanged();

        await LicensingService.RetryTrialRegistrationAsync();

        _isRetrying = false;
        StateHasChanged();
    }

    /// <summary>
    /// Ends first launch so the welcome overlay will not appear, and selects the Settings activity
    /// before re-rendering.
    /// </summary>
    private void SwitchToLicenseEntry()
    {
        LicensingService.CompleteFirstLaunch();
        UIState.ShowActivity(ActivityType.Settings);
        StateHasChanged();
    }

    /// <summary>
    /// Ending first launch makes BuildRenderTree fall through to the workspace on the next render.
    /// </summary>
    private void OnWelcomeContinue()
    {
        LicensingService.CompleteFirstLaunch();
        StateHasChanged();
    }

    /// <summary>
    /// Like OnWelcomeContinue, but it also lands on the Settings activity.
    /// </summary>
    private void OnOpenLicense()
    {
        LicensingService.CompleteFirstLaunch();
        UIState.ShowActivity(ActivityType.Settings);
        StateHasChanged();
    }

    /// <summary>
    /// Re-reads visibility from settings so a change to that setting made outside this component is
    /// picked up. Surface tracking runs before the re-render is queued.
    /// </summary>
    private void OnStateChanged()
    {
        _propertiesPanelVisible = SettingsService.Settings.PropertiesPanelVisible;
        TrackActiveSurface();
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Only a change of bucket is reported. A null bucket is skipped and leaves the last bucket in
    /// place, so returning to the same surface after a null one is not reported again.
    /// </summary>
    private void TrackActiveSurface()
    {
        var surface = ClassifyActiveSurface();
        if (surface == null || surface == _lastTrackedFeature) return;
        _lastTrackedFeature = surface;
        FeatureTracker.TrackFeature(surface);
    }

    // The active surface as a feature bucket: one per editor object type rather than one
    // generic "editor". null = a surface with no bucket, which contributes nothing.
    private string? ClassifyActiveSurface()
    {
        // Whole-screen activities map straight to a bucket, whatever model state there is.
        switch (UIState.ActiveActivity)
        {
            case ActivityType.Settings: return "settings";
            case ActivityType.Git: return "git";
            case ActivityType.Profiler: return "profiler";
            case ActivityType.Projects: return "projects";
            case ActivityType.Ontology: return "ontology";
            case ActivityType.DaxQuery: return "dax-query";
        }

        // Any other non-Editor activity, and Editor with no open models, has no bucket.
        if (UIState.ActiveActivity != ActivityType.Editor) return null;
        if (SessionService.OpenModels.Count == 0) return null;
        var active = SessionService.ActiveModel?.ActiveObjectPath;

        // The panel surfaces first, before the per-object paths.
        if (IsPerspectivesActive) return "editor-perspective";
        if (IsTranslationsActive) return "editor-translation";
        if (IsPartitionsActive) return "editor-partitions";
        if (IsCalculationGroupsActive) return "editor-calculation-group";
        if (string.IsNullOrEmpty(active)) return null;

        // "Tables/Sales/Measures/Total" splits into four parts with "Measures" at index 2, giving
        // "editor-measure". "Tables/Sales" gives "editor-table", while "Tables/Sales/Columns",
        // with three parts, matches nothing and returns null.
        var path = active.Split('/');
        if (active == "Model") return "editor-model-settings";
        if (path[0] == "Relationships") return "editor-relationship";
        // A bare "Roles" or "Environments" path, with one part, gets no bucket. Only a specific
        // role or environment does.
        if (path[0] == "Roles" && path.Length > 1) return "editor-role";
        if (path[0] == "Environments" && path.Length > 1) return "editor-environment";
        if (path[0] == "Tables" && path.Length == 2) return "editor-table";
        // Tables/{t}/Measures/{m}, Tables/{t}/Columns/{c}, Tables/{t}/Hierarchies/{h}.
        if (path[0] == "Tables" && path.Length >= 4)
            return path[2] switch
            {
                "Measures" => "editor-measure",
                "Columns" => "editor-column",
                "Hierarchies" => "editor-hierarchy",
                _ => null,
            };
        return null;
    }

    /// <summary>
    /// In Settings the sidebar is never shown, regardless of its visibility flag.
    /// </summary>
    private bool ShouldShowSidebar()
    {
        return UIState.SidebarVisible && UIState.ActiveActivity != ActivityType.Settings;
    }

    /// <summary>
    /// The Projects pane belongs to the Editor activity only.
    /// </summary>
    private bool ShouldShowProjectsPane()
    {
        return UIState.ProjectsPaneVisible && UIState.ActiveActivity == ActivityType.Editor;
    }

    /// <summary>
    /// The Branches pane belongs to the Git activity only.
    /// </summary>
    private bool ShouldShowGitBranchesPane()
    {
        return UIState.GitBranchesPaneVisible && UIState.ActiveActivity == ActivityType.Git;
    }

    /// <summary>
    /// Used as the collapsed sidebar's label. Activities not listed get an empty label.
    /// </summary>
    private string GetSidebarTitle()
    {
        return UIState.ActiveActivity switch
        {
            ActivityType.Editor => "Models",
            ActivityType.Git => "Source Control",
            ActivityType.Ontology => "Ontology",
            ActivityType.DaxQuery => "DAX Query",
            _ => ""
        };
    }

    /// <summary>
    /// Switches to Data mode first and lets the grid render, so the preview goes to the grid now on
    /// screen.
    /// </summary>
    private async Task OnPreviewTable(string tableName)
    {
        // When Data mode is already active, the grid captured earlier is used straight away.
        if (UIState.ExplorerViewMode != ExplorerViewMode.Data)
        {
            UIState.SetExplorerViewMode(ExplorerViewMode.Data);
            // Cleared so that a grid instance from an earlier render is not used. Only a grid
            // captured after this switch receives the preview.
            _gridViewLayout = null;
            StateHasChanged();
            // Yielding lets the queued render run, so the new grid can be created and its
            // reference captured before the check below.
            await Task.Yield();
        }

        // If no grid was captured, the preview request is dropped without notice.
        if (_gridViewLayout != null)
        {
            await _gridViewLayout.ShowPreviewAsync(tableName);
        }
    }

    /// <summary>
    /// Lets the properties panel share the sidebar's preview path, including the switch to Data
    /// mode.
    /// </summary>
    private Task OnPreviewRequested(string tableName) => OnPreviewTable(tableName);

    /// <summary>
    /// Writes the new state to both the field and settings, then saves. The re-render comes from
    /// the event callback that invoked this method, so StateHasChanged is not called here.
    /// </summary>
    private async Task TogglePropertiesPanel()
    {
        _propertiesPanelVisible = !_propertiesPanelVisible;
        SettingsService.Settings.PropertiesPanelVisible = _propertiesPanelVisible;
        if (_propertiesPanelVisible) FeatureTracker.TrackFeature("properties-panel");
        await SettingsService.SaveAsync();
    }

    /// <summary>
    /// Hands JavaScript a DotNetObjectReference so it can call the [JSInvokable] resize methods
    /// below on this instance.
    /// </summary>
    private async Task StartPropertiesResize(MouseEventArgs e)
    {
        _isResizing = true;
        await JS.InvokeVoidAsync("startPropertiesPanelResize", DotNetObjectReference.Create(this));
    }

    [JSInvokable]
    public async Task OnPropertiesResize(double deltaX)
    {
        // Calls that arrive after EndPropertiesResize are ignored.
        if (!_isResizing) return;

        // Properties panel: drag handle sits on its left and growing the panel widens to the
        // LEFT, so the delta is subtracted.
        _propertiesPanelWidth = Math.Clamp(_propertiesPanelWidth - deltaX, 250, 800);
        // Deltas accumulate into the field, so each delta counts as movement since the previous
        // call. From 400, a delta of 30 gives 370, and a delta of -500 gives 900, which is clamped
        // to 800.
        StateHasChanged();
    }

    [JSInvokable]
    public async Task EndPropertiesResize()
    {
        _isResizing = false;
        // Saved as the double it holds. The other two panes cast their widths to int before
        // saving.
        SettingsService.Settings.PropertiesPanelWidth = _propertiesPanelWidth;
        await SettingsService.SaveAsync();
    }

    private async Task StartProjectsPaneResize(MouseEventArgs e)
    {
        _isProjectsPaneResizing = true;
        // The JavaScript side receives this instance and reports movement through
        // OnProjectsPaneResize.
        await JS.InvokeVoidAsync("startProjectsPaneResize", DotNetObjectReference.Create(this));
    }

    [JSInvokable]
    public void OnProjectsPaneResize(double deltaX)
    {
        if (!_isProjectsPaneResizing) return;

        // Handle sits on the pane's right edge: dragging right widens, so the delta is added.
        _projectsPaneWidth = Math.Clamp(_projectsPaneWidth + deltaX, 180, 500);
        // From 240, a delta of 300 gives 540, which is clamped to 500. Each call re-renders so the
        // inline width follows the pointer.
        StateHasChanged();
    }

    [JSInvokable]
    public async Task EndProjectsPaneResize()
    {
        _isProjectsPaneResizing = false;
        // The cast truncates, so 312.7 is stored as 312.
        SettingsService.Settings.ProjectsPaneWidth = (int)_projectsPaneWidth;
        await SettingsService.SaveAsync();
    }

    private async Task StartSidebarResize(MouseEventArgs e)
    {
        _isSidebarResizing = true;
        // The JavaScript side receives this instance and reports movement through OnSidebarResize.
        await JS.InvokeVoidAsync("startSidebarResize", DotNetObjectReference.Create(this));
    }

    [JSInvokable]
    public void OnSidebarResize(double deltaX)
    {
        if (!_isSidebarResizing) return;

        // Handle sits on the sidebar's right edge: dragging right widens, so the delta is added.
        _sidebarWidth = Math.Clamp(_sidebarWidth + deltaX, 200, 600);
        // From 280, a delta of -100 gives 180, which is clamped to 200, the stylesheet's
        // min-width.
        StateHasChanged();
    }

    [JSInvokable]
    public async Task EndSidebarResize()
    {
        _isSidebarResizing = false;
        // Truncated to int like the projects pane width.
        SettingsService.Settings.SidebarWidth = (int)_sidebarWidth;
        await SettingsService.SaveAsync();
    }

    /// <summary>
    /// With OpenDiff null, the next render falls back to the commit graph in Git, or to the
    /// Editor's normal view.
    /// </summary>
    private void CloseDiffView()
    {
        UIState.OpenDiff = null;
    }

    private void OnDiffFileStaged()
    {
        // Invalidate file caches so staged states refresh in the sidebar
        SessionService.NotifySessionChanged();
    }

    /// <summary>
    /// Detaches every handler attached in OnInitialized, including the two auto-deploy events, so
    /// the services stop calling into this component.
    /// </summary>
    public void Dispose()
    {
        UIState.StateChanged -= OnStateChanged;
        SessionService.SessionChanged -= OnStateChanged;
        SessionService.ModelAdded -= OnModelAdded;
        ModelService.ModelSaved -= OnModelSaved;
        DeploymentService.Deployed -= OnDeployed;
        ThemeService.ThemeChanged -= OnThemeChanged;
        LicensingService.StatusChanged -= OnLicenseChanged;
        AppHandshakeService.AppBlocked -= OnAppBlocked;
        AutoDeploy.DeployStarted -= OnAutoDeployStarted;
        AutoDeploy.DeployFinished -= OnAutoDeployFinished;
    }
}
