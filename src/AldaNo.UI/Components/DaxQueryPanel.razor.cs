/*
 * Hand-built Blazor render tree for a multi-tab DAX query editor: the user edits and runs queries
 * against the model and target chosen in the shared DaxQuerySessionState, and the result shows as
 * a scalar, a paged grid or an error. Tab metadata lives in _tabs and is saved through
 * ISettingsService, while each tab's editor text, result and busy flag live in _tabStates under
 * the same tab id, so every add or remove has to touch both. Running a query records the session's
 * model and target on the active tab, deploys the working model first when that is the target,
 * then calls IProcessingService.ExecuteDaxAsync; switching tabs pushes the tab's recorded model
 * and target back into the session. JavaScript drives the two splitters through the JSInvokable
 * resize callbacks, and a docked DaxAssistantPanel can pull query context, insert DAX or be asked
 * to repair a failed query. Session and new-query events are subscribed in OnInitialized and
 * released in Dispose.
 */
using System.Collections.Generic;
using System.Globalization;
using BelveFen.TelemetryForge.Desktop;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using AldaNo.Core.Connectors;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Ai;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Services;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace AldaNo.UI.Components
{
    /// <summary>
    /// Implements IDisposable so the event subscriptions made in OnInitialized, and the debounce
    /// timer, are released when the component is torn down.
    /// </summary>
    public class DaxQueryPanel : ComponentBase, IDisposable
    {
        [Inject] private INativeDialogService NativeDialog { get; set; } = null!;
        [Inject] private DaxResultExportService DaxExport { get; set; } = null!;
        [Inject] private DaxAssistantService DaxAssistant { get; set; } = null!;
        [Inject] private IFeatureTracker FeatureTracker { get; set; } = null!;
        [Inject] private DebugLogService DebugLogService { get; set; } = null!;
        [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
        [Inject] private IDialogService DialogService { get; set; } = null!;
        [Inject] private NotificationService Notifications { get; set; } = null!;
        [Inject] private DaxQuerySessionState DaxSession { get; set; } = null!;
        [Inject] private ModelSessionService SessionService { get; set; } = null!;
        [Inject] private ISettingsService SettingsService { get; set; } = null!;
        [Inject] private IProcessingService ProcessingService { get; set; } = null!;

        /// <summary>
        /// Lower bound for the editor pane height in pixels; the upper bound of 2000 is written
        /// inline where the height is clamped, both at load and during a drag.
        /// </summary>
        private const int DaxEditorMinHeight = 80;
        /// <summary>
        /// Bounds for the docked assistant width in pixels, applied to the saved width at load and
        /// to every drag step.
        /// </summary>
        private const int AssistantMinWidth = 260;
        private const int AssistantMaxWidth = 900;

        /// <summary>
        /// SVG path markup handed to MudIcon, MudButton and MudMenuItem as icon content; each
        /// string is rendered as-is inside an svg element.
        /// </summary>
        private const string AddIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>";
        private const string RunIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M8 5v14l11-7z\"/>";
        private const string FormatIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15 15H3v2h12v-2zm0-8H3v2h12V7zM3 13h18v-2H3v2zm0 8h18v-2H3v2zM3 3v2h18V3H3z\"/>";
        private const string ClearIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z\"/>";
        private const string ImpersonateIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M11.99 2c-5.52 0-10 4.48-10 10s4.48 10 10 10 10-4.48 10-10-4.48-10-10-10zm3.61 6.34c1.07 0 1.93.86 1.93 1.93 0 1.07-.86 1.93-1.930 1.93-1.07 0-1.93-.86-1.93-1.93-.01-1.07.86-1.93 1.93-1.93zm-6-1.58c1.3 0 2.36 1.06 2.36 2.36 0 1.3-1.06 2.36-2.36 2.36s-2.36-1.06-2.36-2.36c0-1.31 1.05-2.36 2.36-2.36zm0 9.13v3.75c-2.4-.75-4.3-2.6-5.14-4.96 1.05-1.12 3.67-1.69 5.14-1.69.53 0 1.2.08 1.9.22-1.64.87-1.9 2.02-1.9 2.68zM11.99 20c-.27 0-.53-.01-.79-.04v-4.07c0-1.42 2.94-2.13 4.4-2.13 1.07 0 2.92.39 3.84 1.15-1.17 2.97-4.06 5.09-7.45 5.09z\"/>";
        private const string AssistantIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 9l1.25-2.75L23 5l-2.75-1.25L19 1l-1.25 2.75L15 5l2.75 1.25L19 9zm-7.5.5L9 4 6.5 9.5 1 12l5.5 2.5L9 20l2.5-5.5L17 12l-5.5-2.5zM19 15l-1.25 2.75L15 19l2.75 1.25L19 23l1.25-2.75L23 19l-2.75-1.25L19 15z\"/>";
        private const string CodeIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M9.4 16.6L4.8 12l4.6-4.6L8 6l-6 6 6 6 1.4-1.4zm5.2 0l4.6-4.6-4.6-4.6L16 6l6 6-6 6-1.4-1.4z\"/>";
        private const string DownloadIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 9h-4V3H9v6H5l7 7 7-7zM5 18v2h14v-2H5z\"/>";
        private const string CsvIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M8 16h8v2H8zm0-4h8v2H8zm6-10H6c-1.1 0-2 .9-2 2v16c0 1.1.89 2 1.99 2H18c1.1 0 2-.9 2-2V8l-6-6zm4 18H6V4h7v5h5v11z\"/>";
        private const string TableIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 3H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h15c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm0 2v3H5V5h15zm-5 14h-5v-9h5v9zM5 10h3v9H5v-9zm12 9v-9h3v9h-3z\"/>";

        /// <summary>
        /// Emitted once at the end of BuildRenderTree as raw markup. The class names here must
        /// match the strings passed to "class" attributes in the Render methods, because the layout
        /// (flex column, fixed editor pane, stretching results) depends on them.
        /// </summary>
        private const string PanelStyles = """
<style>
    .dax-query-layout {
        display: flex;
        flex-direction: row;
        height: 100%;
        overflow: hidden;
    }

    .dax-query-panel {
        display: flex;
        flex-direction: column;
        flex: 1;
        min-width: 0;
        height: 100%;
        overflow: hidden;
    }

    .dax-assistant-dock {
        flex-shrink: 0;
        border-left: 1px solid var(--mud-palette-lines-default);
        overflow: hidden;
    }

    .dax-assistant-splitter {
        width: 5px;
        flex-shrink: 0;
        cursor: col-resize;
        background: var(--mud-palette-lines-default);
    }
    .dax-assistant-splitter:hover {
        background: var(--mud-palette-primary);
    }

    .query-tab-bar {
        display: flex;
        align-items: stretch;
        border-bottom: 1px solid var(--mud-palette-lines-default);
        background: var(--mud-palette-surface);
        flex-shrink: 0;
        overflow-x: auto;
        min-height: 32px;
    }

    .query-tab {
        display: flex;
        align-items: center;
        gap: 6px;
        padding: 4px 12px;
        cursor: pointer;
        font-size: 12px;
        border-right: 1px solid var(--mud-palette-lines-default);
        white-space: nowrap;
        user-select: none;
        color: var(--mud-palette-text-secondary);
    }

    .query-tab:hover {
        background: var(--mud-palette-action-default-hover);
    }

    .query-tab.active {
        background: var(--mud-palette-background);
        color: var(--mud-palette-text-primary);
        font-weight: 600;
        border-bottom: 2px solid var(--mud-palette-primary);
    }

    .query-tab.add-tab {
        padding: 4px 8px;
        border-right: none;
    }

    .tab-close {
        font-size: 14px;
        line-height: 1;
        opacity: 0.5;
        cursor: pointer;
        padding: 0 2px;
        border-radius: 3px;
    }

    .tab-close:hover {
        opacity: 1;
        background: var(--mud-palette-action-default-hover);
    }

    .tab-rename-input {
        background: transparent;
        border: 1px solid var(--mud-palette-primary);
        border-radius: 3px;
        color: var(--mud-palette-text-primary);
        font-size: 12px;
        padding: 0 4px;
        width: 100px;
        outline: none;
    }

    .query-toolbar {
        display: flex;
        align-items: center;
        gap: 8px;
        padding: 8px 16px;
        border-bottom: 1px solid var(--mud-palette-lines-default);
        flex-shrink: 0;
    }

    .impersonation-notice {
        display: flex;
        align-items: center;
        gap: 8px;
        padding: 5px 16px;
        background-color: rgba(255, 152, 0, 0.12);
        border-bottom: 1px solid rgba(255, 152, 0, 0.35);
        color: var(--mud-palette-warning-darken);
        font-size: 12px;
        flex-shrink: 0;
    }

    /* Fixed-height editor pane (dragged via .query-splitter) so the divider is stable and the editor
       scrolls internally instead of growing the boundary as you type. */
    .query-editor-pane {
        flex-shrink: 0;
        display: flex;
        flex-direction: column;
        overflow: hidden;
    }

    .query-editor {
        flex: 1;
        min-height: 0;
        flex-direction: column;
    }

    /* Draggable boundary between the query editor and its results. */
    .query-splitter {
        flex-shrink: 0;
        height: 6px;
        cursor: row-resize;
        background-color: var(--mud-palette-lines-default);
        border-top: 1px solid var(--mud-palette-surface);
        border-bottom: 1px solid var(--mud-palette-surface);
        transition: background-color 0.1s ease;
    }

    .query-splitter:hover {
        background-color: var(--mud-palette-primary);
    }

    .query-results {
        flex: 1;
        min-height: 0;
        display: flex;
        flex-direction: column;
        overflow: hidden;
    }

    .results-loading,
    .results-empty {
        display: flex;
        flex-direction: column;
        align-items: center;
        justify-content: center;
        flex: 1;
        padding: 24px;
    }

    .scalar-result {
        display: flex;
        flex-direction: column;
        align-items: center;
        justify-content: center;
        flex: 1;
        padding: 32px;
    }

    .scalar-value {
        font-family: 'Cascadia Code', 'Fira Code', monospace;
        margin-top: 8px;
    }

    .table-result {
        flex: 1;
        overflow: hidden;
    }

    .results-footer {
        padding: 4px 16px;
        border-top: 1px solid var(--mud-palette-lines-default);
        flex-shrink: 0;
    }

    .results-footer.error {
        background-color: var(--mud-palette-error-lighten);
    }

    .tab-ctx-backdrop { position: fixed; inset: 0; z-index: 1300; }
    .tab-ctx-menu {
        position: fixed; z-index: 1301; min-width: 140px;
        background: var(--mud-palette-surface);
        border: 1px solid var(--mud-palette-lines-default);
        border-radius: 6px; box-shadow: 0 4px 16px rgba(0,0,0,0.3);
        padding: 4px 0;
    }
    .tab-ctx-item { padding: 6px 14px; font-size: 13px; cursor: pointer; white-space: nowrap; color: var(--mud-palette-text-primary); }
    .tab-ctx-item:hover { background: var(--mud-palette-action-default-hover); }
    .tab-ctx-danger { color: var(--mud-palette-error); }
</style>
""";

        // ========================================
        // PER-TAB STATE
        // ========================================
        // Each tab keeps its own query text, result, and editor instance. The outer component
        // persists across tab switches, so all tabs are rendered with CSS display-toggling
        // rather than being recreated.
        private class QueryTabState
        {
            /// <summary>
            /// New tabs start with an EVALUATE skeleton and a tab character, and ClearQuery resets
            /// to the same text; the text is kept here and mirrored into SavedDaxQueryTab.QueryText
            /// for persistence.
            /// </summary>
            public string _queryText = "EVALUATE\n\t";
            /// <summary>
            /// Captured from the DaxEditor rendered for this tab, and used by FormatQuery to reach
            /// the active tab's editor instance.
            /// </summary>
            public DaxEditor? _editorRef;
            /// <summary>
            /// Null means the tab has not run a query yet, or was cleared; RenderResults then shows
            /// the empty prompt.
            /// </summary>
            public DaxQueryResult? _queryResult;
            /// <summary>
            /// Busy flag kept per tab, so a query started in one tab keeps its spinner there while
            /// the user looks at another tab.
            /// </summary>
            public bool _isExecuting;
        }

        /// <summary>
        /// A single DAX result row, keyed by column name.
        /// </summary>
        private class ResultRow
        {
            /// <summary>
            /// Lookups by a column name that was never set return null, which FormatValue renders
            /// as "(null)". Setting the same name twice keeps the last value, so result columns
            /// with duplicate names collapse into one cell value.
            /// </summary>
            private readonly Dictionary<string, object?> _values = new();
            public object? GetValue(string columnName) => _values.TryGetValue(columnName, out var v) ? v : null;
            public void SetValue(string columnName, object? value) => _values[columnName] = value;
        }

        /// <summary>
        /// Working list of tab metadata, in tab-bar order. It is copied into Settings.DaxQueryTabs
        /// on each save rather than edited in place.
        /// </summary>
        private List<SavedDaxQueryTab> _tabs = new();
        /// <summary>
        /// Runtime state per tab id. RenderEditorPane indexes it directly for every entry in _tabs,
        /// so each tab id in _tabs must have an entry here.
        /// </summary>
        private Dictionary<string, QueryTabState> _tabStates = new();
        /// <summary>
        /// Starts empty and is set by LoadTabs in OnInitialized, before any render reads
        /// ActiveState.
        /// </summary>
        private string _activeTabId = "";
        /// <summary>
        /// Id of the tab currently showing the inline rename input, or null when none is being
        /// renamed. Escape sets it to null so that the blur that follows finds nothing to commit.
        /// </summary>
        private string? _renamingTabId;
        private string _renameText = "";
        private ElementReference _renameInput;
        /// <summary>
        /// Context-menu state. The menu renders only when it is open and has a tab; the X and Y
        /// values are viewport coordinates taken from the right-click event.
        /// </summary>
        private bool _ctxMenuOpen;
        private SavedDaxQueryTab? _ctxMenuTab;
        private double _ctxMenuX, _ctxMenuY;
        /// <summary>
        /// Guard flags checked by the JSInvokable resize callbacks, so stray drag callbacks after
        /// the drag has ended are ignored.
        /// </summary>
        private bool _isEditorResizing;
        /// <summary>
        /// Initial values are replaced in OnInitialized by the clamped values from settings.
        /// </summary>
        private int _editorHeight = 260;
        private bool _assistantOpen;
        private bool _isAssistantResizing;
        private int _assistantWidth = 340;
        /// <summary>
        /// Captured only while the dock is rendered. FixWithAi and OnAfterRenderAsync need it
        /// non-null before they can call AskFixAsync.
        /// </summary>
        private DaxAssistantPanel? _assistantPanel;
        /// <summary>
        /// Query text and error message waiting for the assistant panel to appear.
        /// OnAfterRenderAsync delivers it once and then clears it.
        /// </summary>
        private (string, string)? _pendingFix;
        /// <summary>
        /// True while an export is being built and downloaded; it disables the Export menu and
        /// shows the progress indicator.
        /// </summary>
        private bool _exporting;
        /// <summary>
        /// Falls back to the first tab state when _activeTabId has no entry. This depends on at
        /// least one tab state existing, which LoadTabs and CloseTab keep true.
        /// </summary>
        private QueryTabState ActiveState => _tabStates.TryGetValue(_activeTabId, out var s) ? s : _tabStates.Values.First();

        private bool CanExecute => DaxSession.CanExecute;

        private string? NotReadyMessage
        {
            get
            {
                // Picks the toolbar hint shown when CanExecute is false, checking in order whether
                // a model is selected, then the target, then the target's own UnavailableReason.
                if (DaxSession.SelectedModelPath == null) return "Select a model in the sidebar";
                var target = DaxSession.SelectedTarget;
                if (target == null || target.IsQueryable) return "Select a query target";
                return target.UnavailableReason ?? "Target not available";
            }
        }

        /// <summary>
        /// Shown in the toolbar: which model and target the query goes against.
        /// </summary>
        private string? QueryingLabel =>
            DaxSession?.SelectedModelName is string name && DaxSession.SelectedTarget is { } target
                ? $"{name} · {target.Label}"
                : null;

        /// <summary>Tooltip for the assistant button; explains why it's disabled when AI isn't configured.</summary>
        private string AssistantButtonTooltip =>
            DaxAssistant.IsAvailable
                ? (_assistantOpen ? "Hide DAX Assistant" : "DAX Assistant (AI)")
                : DaxAssistant.UnavailableReason ?? "Configure an AI provider in Settings → AI to use the DAX Assistant.";

        /// <summary>
        /// Snapshot of the query UI for the assistant: connection target, active tab, and current
        /// query text.
        /// </summary>
        private DaxAssistantContext GetAssistantContext()
        {
            // The tab may be missing, in which case the tab name is passed as null; the query text
            // still comes from ActiveState.
            var tab = _tabs.FirstOrDefault(t => t.Id == _activeTabId);
            return new DaxAssistantContext(
                DaxSession.SelectedModelName,
                DaxSession.SelectedTarget?.Label,
                tab?.Name,
                ActiveState._queryText);
        }

        /// <summary>
        /// The clamping means an out-of-range saved value cannot give an unusable layout: a saved
        /// height of 5 becomes 80, and 5000 becomes 2000.
        /// </summary>
        protected override void OnInitialized()
        {
            // OnSessionChanged handles both session events and only asks for a re-render; Dispose
            // removes all three handlers.
            SessionService.SessionChanged += OnSessionChanged;
            DaxSession.Changed += OnSessionChanged;
            DaxSession.NewQueryRequested += OnNewQueryRequested;
            _editorHeight = Math.Clamp(SettingsService.Settings.DaxQueryEditorHeight, DaxEditorMinHeight, 2000);
            _assistantWidth = Math.Clamp(SettingsService.Settings.DaxAssistantWidth, AssistantMinWidth, AssistantMaxWidth);
            _assistantOpen = SettingsService.Settings.DaxAssistantOpen;
            // LoadTabs has to run before RestoreTabSelection, because RestoreTabSelection looks
            // the active tab up in _tabs.
            LoadTabs();
            // With no model selected yet, put back the active tab's recorded model and target.
            if (DaxSession.SelectedModelPath == null)
                RestoreTabSelection(_activeTabId);
        }

        // ========================================
        // RENDERING
        // ========================================

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed per call site, not per item. Loops reuse the same numbers
            // for each tab or column, which the renderer's diff accepts for repeated content.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "dax-query-layout");

            // The main panel column (tabs, toolbar, notice, editor, results) sits beside the
            // optional assistant dock inside the outer flex row.
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "dax-query-panel");
            RenderTabBar(builder);
            // Renders nothing unless a context menu is open. Its fixed-position backdrop and menu
            // do not affect the flex layout.
            RenderTabContextMenu(builder);
            RenderToolbar(builder);
            RenderImpersonationNotice(builder);
            RenderEditorPane(builder);
            RenderResults(builder);
            builder.CloseElement();

            RenderAssistantDock(builder);
            builder.CloseElement();

            // The style block is added after the layout elements, inside the component's own
            // output, so it is present whenever the panel is rendered.
            builder.AddMarkupContent(319, PanelStyles);
        }

        private void RenderTabBar(RenderTreeBuilder builder)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "query-tab-bar");
            foreach (var tab in _tabs)
            {
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "query-tab " + (tab.Id == _activeTabId ? "active" : ""));
                // Each lambda captures this iteration's tab, so the click switches to the tab that
                // was clicked.
                builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchTab(tab.Id)));
                if (_renamingTabId == tab.Id)
                {
                    builder.OpenElement(9, "input");
                    builder.AddAttribute(10, "class", "tab-rename-input");
                    // Blur commits the rename. Enter commits through OnRenameKeyDown, and Escape
                    // clears _renamingTabId first, so the blur that follows does nothing.
                    builder.AddAttribute(11, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, FinishRename));
                    builder.AddAttribute(12, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnRenameKeyDown));
                    builder.AddAttribute(13, "value", BindConverter.FormatValue(_renameText));
                    // Hand-written two-way binding: value is written from _renameText, oninput
                    // writes back through the binder, and SetUpdatesAttributeName tells the
                    // renderer that the event updates "value".
                    builder.AddAttribute(14, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _renameText = value, _renameText));
                    builder.SetUpdatesAttributeName("value");
                    builder.AddElementReferenceCapture(15, element => _renameInput = element);
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(16, "span");
                    builder.AddAttribute(17, "class", "tab-name");
                    // Double-click starts an inline rename; right-click opens the custom menu, and
                    // the prevent-default attribute below keeps the browser's own menu from
                    // appearing.
                    builder.AddAttribute(18, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartRename(tab)));
                    builder.AddAttribute(19, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) => OpenTabContextMenu(e, tab)));
                    builder.AddEventPreventDefaultAttribute(20, "oncontextmenu", true);
                    builder.AddContent(21, tab.Name);
                    builder.CloseElement();
                }

                builder.OpenElement(22, "span");
                builder.AddAttribute(23, "class", "tab-close");
                // Stopping propagation keeps the outer tab div's onclick from firing, so clicking
                // × does not also switch to the tab being closed.
                builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CloseOrResetTab(tab.Id)));
                builder.AddEventStopPropagationAttribute(25, "onclick", true);
                builder.AddContent(26, "×");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "query-tab add-tab");
            // The "+" entry after the tab list always creates a fresh "Query N" tab.
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddTab));
            builder.OpenComponent<MudIcon>(30);
            builder.AddComponentParameter(31, "Icon", AddIcon);
            builder.AddComponentParameter(32, "Size", Size.Small);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderTabContextMenu(RenderTreeBuilder builder)
        {
            // Both conditions are needed; CloseTabContextMenu clears both together.
            if (!_ctxMenuOpen || _ctxMenuTab == null) return;

            // Full-viewport backdrop just below the menu's z-index. Any click or right-click
            // outside the menu lands here and closes it without acting on a tab.
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "tab-ctx-backdrop");
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseTabContextMenu));
            builder.AddAttribute(36, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, CloseTabContextMenu));
            builder.AddEventPreventDefaultAttribute(37, "oncontextmenu", true);
            builder.CloseElement();

            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "tab-ctx-menu");
            // Invariant culture keeps '.' as the decimal separator, so a position of 123.5 becomes
            // "left:123.5px", which CSS accepts, and not "123,5" under a comma-decimal culture.
            builder.AddAttribute(41, "style",
                "left:" + _ctxMenuX.ToString(CultureInfo.InvariantCulture) + "px;top:" + _ctxMenuY.ToString(CultureInfo.InvariantCulture) + "px;");

            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "tab-ctx-item");
            // Each item handler reads _ctxMenuTab before it calls CloseTabContextMenu, because
            // closing the menu clears that field.
            builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RenameFromContextMenu));
            builder.AddContent(45, "Rename");
            builder.CloseElement();

            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "tab-ctx-item");
            builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveQueryFromContextMenu));
            builder.AddContent(50, "Save Query…");
            builder.CloseElement();

            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "tab-ctx-item");
            builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenQueryFromContextMenu));
            builder.AddContent(55, "Open Query…");
            builder.CloseElement();

            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "tab-ctx-item tab-ctx-danger");
            builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseFromContextMenu));
            builder.AddContent(60, "Close Tab");
            builder.CloseElement();

            builder.CloseElement();
        }

        private void RenderToolbar(RenderTreeBuilder builder)
        {
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "query-toolbar");

            builder.OpenComponent<MudButton>(63);
            builder.AddComponentParameter(64, "Variant", Variant.Filled);
            builder.AddComponentParameter(65, "Color", Color.Primary);
            builder.AddComponentParameter(66, "Size", Size.Small);
            builder.AddComponentParameter(67, "StartIcon", RunIcon);
            builder.AddComponentParameter(68, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExecuteQuery));
            // Disabled while the active tab is running or the session cannot execute. Starting a
            // query in another tab is still possible, because the busy flag is per tab.
            builder.AddComponentParameter(69, "Disabled", ActiveState._isExecuting || !CanExecute);
            builder.AddAttribute(70, "ChildContent", (RenderFragment)(content =>
            {
                if (ActiveState._isExecuting)
                {
                    content.OpenComponent<MudProgressCircular>(71);
                    content.AddComponentParameter(72, "Size", Size.Small);
                    content.AddComponentParameter(73, "Indeterminate", true);
                    content.AddComponentParameter(74, "Class", "mr-2");
                    content.CloseComponent();
                }
                // "F5" is the DaxEditor's OnExecute shortcut, wired to ExecuteQuery in
                // RenderEditorPane.
                content.AddMarkupContent(75, "Run (F5)");
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudTooltip>(77);
            builder.AddComponentParameter(78, "Text", "Use Shift+Alt+F to format expressions");
            builder.AddComponentParameter(79, "Placement", Placement.Start);
            builder.AddAttribute(80, "ChildContent", (RenderFragment)(tooltip =>
            {
                tooltip.OpenComponent<MudButton>(81);
                tooltip.AddComponentParameter(82, "Variant", Variant.Outlined);
                tooltip.AddComponentParameter(83, "Size", Size.Small);
                tooltip.AddComponentParameter(84, "StartIcon", FormatIcon);
                tooltip.AddComponentParameter(85, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, FormatQuery));
                tooltip.AddAttribute(86, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(87, "Format")));
                tooltip.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(89);
            builder.AddComponentParameter(90, "Variant", Variant.Outlined);
            builder.AddComponentParameter(91, "Size", Size.Small);
            builder.AddComponentParameter(92, "StartIcon", ClearIcon);
            builder.AddComponentParameter(93, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearQuery));
            builder.AddAttribute(94, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(95, "Clear")));
            builder.CloseComponent();

            builder.OpenComponent<MudSpacer>(97);
            builder.CloseComponent();

            // Exactly one of the querying label or the not-ready warning appears. When the session
            // can execute but has no label (no model name or no target), neither appears.
            if (CanExecute && QueryingLabel != null)
            {
                builder.OpenComponent<MudTooltip>(98);
                builder.AddComponentParameter(99, "Text", "The model and target this query runs against — remembered per tab and restored when you switch queries");
                builder.AddComponentParameter(100, "Arrow", true);
                builder.AddAttribute(101, "ChildContent", (RenderFragment)(tooltip =>
                {
                    tooltip.OpenComponent<MudText>(102);
                    tooltip.AddComponentParameter(103, "Typo", Typo.caption);
                    tooltip.AddComponentParameter(104, "Color", Color.Secondary);
                    tooltip.AddComponentParameter(105, "Class", "dax-querying-label");
                    tooltip.AddAttribute(106, "ChildContent", (RenderFragment)(content => content.AddContent(107, QueryingLabel)));
                    tooltip.CloseComponent();
                }));
                builder.CloseComponent();
            }
            else if (!CanExecute)
            {
                builder.OpenComponent<MudText>(108);
                builder.AddComponentParameter(109, "Typo", Typo.caption);
                builder.AddComponentParameter(110, "Color", Color.Warning);
                builder.AddAttribute(111, "ChildContent", (RenderFragment)(content => content.AddContent(112, NotReadyMessage)));
                builder.CloseComponent();
            }

            // Any non-empty UPN counts as active impersonation; this drives the tooltip text, the
            // warning colour and the notice strip below the toolbar.
            var impersonating = !string.IsNullOrEmpty(DaxSession.ImpersonatedUpn);
            builder.OpenComponent<MudTooltip>(113);
            builder.AddComponentParameter(114, "Text", impersonating ? "Change impersonated user" : "Test as user (RLS)");
            builder.AddComponentParameter(115, "Placement", Placement.Start);
            builder.AddComponentParameter(116, "Arrow", true);
            builder.AddAttribute(117, "ChildContent", (RenderFragment)(tooltip =>
            {
                tooltip.OpenComponent<MudIconButton>(118);
                tooltip.AddComponentParameter(119, "Icon", ImpersonateIcon);
                tooltip.AddComponentParameter(120, "Size", Size.Small);
                tooltip.AddComponentParameter(121, "Color", impersonating ? Color.Warning : Color.Default);
                // Impersonation is available only once a model is selected, even if no target is
                // queryable yet.
                tooltip.AddComponentParameter(122, "Disabled", DaxSession.SelectedModelPath == null);
                tooltip.AddComponentParameter(123, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenImpersonateDialog));
                tooltip.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudTooltip>(125);
            builder.AddComponentParameter(126, "Text", AssistantButtonTooltip);
            builder.AddComponentParameter(127, "Placement", Placement.Start);
            builder.AddComponentParameter(128, "Arrow", true);
            builder.AddAttribute(129, "ChildContent", (RenderFragment)(tooltip =>
            {
                tooltip.OpenElement(130, "div");
                tooltip.OpenComponent<MudIconButton>(131);
                tooltip.AddComponentParameter(132, "Icon", AssistantIcon);
                tooltip.AddComponentParameter(133, "Size", Size.Small);
                tooltip.AddComponentParameter(134, "Color", _assistantOpen ? Color.Secondary : Color.Default);
                // The assistant button stays visible but disabled when no AI provider is
                // available; AssistantButtonTooltip then gives the reason.
                tooltip.AddComponentParameter(135, "Disabled", !DaxAssistant.IsAvailable);
                tooltip.AddComponentParameter(136, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAssistant));
                tooltip.CloseComponent();
                tooltip.CloseElement();
            }));
            builder.CloseComponent();

            builder.CloseElement();
        }

        private void RenderImpersonationNotice(RenderTreeBuilder builder)
        {
            // The strip appears only while a UPN is set, so queries that run under row-level
            // security are visibly marked.
            if (string.IsNullOrEmpty(DaxSession.ImpersonatedUpn)) return;

            builder.OpenElement(137, "div");
            builder.AddAttribute(138, "class", "impersonation-notice");
            builder.OpenComponent<MudIcon>(139);
            builder.AddComponentParameter(140, "Icon", ImpersonateIcon);
            builder.AddComponentParameter(141, "Size", Size.Small);
            builder.AddComponentParameter(142, "Style", "flex-shrink:0");
            builder.CloseComponent();
            builder.OpenElement(144, "span");
            builder.AddContent(145, "RLS active — running as ");
            builder.OpenElement(146, "strong");
            builder.AddContent(147, DaxSession.ImpersonatedUpn);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderEditorPane(RenderTreeBuilder builder)
        {
            builder.OpenElement(148, "div");
            builder.AddAttribute(149, "class", "query-editor-pane");
            // One shared height applies to every tab's editor, so resizing in one tab resizes them
            // all.
            builder.AddAttribute(150, "style", "height:" + _editorHeight + "px");
            // Every tab's DaxEditor is rendered and only the active one is shown. Each editor
            // instance keeps its own state across tab switches because it is never removed from
            // the tree.
            foreach (var tab in _tabs)
            {
                // Direct indexing: a tab with no entry in _tabStates would throw here, which is
                // why tabs and states are added and removed together.
                var state = _tabStates[tab.Id];
                builder.OpenElement(151, "div");
                builder.AddAttribute(152, "class", "query-editor");
                builder.AddAttribute(153, "style", tab.Id == _activeTabId ? "display:flex" : "display:none");
                builder.OpenComponent<DaxEditor>(154);
                builder.AddComponentParameter(155, "Value", state._queryText);
                // The tab id is captured so edits are written to the tab whose editor raised them,
                // even though hidden editors stay mounted.
                builder.AddComponentParameter(156, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) => OnQueryTextChanged(tab.Id, v)));
                builder.AddComponentParameter(157, "Height", $"{_editorHeight}px");
                // Every editor's execute shortcut calls the same ExecuteQuery, which runs the
                // active tab; only the visible editor is expected to receive the key.
                builder.AddComponentParameter(158, "OnExecute", EventCallback.Factory.Create(this, ExecuteQuery));
                builder.AddComponentParameter(159, "ShowFormatButton", false);
                builder.AddComponentReferenceCapture(160, editor => state._editorRef = (DaxEditor)editor);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(162, "div");
            builder.AddAttribute(163, "class", "query-splitter");
            // Mouse-down hands the drag to the JS helper, which then calls OnDaxEditorResize with
            // vertical deltas and EndDaxEditorResize on release.
            builder.AddAttribute(164, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, StartEditorResize));
            builder.AddAttribute(165, "title", "Drag to resize");
            builder.CloseElement();
        }

        private void RenderResults(RenderTreeBuilder builder)
        {
            // Only the active tab's state is rendered. Each branch below picks one display:
            // running, never run, failed, scalar, or table.
            var result = ActiveState._queryResult;

            builder.OpenElement(167, "div");
            builder.AddAttribute(168, "class", "query-results");

            if (ActiveState._isExecuting)
            {
                builder.OpenElement(169, "div");
                builder.AddAttribute(170, "class", "results-loading");
                builder.OpenComponent<MudProgressCircular>(171);
                builder.AddComponentParameter(172, "Indeterminate", true);
                builder.AddComponentParameter(173, "Size", Size.Medium);
                builder.CloseComponent();
                builder.OpenComponent<MudText>(175);
                builder.AddComponentParameter(176, "Typo", Typo.body2);
                builder.AddComponentParameter(177, "Class", "mt-2");
                builder.AddAttribute(178, "ChildContent", (RenderFragment)(content => content.AddContent(179, "Executing query...")));
                builder.CloseComponent();
                builder.CloseElement();
            }
            else if (result == null)
            {
                builder.OpenElement(180, "div");
                builder.AddAttribute(181, "class", "results-empty");
                builder.OpenComponent<MudIcon>(182);
                builder.AddComponentParameter(183, "Icon", CodeIcon);
                builder.AddComponentParameter(184, "Size", Size.Large);
                builder.AddComponentParameter(185, "Color", Color.Secondary);
                builder.CloseComponent();
                builder.OpenComponent<MudText>(187);
                builder.AddComponentParameter(188, "Typo", Typo.body2);
                builder.AddComponentParameter(189, "Color", Color.Secondary);
                builder.AddComponentParameter(190, "Class", "mt-2");
                builder.AddAttribute(191, "ChildContent", (RenderFragment)(content => content.AddContent(192, "Enter a DAX query and press F5 or click Run")));
                builder.CloseComponent();
                builder.CloseElement();
            }
            else if (!result.IsSuccess)
            {
                builder.OpenComponent<MudAlert>(193);
                builder.AddComponentParameter(194, "Severity", Severity.Error);
                builder.AddComponentParameter(195, "Dense", true);
                builder.AddComponentParameter(196, "Class", "ma-2");
                builder.AddAttribute(197, "ChildContent", (RenderFragment)(content => content.AddContent(198, result.ErrorMessage)));
                builder.CloseComponent();

                builder.OpenElement(200, "div");
                builder.AddAttribute(201, "class", "results-footer error");
                builder.OpenComponent<MudText>(202);
                builder.AddComponentParameter(203, "Typo", Typo.caption);
                builder.AddAttribute(204, "ChildContent", (RenderFragment)(content =>
                {
                    content.AddContent(205, "Execution time: ");
                    content.AddContent(206, FormatTime(result.ExecutionTime));
                }));
                builder.CloseComponent();
                builder.OpenComponent<MudSpacer>(208);
                builder.CloseComponent();
                // "Fix with AI" is offered only when the assistant can run and a model is
                // selected, because the assistant panel is given the selected model.
                if (DaxAssistant.IsAvailable && DaxSession.SelectedModel != null)
                {
                    builder.OpenComponent<MudButton>(209);
                    builder.AddComponentParameter(210, "Size", Size.Small);
                    builder.AddComponentParameter(211, "Variant", Variant.Text);
                    builder.AddComponentParameter(212, "Class", "sm-ai-button");
                    builder.AddComponentParameter(213, "StartIcon", AssistantIcon);
                    builder.AddComponentParameter(214, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, FixWithAi));
                    builder.AddAttribute(215, "ChildContent", (RenderFragment)(content => content.AddContent(216, "Fix with AI")));
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }
            else if (result.IsScalar)
            {
                builder.OpenElement(217, "div");
                builder.AddAttribute(218, "class", "scalar-result");
                builder.OpenComponent<MudText>(219);
                builder.AddComponentParameter(220, "Typo", Typo.caption);
                builder.AddComponentParameter(221, "Color", Color.Secondary);
                builder.AddAttribute(222, "ChildContent", (RenderFragment)(content => content.AddContent(223, "Result")));
                builder.CloseComponent();
                builder.OpenComponent<MudText>(225);
                builder.AddComponentParameter(226, "Typo", Typo.h4);
                builder.AddComponentParameter(227, "Class", "scalar-value");
                builder.AddAttribute(228, "ChildContent", (RenderFragment)(content => content.AddContent(229, FormatValue(result.ScalarValue))));
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(231, "div");
                builder.AddAttribute(232, "class", "results-footer");
                builder.OpenComponent<MudText>(233);
                builder.AddComponentParameter(234, "Typo", Typo.caption);
                builder.AddComponentParameter(235, "Color", Color.Success);
                builder.AddAttribute(236, "ChildContent", (RenderFragment)(content =>
                {
                    content.AddContent(237, "Execution time: ");
                    content.AddContent(238, FormatTime(result.ExecutionTime));
                }));
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(239, "div");
                builder.AddAttribute(240, "class", "table-result");
                builder.OpenComponent<MudDataGrid<ResultRow>>(241);
                // Rows are rebuilt from the raw result each time this enumerable is read, matching
                // values to columns by position.
                builder.AddComponentParameter(242, "Items", GetResultRows());
                builder.AddComponentParameter(243, "Dense", true);
                builder.AddComponentParameter(244, "Hover", true);
                builder.AddComponentParameter(245, "FixedHeader", true);
                builder.AddComponentParameter(246, "Height", "100%");
                builder.AddAttribute(247, "Columns", (RenderFragment)(columns =>
                {
                    // Column cells are filled by name through ResultRow.GetValue, so the column
                    // titles and the dictionary keys come from the same Column.Name values.
                    if (result.Columns == null) return;
                    foreach (var column in result.Columns)
                    {
                        columns.OpenComponent<TemplateColumn<ResultRow>>(248);
                        columns.AddComponentParameter(249, "Title", column.Name);
                        columns.AddAttribute(250, "CellTemplate", (RenderFragment<CellContext<ResultRow>>)(context => cell =>
                            cell.AddContent(251, FormatValue(context.Item.GetValue(column.Name)))));
                        columns.CloseComponent();
                    }
                }));
                builder.AddAttribute(252, "PagerContent", (RenderFragment)(pager =>
                {
                    pager.OpenComponent<MudDataGridPager<ResultRow>>(253);
                    // The grid pages client-side with these page sizes; the footer count below
                    // shows all returned rows.
                    pager.AddComponentParameter(254, "PageSizeOptions", new[] { 50, 100, 200 });
                    pager.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(256, "div");
                builder.AddAttribute(257, "class", "results-footer");
                builder.OpenComponent<MudText>(258);
                builder.AddComponentParameter(259, "Typo", Typo.caption);
                builder.AddComponentParameter(260, "Color", Color.Success);
                builder.AddAttribute(261, "ChildContent", (RenderFragment)(content =>
                {
                    // A null Rows collection shows as 0. Count() on an IEnumerable may walk the
                    // whole sequence when it is not a collection.
                    content.AddContent(262, result.Rows?.Count() ?? 0);
                    content.AddContent(263, " rows returned in ");
                    content.AddContent(264, FormatTime(result.ExecutionTime));
                }));
                builder.CloseComponent();
                builder.OpenComponent<MudSpacer>(266);
                builder.CloseComponent();

                if (_exporting)
                {
                    builder.OpenElement(267, "div");
                    builder.AddAttribute(268, "class", "d-flex align-center gap-2 mr-2");
                    builder.OpenComponent<MudProgressCircular>(269);
                    builder.AddComponentParameter(270, "Size", Size.Small);
                    builder.AddComponentParameter(271, "Indeterminate", true);
                    builder.CloseComponent();
                    builder.OpenComponent<MudText>(273);
                    builder.AddComponentParameter(274, "Typo", Typo.caption);
                    builder.AddComponentParameter(275, "Color", Color.Secondary);
                    builder.AddAttribute(276, "ChildContent", (RenderFragment)(content => content.AddContent(277, "Exporting…")));
                    builder.CloseComponent();
                    builder.CloseElement();
                }

                builder.OpenComponent<MudMenu>(278);
                builder.AddComponentParameter(279, "StartIcon", DownloadIcon);
                builder.AddComponentParameter(280, "Label", "Export");
                builder.AddComponentParameter(281, "Size", Size.Small);
                builder.AddComponentParameter(282, "Variant", Variant.Text);
                builder.AddComponentParameter(283, "Dense", true);
                // Disabled while an export is running, so a second export cannot start before the
                // first one resets _exporting.
                builder.AddComponentParameter(284, "Disabled", _exporting);
                builder.AddAttribute(285, "ChildContent", (RenderFragment)(menu =>
                {
                    menu.OpenComponent<MudMenuItem>(286);
                    menu.AddComponentParameter(287, "Icon", CsvIcon);
                    // Each menu item passes its extension, and ExportResults uses it to choose the
                    // format, the MIME type and the file name suffix.
                    menu.AddComponentParameter(288, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportResults(".csv")));
                    menu.AddAttribute(289, "ChildContent", (RenderFragment)(content => content.AddContent(290, "CSV")));
                    menu.CloseComponent();

                    menu.OpenComponent<MudMenuItem>(292);
                    menu.AddComponentParameter(293, "Icon", TableIcon);
                    menu.AddComponentParameter(294, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportResults(".xlsx")));
                    menu.AddAttribute(295, "ChildContent", (RenderFragment)(content => content.AddContent(296, "XLSX")));
                    menu.CloseComponent();

                    menu.OpenComponent<MudMenuItem>(298);
                    menu.AddComponentParameter(299, "Icon", TableIcon);
                    menu.AddComponentParameter(300, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportResults(".ods")));
                    menu.AddAttribute(301, "ChildContent", (RenderFragment)(content => content.AddContent(302, "ODS")));
                    menu.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        private void RenderAssistantDock(RenderTreeBuilder builder)
        {
            // When closed, neither the splitter nor the panel is rendered, so _assistantPanel
            // keeps its last captured reference until the dock is rendered again.
            if (!_assistantOpen) return;

            builder.OpenElement(303, "div");
            // The splitter sits on the dock's left edge, so OnDaxAssistantResize subtracts the
            // horizontal delta.
            builder.AddAttribute(304, "class", "dax-assistant-splitter");
            builder.AddAttribute(305, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, StartAssistantResize));
            builder.AddAttribute(306, "title", "Drag to resize");
            builder.CloseElement();

            builder.OpenElement(308, "div");
            builder.AddAttribute(309, "class", "dax-assistant-dock");
            builder.AddAttribute(310, "style", "width:" + _assistantWidth + "px");
            builder.OpenComponent<DaxAssistantPanel>(311);
            builder.AddComponentParameter(312, "Model", DaxSession.SelectedModel);
            // The panel gets a delegate rather than a snapshot, so each call sees the current
            // model, target, tab and query text.
            builder.AddComponentParameter(313, "ContextProvider", new Func<DaxAssistantContext>(GetAssistantContext));
            builder.AddComponentParameter(314, "OnClose", EventCallback.Factory.Create(this, CloseAssistant));
            builder.AddComponentParameter(315, "OnInsertDax", EventCallback.Factory.Create<string>(this, InsertDaxIntoEditor));
            builder.AddComponentParameter(316, "OnInsertAndRun", EventCallback.Factory.Create<string>(this, InsertDaxAndRun));
            // The captured reference is what FixWithAi and OnAfterRenderAsync use to send a fix
            // request.
            builder.AddComponentReferenceCapture(317, panel => _assistantPanel = (DaxAssistantPanel)panel);
            builder.CloseComponent();
            builder.CloseElement();
        }

        // ========================================
        // AI DAX ASSISTANT DOCK
        // ========================================

        private async Task ToggleAssistant()
        {
            // The open state is saved so the dock comes back the same way on the next load;
            // opening is tracked, closing is not.
            _assistantOpen = !_assistantOpen;
            SettingsService.Settings.DaxAssistantOpen = _assistantOpen;
            await SettingsService.SaveAsync();
            if (_assistantOpen) FeatureTracker.TrackFeature("dax-assistant-open");
        }

        private async Task CloseAssistant()
        {
            _assistantOpen = false;
            SettingsService.Settings.DaxAssistantOpen = false;
            await SettingsService.SaveAsync();
        }

        private async Task StartAssistantResize(MouseEventArgs e)
        {
            _isAssistantResizing = true;
            // Passes a .NET object reference so the JS helper can call back into
            // OnDaxAssistantResize and EndDaxAssistantResize.
            await JSRuntime.InvokeVoidAsync("startDaxAssistantResize", DotNetObjectReference.Create(this));
        }

        /// <summary>
        /// Called from JavaScript as the docked panel is dragged. Positive delta = narrower
        /// dock: the splitter sits on its left edge, so dragging left (negative deltaX) widens it.
        /// </summary>
        [JSInvokable]
        public void OnDaxAssistantResize(double deltaX)
        {
            if (!_isAssistantResizing) return;
            // Example: at width 340, a delta of -50 (dragged left) gives 390, and a delta of 200
            // gives 140, which is clamped up to 260.
            _assistantWidth = (int)Math.Clamp(_assistantWidth - deltaX, AssistantMinWidth, AssistantMaxWidth);
            StateHasChanged();
        }

        [JSInvokable]
        public async Task EndDaxAssistantResize()
        {
            // The width is saved only when the drag ends, not on every move.
            _isAssistantResizing = false;
            SettingsService.Settings.DaxAssistantWidth = _assistantWidth;
            await SettingsService.SaveAsync();
        }

        /// <summary>Replaces the active tab's editor content with assistant-generated DAX.</summary>
        private void InsertDaxIntoEditor(string dax)
        {
            // The text is set on both the runtime state and the persisted tab; the persisted tab
            // is saved with the next SaveTabs or debounced save.
            ActiveState._queryText = dax;
            var tab = _tabs.FirstOrDefault(t => t.Id == _activeTabId);
            if (tab != null) tab.QueryText = dax;
            StateHasChanged();
        }

        private async Task InsertDaxAndRun(string dax)
        {
            // The insert has to come first, because ExecuteQuery reads ActiveState._queryText.
            InsertDaxIntoEditor(dax);
            await ExecuteQuery();
        }

        /// <summary>
        /// Results-footer "Fix with AI" entry point: opens the assistant (when not already
        /// open) and asks it to repair the given query + error.
        /// </summary>
        private async Task FixWithAi()
        {
            // The query and error are taken now, before any await, so a later tab switch cannot
            // change what is sent. A missing error message becomes an empty string.
            var fix = (ActiveState._queryText, ActiveState._queryResult?.ErrorMessage ?? "");

            // Fast path: the panel is already rendered and captured, so the fix is sent straight
            // away.
            if (_assistantOpen && _assistantPanel != null)
            {
                await _assistantPanel.AskFixAsync(fix.Item1, fix.Item2);
                return;
            }

            // Not open (or panel not rendered yet): open first, then send once it has rendered.
            _pendingFix = fix;
            // ToggleAssistant is called only when the dock is closed; if the dock is open but the
            // panel is not captured yet, a re-render is just requested.
            if (!_assistantOpen) await ToggleAssistant();
            StateHasChanged();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Runs after every render. The pending fix is delivered on the first render after
            // _assistantPanel is captured and then cleared, so it is sent only once.
            if (_pendingFix is var (query, error))
            {
                if (_assistantPanel != null)
                {
                    // Cleared before the await, so a render that happens during AskFixAsync does
                    // not send the same fix a second time.
                    _pendingFix = null;
                    await _assistantPanel.AskFixAsync(query, error);
                }
            }
        }

        private async Task StartEditorResize(MouseEventArgs e)
        {
            _isEditorResizing = true;
            // Same hand-off as the assistant splitter: JS reports mouse movement until release and
            // then calls EndDaxEditorResize.
            await JSRuntime.InvokeVoidAsync("startDaxEditorResize", DotNetObjectReference.Create(this));
        }

        /// <summary>
        /// Called from JavaScript as the dragged handle moves: grows or shrinks the editor pane.
        /// </summary>
        [JSInvokable]
        public void OnDaxEditorResize(double deltaY)
        {
            if (!_isEditorResizing) return;
            // Example: at height 260, a delta of 30 gives 290, and a delta of -250 gives 10, which
            // is clamped up to 80.
            _editorHeight = (int)Math.Clamp(_editorHeight + deltaY, DaxEditorMinHeight, 2000);
            StateHasChanged();
        }

        [JSInvokable]
        public async Task EndDaxEditorResize()
        {
            _isEditorResizing = false;
            // The height is saved only once the drag ends.
            SettingsService.Settings.DaxQueryEditorHeight = _editorHeight;
            await SettingsService.SaveAsync();
        }

        // ========================================
        // TAB MANAGEMENT
        // ========================================

        private void LoadTabs()
        {
            // When the saved list is empty, the one default tab is added to the settings list
            // itself, so the panel always starts with at least one tab.
            var saved = SettingsService.Settings.DaxQueryTabs;
            if (saved.Count == 0)
                saved.Add(new SavedDaxQueryTab()); // always one tab

            // A separate list, so adding or removing tabs does not change the settings list until
            // SaveTabs assigns it back.
            _tabs = saved.ToList();
            foreach (var tab in _tabs)
                _tabStates[tab.Id] = new QueryTabState { _queryText = tab.QueryText };

            // A saved active id that no longer matches any tab falls back to the first tab.
            _activeTabId = SettingsService.Settings.ActiveDaxQueryTabId is { } savedId && _tabStates.ContainsKey(savedId)
                ? savedId : _tabs[0].Id;
        }

        private void OnSessionChanged()
        {
            // InvokeAsync routes the re-render through the component's dispatcher, since these
            // events come from shared services.
            InvokeAsync(StateHasChanged);
        }

        private void SwitchTab(string tabId)
        {
            // Clicking the active tab does nothing, so its model and target selection is not
            // reapplied.
            if (_activeTabId == tabId) return;
            _activeTabId = tabId;
            SettingsService.Settings.ActiveDaxQueryTabId = tabId;
            // The save is not awaited; the session's model and target are then switched to what
            // this tab last ran against.
            _ = SettingsService.SaveAsync();
            RestoreTabSelection(tabId);
        }

        /// <summary>
        /// Makes the session's current model/target match this tab's recorded ones. A tab without
        /// a recorded model leaves the session alone.
        /// </summary>
        private void RestoreTabSelection(string tabId)
        {
            var tab = _tabs.FirstOrDefault(t => t.Id == tabId);
            // A tab that has never run a query has no recorded model and leaves the session as it
            // is.
            if (tab?.ModelPath == null) return;

            if (string.Equals(tab.ModelPath, DaxSession.SelectedModelPath, StringComparison.OrdinalIgnoreCase))
            {
                // Same model, other target — the common case.
                var target = DaxSession.Targets.FirstOrDefault(t =>
                    t.Kind == tab.TargetKind && string.Equals(t.Label, tab.TargetLabel, StringComparison.OrdinalIgnoreCase));
                // Only an exact kind-and-label match is applied; when the recorded target is no
                // longer listed, the current target is kept.
                if (target != null && target != DaxSession.SelectedTarget)
                    DaxSession.SelectTarget(target);
                return;
            }

            // The returned task is not awaited, so the method returns before the new model and
            // target are selected; the selection arrives later through the session's Changed
            // event.
            DaxSession.SelectModelAsync(tab.ModelPath, tab.ModelName ?? tab.ModelPath, tab.ModelIsTmdl,
                tab.TargetLabel, tab.TargetKind);
        }

        /// <summary>
        /// Records the current model/target against the active tab, so switching tabs can put the
        /// session back exactly how this query was last run.
        /// </summary>
        private void RecordActiveTabTarget(DaxQueryTarget target)
        {
            // Called from ExecuteQuery, so a tab records the model and target it was last run
            // against, not whatever was merely selected while it was open.
            var tab = _tabs.FirstOrDefault(t => t.Id == _activeTabId);
            if (tab == null) return;
            // Unchanged model and target return early, so repeated runs do not rewrite settings.
            if (string.Equals(tab.ModelPath, DaxSession.SelectedModelPath, StringComparison.OrdinalIgnoreCase)
                && tab.TargetKind == target.Kind && string.Equals(tab.TargetLabel, target.Label, StringComparison.OrdinalIgnoreCase))
                return;

            tab.ModelPath = DaxSession.SelectedModelPath;
            tab.ModelName = DaxSession.SelectedModelName;
            tab.ModelIsTmdl = DaxSession.SelectedModelIsTmdl;
            tab.TargetLabel = target.Label;
            tab.TargetKind = target.Kind;
            SaveTabs();
        }

        private void AddTab()
        {
            // The name starts at count + 1 and counts up past names already in use. Example: with
            // tabs "Query 1" and "Query 3" the count is 2, "Query 3" is taken, and the new tab is
            // named "Query 4".
            var n = _tabs.Count + 1;
            while (_tabs.Any(t => t.Name == $"Query {n}")) n++;
            var tab = new SavedDaxQueryTab { Name = $"Query {n}" };
            _tabs.Add(tab);
            // A fresh state starts from the default EVALUATE skeleton; the new tab becomes active
            // and is saved at once.
            _tabStates[tab.Id] = new QueryTabState();
            _activeTabId = tab.Id;
            SaveTabs();
            FeatureTracker.TrackFeature("dax-query-tab-new");
        }

        /// <summary>
        /// Another surface hands the panel a ready-made DAX query to run against the live model —
        /// opened as a new, active tab so the user's existing queries stay untouched.
        /// </summary>
        private void OnNewQueryRequested(NewQueryRequest request) =>
            InvokeAsync(() => AddTabWithQuery(request.TabName, request.Dax));

        private void AddTabWithQuery(string name, string dax)
        {
            // Suffix until the name is free so repeated requests each get their own tab.
            var candidate = name;
            // The first duplicate gets " (2)", then " (3)", and so on; each candidate is built
            // from the original name, so suffixes do not pile up.
            for (var i = 2; _tabs.Any(t => t.Name == candidate); i++)
                candidate = $"{name} ({i})";

            var tab = new SavedDaxQueryTab { Name = candidate, QueryText = dax };
            _tabs.Add(tab);
            _tabStates[tab.Id] = new QueryTabState { _queryText = dax };
            _activeTabId = tab.Id;
            SaveTabs();
            // StateHasChanged is called explicitly because this runs from an event, not from a UI
            // callback of this component.
            StateHasChanged();
        }

        private void CloseTab(string tabId)
        {
            // The last tab is never removed here; CloseOrResetTab handles that case.
            if (_tabs.Count <= 1) return; // always keep at least one
            // The index is taken before removal, so the neighbour at that position can take over.
            // Example: closing the active tab at index 2 of 3 leaves 2 tabs, and Math.Min(2, 1)
            // activates the one now at index 1.
            var index = _tabs.FindIndex(t => t.Id == tabId);
            _tabs.RemoveAll(t => t.Id == tabId);
            _tabStates.Remove(tabId);

            if (_activeTabId == tabId)
                _activeTabId = _tabs[Math.Min(index, _tabs.Count - 1)].Id;

            SaveTabs();
            FeatureTracker.TrackFeature("dax-query-tab-close");
        }

        private void StartRename(SavedDaxQueryTab tab)
        {
            _renamingTabId = tab.Id;
            // The input starts with the current name; nothing is saved until FinishRename.
            _renameText = tab.Name;
            StateHasChanged();
        }

        private void OpenTabContextMenu(MouseEventArgs e, SavedDaxQueryTab tab)
        {
            _ctxMenuTab = tab;
            // Client coordinates match the fixed positioning of the menu, so it opens at the
            // cursor.
            _ctxMenuX = e.ClientX;
            _ctxMenuY = e.ClientY;
            _ctxMenuOpen = true;
            StateHasChanged();
        }

        private void CloseTabContextMenu()
        {
            _ctxMenuOpen = false;
            _ctxMenuTab = null;
            StateHasChanged();
        }

        private void RenameFromContextMenu()
        {
            // The tab is read first because CloseTabContextMenu clears _ctxMenuTab.
            var tab = _ctxMenuTab;
            CloseTabContextMenu();
            if (tab != null) StartRename(tab);
        }

        private void CloseFromContextMenu()
        {
            // Goes through CloseOrResetTab, so closing the only tab from the menu resets it rather
            // than doing nothing.
            var id = _ctxMenuTab?.Id;
            CloseTabContextMenu();
            if (id != null) CloseOrResetTab(id);
        }

        /// <summary>Closing the last remaining tab just resets it to a fresh query.</summary>
        private void CloseOrResetTab(string id)
        {
            if (_tabs.Count > 1)
            {
                CloseTab(id);
                return;
            }

            // Removing the last tab and adding a new one in the same handler gives a fresh tab
            // with a new id and the default query; the empty list is never rendered.
            _tabs.RemoveAll(t => t.Id == id);
            _tabStates.Remove(id);
            AddTab();
        }

        private async Task SaveQueryFromContextMenu()
        {
            // The tab is kept before the menu closes; the text saved is the live editor text when
            // a state exists, otherwise the persisted text.
            var tab = _ctxMenuTab;
            CloseTabContextMenu();
            if (tab == null) return;

            try
            {
                var text = _tabStates.TryGetValue(tab.Id, out var ts) ? ts._queryText : tab.QueryText;
                var content = System.Text.Encoding.UTF8.GetBytes(text ?? "");
                // The tab name is sanitised for use as the suggested file name, with a ".dax"
                // extension added.
                var defaultName = MakeSafeFileName(tab.Name) + ".dax";

                // An empty or null returned path is treated as cancelled, so neither the success
                // notice nor the tracking runs.
                var savedPath = await NativeDialog.ShowSaveFilePickerAsync(content, defaultName, "Save DAX Query", "*.dax");
                if (!string.IsNullOrEmpty(savedPath))
                {
                    Notifications.Add($"Saved to {savedPath}", Severity.Success);
                    FeatureTracker.TrackFeature("dax-query-tab-save");
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and shown as a notification rather than thrown into the
                // render pipeline.
                DebugLogService.LogError("DaxQueryPanel", $"Save DAX query failed: {ex.Message}", ex.ToString());
                Notifications.Add($"Couldn't save the query: {ex.Message}", Severity.Error);
            }
        }

        private async Task OpenQueryFromContextMenu()
        {
            CloseTabContextMenu();

            // Picker cancellation returns before the try block; only reading the file and creating
            // the tab are guarded.
            var path = await NativeDialog.ShowFilePickerAsync("Open DAX Query", "*.dax");
            if (string.IsNullOrEmpty(path)) return;

            try
            {
                var content = await System.IO.File.ReadAllTextAsync(path);
                // The tab takes the file name without its extension, and AddTabWithContent makes
                // it unique.
                AddTabWithContent(System.IO.Path.GetFileNameWithoutExtension(path), content);
                Notifications.Add($"Opened '{System.IO.Path.GetFileName(path)}'", Severity.Success);
                FeatureTracker.TrackFeature("dax-query-tab-open");
            }
            catch (Exception ex)
            {
                DebugLogService.LogError("DaxQueryPanel", $"Open DAX query failed: {ex.Message}", ex.ToString());
                Notifications.Add($"Couldn't open the query: {ex.Message}", Severity.Error);
            }
        }

        private void AddTabWithContent(string name, string content)
        {
            // A blank name becomes "Query". The loop below then adds " (2)", " (3)" and so on:
            // opening "Sales.dax" twice gives "Sales" and then "Sales (2)".
            var baseName = string.IsNullOrWhiteSpace(name) ? "Query" : name.Trim();
            var finalName = baseName;
            var i = 2;
            while (_tabs.Any(t => t.Name == finalName)) finalName = $"{baseName} ({i++})";

            var tab = new SavedDaxQueryTab { Name = finalName, QueryText = content };
            _tabs.Add(tab);
            _tabStates[tab.Id] = new QueryTabState { _queryText = content };
            _activeTabId = tab.Id;
            // Unlike AddTabWithQuery, there is no StateHasChanged here; the calling UI handler's
            // completion re-renders.
            SaveTabs();
        }

        /// <summary>Strips characters Windows won't accept in a file name.</summary>
        private static string MakeSafeFileName(string name)
        {
            // The set of invalid characters comes from the current platform; each one becomes '_'.
            // Example: on Windows, "Q1: Sales?" becomes "Q1_ Sales_".
            var invalid = System.IO.Path.GetInvalidFileNameChars();
            var safe = new string((name ?? "").Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
            // A name that ends up empty after trimming falls back to "Query".
            return string.IsNullOrWhiteSpace(safe) ? "Query" : safe;
        }

        private void FinishRename()
        {
            // Returns early after Escape or a second commit, because blur fires after Enter too.
            if (_renamingTabId == null) return;
            var tab = _tabs.FirstOrDefault(t => t.Id == _renamingTabId);
            // A blank entry keeps the old name; the input is closed either way.
            if (tab != null && !string.IsNullOrWhiteSpace(_renameText))
            {
                tab.Name = _renameText.Trim();
                SaveTabs();
            }
            _renamingTabId = null;
        }

        private void OnRenameKeyDown(KeyboardEventArgs e)
        {
            // Escape only clears the rename id, so the blur that follows finds nothing to commit
            // and the old name stays.
            if (e.Key == "Enter") FinishRename();
            else if (e.Key == "Escape") _renamingTabId = null;
        }

        private void OnQueryTextChanged(string tabId, string value)
        {
            // Changes from an editor whose tab has already been closed are ignored.
            if (!_tabStates.TryGetValue(tabId, out var state)) return;
            state._queryText = value;
            var tab = _tabs.FirstOrDefault(t => t.Id == tabId);
            if (tab != null)
            {
                tab.QueryText = value;
                // Typing saves through the debounce, not on every keystroke.
                SaveTabsDebounced();
            }
        }

        /// <summary>
        /// Single-shot timer, replaced on each keystroke so that only the last edit within one
        /// second writes settings.
        /// </summary>
        private System.Threading.Timer? _saveTimer;

        private void SaveTabsDebounced()
        {
            // Disposing the previous timer before its due time cancels its pending save. Example:
            // three keystrokes 300 ms apart give one save about a second after the last one.
            _saveTimer?.Dispose();
            // Due in 1000 ms with an infinite period, so it fires once. The callback runs on a
            // thread-pool thread, not the render dispatcher.
            _saveTimer = new System.Threading.Timer(_ =>
            {
                SettingsService.Settings.DaxQueryTabs = _tabs.ToList();
                SettingsService.Settings.ActiveDaxQueryTabId = _activeTabId;
                _ = SettingsService.SaveAsync();
            }, null, 1000, System.Threading.Timeout.Infinite);
        }

        private void SaveTabs()
        {
            // Assigns a new list copy and the active id, then starts a save without awaiting it.
            SettingsService.Settings.DaxQueryTabs = _tabs.ToList();
            SettingsService.Settings.ActiveDaxQueryTabId = _activeTabId;
            _ = SettingsService.SaveAsync();
        }

        // ========================================
        // QUERY EXECUTION
        // ========================================

        private async Task ExecuteQuery()
        {
            // The target is checked again inside the try block because CanExecute and the selected
            // target come from separate session members.
            if (!CanExecute) return;
            // The state is captured before any await, so the result lands in the tab that started
            // the query even if the user switches tabs while it runs.
            var state = ActiveState;
            var query = state._queryText;
            // Blank or whitespace-only text runs nothing and leaves the previous result on screen.
            if (string.IsNullOrWhiteSpace(query)) return;

            state._isExecuting = true;
            StateHasChanged();

            try
            {
                var target = DaxSession.SelectedTarget;
                // A target needs to be queryable, have a config and have a deployed model name
                // before ExecuteDaxAsync can be called.
                if (target == null || !target.IsQueryable || target.Config == null || string.IsNullOrEmpty(target.DeployedModelName))
                {
                    Notifications.Add(target?.UnavailableReason ?? "Select a model and a query target first.", Severity.Warning);
                    // Returning inside try still runs the finally block, which clears the busy
                    // flag and re-renders.
                    return;
                }

                // The tab's model and target are recorded before the query runs, so they are kept
                // even when the query later fails.
                RecordActiveTabTarget(target);
                FeatureTracker.TrackFeature(target.Kind == DaxTargetKind.WorkingModel
                    ? "dax-query-working-model" : "dax-query-environment");
                if (!string.IsNullOrEmpty(DaxSession.ImpersonatedUpn))
                    FeatureTracker.TrackFeature("dax-query-impersonation");

                // Only working-model targets need deploying first; a failed deploy has already
                // shown its own notification, so the query is skipped.
                if (target.Kind == DaxTargetKind.WorkingModel && !await EnsureWorkingModelDeployedAsync(target))
                    return;

                // A null UPN runs without impersonation; a set UPN runs the query as that user for
                // row-level security testing.
                state._queryResult = await ProcessingService.ExecuteDaxAsync(
                    target.DeployedModelName,
                    query,
                    target.Config,
                    DaxSession.ImpersonatedUpn);
            }
            catch (Exception ex)
            {
                DebugLogService.LogError("DaxQueryPanel", $"DAX query failed: {ex.Message}", ex.ToString());
                // An exception becomes an error result with zero time, so the error alert and "Fix
                // with AI" appear just as for a query error returned by the service.
                state._queryResult = DaxQueryResult.Error(ex.Message, TimeSpan.Zero);
            }
            finally
            {
                state._isExecuting = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Makes sure the selected open model is actually on the working server before querying
        /// it there — see <see cref="IProcessingService.EnsureDeployedAsync"/>.
        /// </summary>
        private async Task<bool> EnsureWorkingModelDeployedAsync(DaxQueryTarget target)
        {
            // Without a config or a selected path there is nothing to check, so true is returned
            // and the query goes ahead.
            if (target.Config == null || string.IsNullOrEmpty(DaxSession.SelectedModelPath))
                return true;

            // Both paths are made absolute and lose any trailing separator, then compared without
            // case, so "C:\\Models\\Sales\\" matches "c:\\models\\sales".
            var wanted = System.IO.Path.GetFullPath(DaxSession.SelectedModelPath)
                .TrimEnd(System.IO.Path.DirectorySeparatorChar);
            var open = SessionService.OpenModels.FirstOrDefault(m =>
                !string.IsNullOrEmpty(m.FilePath) &&
                System.IO.Path.GetFullPath(m.FilePath).TrimEnd(System.IO.Path.DirectorySeparatorChar)
                    .Equals(wanted, StringComparison.OrdinalIgnoreCase));

            // Only a loaded open model with a TOM model can be deployed; otherwise the query goes
            // ahead and reports its own error.
            if (open?.TomModel?.Model == null)
                return true; // loaded some other way; the query will fail with the real reason

            string? error = null;
            // Keeps the last non-empty error message from progress reports, to use in the failure
            // notification.
            var progress = new Progress<ProcessingProgress>(p => { if (!string.IsNullOrEmpty(p.ErrorMessage)) error = p.ErrorMessage; });
            try
            {
                // A true result means the model is deployed and ready, so the query can go ahead;
                // false or an exception falls through to the failure path.
                if (await ProcessingService.EnsureDeployedAsync(open, target.Config, progress))
                    return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                DebugLogService.LogError("DaxQueryPanel", $"Working model deploy before query failed: {ex.Message}", ex.ToString());
            }

            // Reached when deployment returned false or threw; the most specific error text found
            // is used, or a placeholder.
            DebugLogService.LogWarning("DaxQueryPanel", $"Working model deploy before query failed: {error ?? "unknown"}");
            Notifications.Add($"Couldn't deploy '{DaxSession.SelectedModelName}' to the working server, so there's nothing to query: {error ?? "see the debug log"}", Severity.Error);
            return false;
        }

        // ========================================
        // EVENT HANDLERS
        // ========================================

        /// <summary>
        /// Pretty-prints the active editor's current query.
        /// </summary>
        private async Task FormatQuery()
        {
            // Formatting is done by the active DaxEditor itself and does nothing before that
            // editor has been captured.
            if (ActiveState._editorRef != null)
                await ActiveState._editorRef.FormatAsync();
        }

        private void ClearQuery()
        {
            var state = ActiveState;
            // Resets to the same skeleton new tabs start with and removes the result, so the empty
            // prompt shows again.
            state._queryText = "EVALUATE\n\t";
            state._queryResult = null;
            var tab = _tabs.FirstOrDefault(t => t.Id == _activeTabId);
            // Saved right away rather than debounced, since this is one deliberate action.
            if (tab != null) { tab.QueryText = state._queryText; SaveTabs(); }
        }

        /// <summary>
        /// Exports the active query result as CSV, XLSX or ODS via the injected
        /// <see cref="DaxResultExportService"/> and hands the file to the shared
        /// <c>downloadFile(name, mimeType, base64Data)</c> JS helper.
        /// </summary>
        private async Task ExportResults(string ext)
        {
            var result = ActiveState._queryResult;
            // Only successful results are exported; a null or failed result returns without
            // showing any progress.
            if (result?.IsSuccess != true) return;

            _exporting = true;
            StateHasChanged();
            try
            {
                // 1. Resolve bytes + MIME for the requested format.
                var (bytes, mimeType) = ext switch
                {
                    ".ods" => (await DaxExport.ToOdsAsync(result),
                        "application/vnd.oasis.opendocument.spreadsheet"),
                    ".csv" => (await DaxExport.ToCsvAsync(result),
                        "text/csv"),
                    _ /* .xlsx */ => (await DaxExport.ToXlsxAsync(result),
                        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"),
                };

                // The default branch of the switch above covers ".xlsx" and any other extension.
                // The file name is the model name, or "DAX_Query" when blank, followed by
                // "_Results_", a local timestamp in yyyyMMdd_HHmmss form, and the extension.
                var safeModel = string.IsNullOrWhiteSpace(DaxSession.SelectedModelName) ? "DAX_Query" : DaxSession.SelectedModelName;
                var fileName = $"{safeModel}_Results_{DateTime.Now:yyyyMMdd_HHmmss}{ext}";

                // 2. Hand off to the `downloadFile` JS helper — it expects base64.
                // Conversion runs on the threadpool so large results don't block the UI thread.
                var data = await Task.Run(() => Convert.ToBase64String(bytes));
                // The file name, MIME type and base64 data are passed in the order the
                // downloadFile helper takes them.
                await JSRuntime.InvokeVoidAsync("downloadFile", fileName, mimeType, data);

                // The feature key drops the dot, for example ".csv" gives "dax-export-csv".
                FeatureTracker.TrackFeature($"dax-export-{ext.TrimStart('.')}");
                Notifications.Add($"Exported {fileName}", Severity.Success);
            }
            catch (Exception ex)
            {
                DebugLogService.LogError("DaxQuery", $"Export failed: {ex.Message}", ex.ToString());
                Notifications.Add($"Export failed: {ex.Message}", Severity.Error);
            }
            finally
            {
                // Always reset, so a failed export does not leave the Export menu disabled.
                _exporting = false;
                StateHasChanged();
            }
        }

        // ========================================
        // RESULT HELPERS
        // ========================================

        private IEnumerable<ResultRow> GetResultRows()
        {
            var result = ActiveState._queryResult;
            // Either part missing yields no rows, and the grid shows empty.
            if (result?.Rows == null) yield break;
            if (result.Columns == null) yield break;

            // The columns are copied to a list once, so each row can be paired with them by index.
            var columns = result.Columns.ToList();
            foreach (var row in result.Rows)
            {
                var resultRow = new ResultRow();
                var values = row.ToList();
                // Values are matched to columns by position and stop at the shorter of the two. A
                // row with fewer values leaves the rest unset (shown as "(null)"), and extra
                // values are dropped.
                for (int i = 0; i < columns.Count && i < values.Count; i++)
                    resultRow.SetValue(columns[i].Name, values[i]);
                yield return resultRow;
            }
        }

        private static string FormatValue(object? value)
        {
            // Number and boolean output follows fixed rules: 1234.5m gives "1,234.50" (N2), 0.5 as
            // a double gives "0.5000" (N4), and true gives "TRUE"; digit grouping follows the
            // current culture.
            return value switch
            {
                null => "(null)",
                DBNull => "(null)",
                DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss"),
                DateTimeOffset dto => dto.ToString("yyyy-MM-dd HH:mm:ss"),
                decimal d => d.ToString("N2"),
                double d => d.ToString("N4"),
                float f => f.ToString("N4"),
                bool b => b ? "TRUE" : "FALSE",
                _ => value.ToString() ?? "(null)"
            };
        }

        private static string FormatTime(TimeSpan time)
        {
            // Example: 450 ms gives "450ms", 1234 ms gives "1.23s", and 90 s gives "1.5m".
            if (time.TotalMilliseconds < 1000)
                return $"{time.TotalMilliseconds:F0}ms";
            if (time.TotalSeconds < 60)
                return $"{time.TotalSeconds:F2}s";
            return $"{time.TotalMinutes:F1}m";
        }

        // ========================================
        // IMPERSONATE (RLS TESTING)
        // ========================================

        private async Task OpenImpersonateDialog()
        {
            // The dialog is seeded with the current UPN so it can show or change the active
            // impersonation.
            var parameters = new DialogParameters<ImpersonateDialog>
            {
                { x => x.CurrentUpn, DaxSession.ImpersonatedUpn }
            };
            var options = new DialogOptions { CloseButton = true, MaxWidth = MaxWidth.Medium, FullWidth = true };

            var dialog = await DialogService.ShowAsync<ImpersonateDialog>("Test as User (RLS)", parameters, options);
            var result = await dialog.Result;
            // Cancelling leaves impersonation unchanged; any other close passes the returned data
            // on, and a missing or non-string value is passed as null.
            if (result?.Canceled == true) return;

            var upn = result?.Data as string;
            DaxSession.SetImpersonation(upn);
            // The notice reads the session after SetImpersonation, so it reflects the value the
            // session actually kept: a warning while impersonating, info once it has stopped.
            Notifications.Add(
                DaxSession.ImpersonatedUpn != null ? "Impersonating: " + DaxSession.ImpersonatedUpn : "Impersonation stopped.",
                DaxSession.ImpersonatedUpn != null ? Severity.Warning : Severity.Info);
        }

        public void Dispose()
        {
            // Matches the three subscriptions made in OnInitialized, so the shared services no
            // longer hold this component's handlers.
            SessionService.SessionChanged -= OnSessionChanged;
            DaxSession.Changed -= OnSessionChanged;
            DaxSession.NewQueryRequested -= OnNewQueryRequested;
            // Disposing the timer drops any debounced save that has not fired yet.
            _saveTimer?.Dispose();
        }
    }
}
