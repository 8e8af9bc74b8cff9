/*
 * Shows a git diff of one file between HEAD and either the index or the working tree, drawn by
 * hand-written render-tree code rather than markup. Each parameter set runs LoadDiff, which reads
 * both versions through IGitService on a background thread and builds a DiffPlex side-by-side
 * model and an inline model. It also reads the file's staged status, and RebuildSections then cuts
 * the active model's lines into changed hunks with three context lines, plus collapsible folds of
 * unchanged lines. BuildRenderTree draws a toolbar, an optional TMDL banner, and then a loading,
 * error or pane view chosen from the shared fields. Toolbar actions reload, re-section, stage,
 * revert or close, and stage, revert and close report back through the OnFileStaged and OnClose
 * callbacks. The SessionChanged subscription made in OnInitialized is removed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using DiffPlex;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;
using BelveFen.TelemetryForge.Desktop;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;

using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components
{
    /// <summary>
    /// IDisposable is implemented only to detach the SessionChanged handler when the component is
    /// removed.
    /// </summary>
    public class DiffViewerTab : ComponentBase, IDisposable
    {
        [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
        [Inject] private IDialogService DialogService { get; set; } = default!;
        [Inject] private NotificationService Notifications { get; set; } = default!;
        [Inject] private IFeatureTracker FeatureTracker { get; set; } = default!;
        [Inject] private ProjectService ProjectService { get; set; } = default!;
        [Inject] private ModelSessionService SessionService { get; set; } = default!;
        /// <summary>
        /// Git calls are synchronous; LoadDiff wraps them in Task.Run, but StageFile and RevertFile
        /// call them directly on the renderer's thread.
        /// </summary>
        [Inject] private IGitService GitService { get; set; } = default!;

        /// <summary>
        /// RepoPath and FilePath feed every git call, and FilePath is compared by exact string
        /// equality against the status entries' RelativePath. ShowStaged is read only once, in
        /// OnInitialized.
        /// </summary>
        [Parameter, EditorRequired]
        public DiffViewState DiffState { get; set; } = default!;

        /// <summary>
        /// Raised by the close button and after a successful revert; the parent is expected to
        /// remove the tab.
        /// </summary>
        [Parameter]
        public EventCallback OnClose { get; set; }

        /// <summary>
        /// Raised only after GitService.StageFile returns without throwing and _isStaged has been
        /// set.
        /// </summary>
        [Parameter]
        public EventCallback OnFileStaged { get; set; }

        /// <summary>
        /// Starts in side-by-side mode. LoadDiff forces it to false for new files, and the toolbar
        /// toggle flips it without reloading.
        /// </summary>
        private bool _sideBySide = true;
        /// <summary>
        /// Starts true so the first render, which runs before LoadDiff finishes, shows the spinner
        /// rather than an empty container.
        /// </summary>
        private bool _isLoading = true;
        /// <summary>
        /// Both contents are written inside the Task.Run lambda in LoadDiff. An empty HEAD copy is
        /// what marks a file as new.
        /// </summary>
        private string _originalContent = "";
        private string _modifiedContent = "";

        /// <summary>
        /// Case-insensitive extension test. It decides whether the TMDL context banner is rendered
        /// under the toolbar.
        /// </summary>
        private bool IsTmdlFile => DiffState.FilePath.EndsWith(".tmdl", StringComparison.OrdinalIgnoreCase);

        // ── Icons ──────────────────────────────────────────────

        private const string CompareIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M10 3H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h5v2h2V1h-2v2zm0 15H5l5-6v6zm9-15h-5v2h5v13l-5-6v9h5c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2z\"/>";
        private const string InlineViewIcon = "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M3,17v-2c0-1.1,0.9-2,2-2h14c1.1,0,2,0.9,2,2v2c0,1.1-0.9,2-2,2H5C3.9,19,3,18.1,3,17z M3,7v2c0,1.1,0.9,2,2,2h14 c1.1,0,2-0.9,2-2V7c0-1.1-0.9-2-2-2H5C3.9,5,3,5.9,3,7z\"/>";
        private const string SideBySideIcon = "<rect fill=\"none\" height=\"24\" width=\"24\"/><g><path d=\"M14.67,5v14H9.33V5H14.67z M15.67,19H21V5h-5.33V19z M8.33,19V5H3v14H8.33z\"/></g>";
        private const string StageIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>";
        private const string RevertIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12.5 8c-2.65 0-5.05.99-6.9 2.6L2 7v9h9l-3.62-3.62c1.39-1.16 3.16-1.88 5.12-1.88 3.54 0 6.55 2.31 7.6 5.5l2.37-.78C21.08 11.03 17.15 8 12.5 8z\"/>";
        private const string CloseIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z\"/>";
        private const string ErrorIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z\"/>";
        private const string UnfoldIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 5.83L15.17 9l1.41-1.41L12 3 7.41 7.59 8.83 9 12 5.83zm0 12.34L8.83 15l-1.41 1.41L12 21l4.59-4.59L15.17 15 12 18.17z\"/>";

        // ── Rendering ──────────────────────────────────────────

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "diff-viewer-tab");

            // Each helper runs inside its own region so its sequence numbers can restart at 0
            // without clashing with the numbers used here.
            builder.OpenRegion(2);
            RenderToolbar(builder);
            builder.CloseRegion();

            if (IsTmdlFile)
            {
                builder.OpenRegion(3);
                RenderTmdlBanner(builder);
                builder.CloseRegion();
            }

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "diff-editor-container");

            // The branches are checked in order: loading, then error, then side-by-side, then
            // inline. If the chosen model is null, the container stays empty.
            if (_isLoading)
            {
                builder.OpenRegion(6);
                RenderLoading(builder);
                builder.CloseRegion();
            }
            else if (_loadError != null)
            {
                builder.OpenRegion(7);
                RenderError(builder);
                builder.CloseRegion();
            }
            else if (_sideBySide && _sideBySideModel != null)
            {
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "diff-panes side-by-side");

                builder.OpenRegion(10);
                // The pane's content element is captured into _leftPane or _rightPane so
                // OnAfterRenderAsync can hand both references to the scroll-sync script.
                RenderPane(builder, "Original (HEAD)", _sideBySideModel.OldText.Lines, value => _leftPane = value);
                builder.CloseRegion();

                builder.OpenRegion(11);
                RenderPane(builder, "Modified (Working)", _sideBySideModel.NewText.Lines, value => _rightPane = value);
                builder.CloseRegion();

                builder.CloseElement();
            }
            else if (_inlineModel != null)
            {
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "diff-panes inline-view");

                builder.OpenRegion(14);
                // The inline pane passes no capture callback because scroll sync applies only to
                // the two side-by-side panes.
                RenderPane(builder, _isNewFile ? "New File (Working)" : "Unified Diff", _inlineModel.Lines, null);
                builder.CloseRegion();

                builder.CloseElement();
            }

            // Closes the editor container first and then the root div opened at the top.
            builder.CloseElement();
            builder.CloseElement();

            // The style block is emitted as raw markup on every render, so the CSS lives inside
            // the component's own output.
            builder.AddMarkupContent(15, DiffStyles);
        }

        private void RenderToolbar(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "diff-toolbar");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "diff-file-info");

            builder.OpenComponent<MudIcon>(4);
            builder.AddComponentParameter(5, "Icon", CompareIcon);
            builder.AddComponentParameter(6, "Size", Size.Small);
            builder.AddComponentParameter(7, "Class", "mr-2");
            builder.CloseComponent();

            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "diff-filename");
            builder.AddContent(10, Path.GetFileName(DiffState.FilePath));
            builder.CloseElement();

            builder.OpenComponent<MudText>(11);
            builder.AddComponentParameter(12, "Typo", Typo.caption);
            builder.AddComponentParameter(13, "Color", Color.Secondary);
            builder.AddComponentParameter(14, "Class", "ml-2");
            // The caption follows _showStaged, not DiffState.ShowStaged, so it changes when the
            // toggle group is used.
            builder.AddComponentParameter(15, "ChildContent", (RenderFragment)(content =>
                content.AddContent(0, _showStaged ? "Staged Changes" : "Working Changes")));
            builder.CloseComponent();

            builder.CloseElement();

            builder.OpenComponent<MudSpacer>(16);
            builder.CloseComponent();

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "diff-actions");

            // For new files both the staged/working toggle and the view toggle are hidden, so the
            // forced inline view cannot be switched back from here.
            if (!_isNewFile)
            {
                builder.OpenComponent<MudToggleGroup<bool>>(19);
                builder.AddComponentParameter(20, "Value", _showStaged);
                // Choosing Working or Staged goes through OnShowStagedChanged, which reloads both
                // contents from git.
                builder.AddComponentParameter(21, "ValueChanged", EventCallback.Factory.Create<bool>(this, OnShowStagedChanged));
                builder.AddComponentParameter(22, "Size", Size.Small);
                builder.AddComponentParameter(23, "Class", "mr-2");
                builder.AddComponentParameter(24, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<MudToggleItem<bool>>(0);
                    content.AddComponentParameter(1, "Value", false);
                    content.AddComponentParameter(2, "Text", "Working");
                    content.CloseComponent();

                    content.OpenComponent<MudToggleItem<bool>>(3);
                    content.AddComponentParameter(4, "Value", true);
                    content.AddComponentParameter(5, "Text", "Staged");
                    content.CloseComponent();
                }));
                builder.CloseComponent();

                builder.OpenComponent<MudToggleIconButton>(25);
                builder.AddComponentParameter(26, "Toggled", _sideBySide);
                // Switching views only rebuilds sections from the models already loaded; it makes
                // no git call.
                builder.AddComponentParameter(27, "ToggledChanged", EventCallback.Factory.Create<bool>(this, OnSideBySideChanged));
                builder.AddComponentParameter(28, "Icon", InlineViewIcon);
                builder.AddComponentParameter(29, "ToggledIcon", SideBySideIcon);
                builder.AddComponentParameter(30, "Size", Size.Small);
                builder.AddComponentParameter(31, "Class", "mr-1");
                builder.CloseComponent();
            }

            builder.OpenComponent<MudTooltip>(32);
            builder.AddComponentParameter(33, "Text", "Stage File");
            builder.AddComponentParameter(34, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudIconButton>(0);
                content.AddComponentParameter(1, "Icon", StageIcon);
                content.AddComponentParameter(2, "Size", Size.Small);
                content.AddComponentParameter(3, "Color", Color.Success);
                content.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StageFile));
                // Stage is disabled once _isStaged is true. That flag comes from git status at
                // load time or is set by a successful StageFile.
                content.AddComponentParameter(5, "Disabled", _isStaged);
                content.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudTooltip>(35);
            builder.AddComponentParameter(36, "Text", "Revert Changes");
            builder.AddComponentParameter(37, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudIconButton>(0);
                content.AddComponentParameter(1, "Icon", RevertIcon);
                content.AddComponentParameter(2, "Size", Size.Small);
                content.AddComponentParameter(3, "Color", Color.Warning);
                // Revert has no disabled state; RevertFile asks for confirmation before doing
                // anything.
                content.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RevertFile));
                content.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudTooltip>(38);
            builder.AddComponentParameter(39, "Text", "Close Diff");
            builder.AddComponentParameter(40, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudIconButton>(0);
                content.AddComponentParameter(1, "Icon", CloseIcon);
                content.AddComponentParameter(2, "Size", Size.Small);
                content.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
                content.CloseComponent();
            }));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders a dense info alert whose bold text comes from GetTmdlContext, followed by a
        /// fixed format label.
        /// </summary>
        private void RenderTmdlBanner(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudAlert>(0);
            builder.AddComponentParameter(1, "Severity", Severity.Info);
            builder.AddComponentParameter(2, "Dense", true);
            builder.AddComponentParameter(3, "Class", "tmdl-context-banner");
            builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenComponent<MudText>(0);
                alert.AddComponentParameter(1, "Typo", Typo.caption);
                alert.AddComponentParameter(2, "ChildContent", (RenderFragment)(text =>
                {
                    text.OpenElement(0, "strong");
                    text.AddContent(1, GetTmdlContext());
                    text.CloseElement();
                    text.AddContent(2, " — TMDL format");
                }));
                alert.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Static because it uses no component state, only a spinner and a fixed message.
        /// </summary>
        private static void RenderLoading(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "loading-overlay");

            builder.OpenComponent<MudProgressCircular>(2);
            builder.AddComponentParameter(3, "Indeterminate", true);
            builder.CloseComponent();

            builder.OpenComponent<MudText>(4);
            builder.AddComponentParameter(5, "Typo", Typo.body2);
            builder.AddComponentParameter(6, "Class", "mt-2");
            builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Loading diff...")));
            builder.CloseComponent();

            builder.CloseElement();
        }

        private void RenderError(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "error-overlay");

            builder.OpenComponent<MudIcon>(2);
            builder.AddComponentParameter(3, "Icon", ErrorIcon);
            builder.AddComponentParameter(4, "Color", Color.Error);
            builder.AddComponentParameter(5, "Size", Size.Large);
            builder.CloseComponent();

            builder.OpenComponent<MudText>(6);
            builder.AddComponentParameter(7, "Typo", Typo.body2);
            builder.AddComponentParameter(8, "Color", Color.Error);
            builder.AddComponentParameter(9, "Class", "mt-2");
            builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(content => content.AddContent(0, _loadError)));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(11);
            builder.AddComponentParameter(12, "Variant", Variant.Text);
            builder.AddComponentParameter(13, "Color", Color.Primary);
            // Retry calls LoadDiff directly, which clears _loadError and shows the spinner again
            // before the new attempt.
            builder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadDiff));
            builder.AddComponentParameter(15, "Class", "mt-2");
            builder.AddComponentParameter(16, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Retry")));
            builder.CloseComponent();

            builder.CloseElement();
        }

        /// <summary>
        /// The section indices in _displaySections address positions in the lines list passed in
        /// here. In side-by-side mode the same sections are applied to both the old-text list and
        /// the new-text list.
        /// </summary>
        private void RenderPane(RenderTreeBuilder builder, string header, IList<DiffPiece> lines, Action<ElementReference>? captureReference)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "diff-pane");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "pane-header");
            builder.AddContent(4, header);
            builder.CloseElement();

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "diff-content");
            if (captureReference != null)
                builder.AddElementReferenceCapture(7, captureReference);

            foreach (var section in _displaySections)
            {
                // A fold not yet in _expandedFolds renders as one clickable bar. Expanded folds
                // fall through to the else branch and render their lines like a hunk.
                if (section is FoldSection fold && !_expandedFolds.Contains(fold.FoldId))
                {
                    builder.OpenElement(8, "div");
                    builder.AddAttribute(9, "class", "diff-fold");
                    // The callback is created with this component as receiver, so Blazor
                    // re-renders the component after ExpandFold runs even though ExpandFold never
                    // calls StateHasChanged.
                    builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExpandFold(fold.FoldId)));

                    builder.OpenComponent<MudIcon>(11);
                    builder.AddComponentParameter(12, "Icon", UnfoldIcon);
                    builder.AddComponentParameter(13, "Size", Size.Small);
                    builder.AddComponentParameter(14, "Class", "fold-icon");
                    builder.CloseComponent();

                    builder.OpenElement(15, "span");
                    // The count is the half-open range length; for a fold from 0 to 17 the bar
                    // reads "17 unchanged lines".
                    builder.AddContent(16, fold.EndIndex - fold.StartIndex);
                    builder.AddContent(17, " unchanged lines");
                    builder.CloseElement();

                    builder.CloseElement();
                }
                else
                {
                    // StartIndex is inclusive and EndIndex is exclusive, matching how
                    // BuildSections records its ranges.
                    for (var index = section.StartIndex; index < section.EndIndex; index++)
                    {
                        var line = lines[index];

                        builder.OpenElement(18, "div");
                        // GetLineClass adds the colour class. Unchanged lines get an empty suffix
                        // and keep only the base diff-line class.
                        builder.AddAttribute(19, "class", "diff-line " + GetLineClass(line.Type));

                        builder.OpenElement(20, "span");
                        builder.AddAttribute(21, "class", "line-number");
                        // DiffPlex leaves Position null on padding lines, which leaves the
                        // line-number cell empty.
                        builder.AddContent(22, line.Position?.ToString() ?? "");
                        builder.CloseElement();

                        builder.OpenElement(23, "span");
                        builder.AddAttribute(24, "class", "line-prefix");
                        builder.AddContent(25, GetLinePrefix(line.Type));
                        builder.CloseElement();

                        builder.OpenElement(26, "span");
                        builder.AddAttribute(27, "class", "line-text");
                        builder.AddContent(28, line.Text ?? "");
                        builder.CloseElement();

                        builder.CloseElement();
                    }
                }
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Colours come from MudBlazor palette variables so they follow the active theme. The
        /// diff-added, diff-removed, diff-modified and diff-imaginary classes match the strings
        /// returned by GetLineClass.
        /// </summary>
        private const string DiffStyles = """
            <style>
                .diff-viewer-tab {
                    display: flex;
                    flex-direction: column;
                    height: 100%;
                    overflow: hidden;
                    background-color: var(--mud-palette-background);
                }

                .diff-toolbar {
                    display: flex;
                    align-items: center;
                    padding: 8px 16px;
                    border-bottom: 1px solid var(--mud-palette-lines-default);
                    flex-shrink: 0;
                    background-color: var(--mud-palette-surface);
                }

                .diff-file-info {
                    display: flex;
                    align-items: center;
                }

                .diff-filename {
                    font-weight: 600;
                    font-family: 'Cascadia Code', 'Fira Code', monospace;
                }

                .diff-actions {
                    display: flex;
                    align-items: center;
                    gap: 4px;
                }

                .tmdl-context-banner {
                    flex-shrink: 0;
                    border-radius: 0;
                }

                .diff-editor-container {
                    flex: 1;
                    position: relative;
                    min-height: 0;
                    overflow: hidden;
                }

                .diff-panes {
                    height: 100%;
                    display: flex;
                    overflow: hidden;
                }

                .diff-panes.side-by-side {
                    flex-direction: row;
                }

                .diff-panes.inline-view {
                    flex-direction: column;
                }

                .diff-pane {
                    flex: 1;
                    display: flex;
                    flex-direction: column;
                    overflow: hidden;
                    border: 1px solid var(--mud-palette-lines-default);
                }

                .diff-panes.side-by-side .diff-pane:first-child {
                    border-right: none;
                }

                .pane-header {
                    padding: 8px 12px;
                    background-color: var(--mud-palette-surface);
                    border-bottom: 1px solid var(--mud-palette-lines-default);
                    font-weight: 600;
                    font-size: 12px;
                    flex-shrink: 0;
                }

                .diff-content {
                    flex: 1;
                    margin: 0;
                    padding: 0;
                    overflow: auto;
                    font-family: 'Cascadia Code', 'Fira Code', 'Consolas', monospace;
                    font-size: 13px;
                    line-height: 20px;
                    background-color: var(--mud-palette-background);
                    color: var(--mud-palette-text-primary);
                }

                .diff-line {
                    display: flex;
                    min-height: 20px;
                    white-space: pre;
                }

                .line-number {
                    display: inline-block;
                    width: 44px;
                    min-width: 44px;
                    padding: 0 8px 0 4px;
                    text-align: right;
                    color: var(--mud-palette-text-disabled);
                    user-select: none;
                    flex-shrink: 0;
                    border-right: 1px solid var(--mud-palette-lines-default);
                }

                .line-prefix {
                    display: inline-block;
                    width: 16px;
                    min-width: 16px;
                    text-align: center;
                    user-select: none;
                    flex-shrink: 0;
                    font-weight: 700;
                }

                .line-text {
                    flex: 1;
                    padding-right: 12px;
                }

                .diff-added {
                    background-color: rgba(46, 160, 67, 0.15);
                }

                .diff-added .line-prefix {
                    color: #2ea043;
                }

                .diff-removed {
                    background-color: rgba(248, 81, 73, 0.15);
                }

                .diff-removed .line-prefix {
                    color: #f85149;
                }

                .diff-modified {
                    background-color: rgba(210, 153, 34, 0.15);
                }

                .diff-modified .line-prefix {
                    color: #d29922;
                }

                .diff-imaginary {
                    background-color: var(--mud-palette-background-grey);
                    opacity: 0.5;
                }

                .diff-fold {
                    display: flex;
                    align-items: center;
                    justify-content: center;
                    gap: 6px;
                    padding: 2px 12px;
                    background-color: color-mix(in srgb, var(--mud-palette-primary) 6%, var(--mud-palette-surface));
                    border-top: 1px solid var(--mud-palette-lines-default);
                    border-bottom: 1px solid var(--mud-palette-lines-default);
                    color: var(--mud-palette-text-secondary);
                    font-size: 12px;
                    cursor: pointer;
                    user-select: none;
                    min-height: 24px;
                }

                .diff-fold:hover {
                    background-color: color-mix(in srgb, var(--mud-palette-primary) 15%, var(--mud-palette-surface));
                    color: var(--mud-palette-text-primary);
                }

                .fold-icon {
                    opacity: 0.6;
                }

                .diff-fold:hover .fold-icon {
                    opacity: 1;
                }

                .loading-overlay,
                .error-overlay {
                    position: absolute;
                    top: 0;
                    left: 0;
                    right: 0;
                    bottom: 0;
                    display: flex;
                    flex-direction: column;
                    align-items: center;
                    justify-content: center;
                    background-color: var(--mud-palette-background);
                }

                ::deep .diff-viewer-tab .mud-toggle-group {
                    height: 28px;
                }

                ::deep .diff-viewer-tab .mud-toggle-item {
                    padding: 0 8px;
                    font-size: 12px;
                }
            </style>
            """;

        // ── Lifecycle ──────────────────────────────────────────

        protected override void OnInitialized()
        {
            // Copied once here; later changes to DiffState.ShowStaged are not picked up, and only
            // the toolbar toggle changes _showStaged afterwards.
            _showStaged = DiffState.ShowStaged;
            // The handler must be removed in Dispose, otherwise the service keeps a reference to
            // this component after the tab is gone.
            SessionService.SessionChanged += OnSessionChanged;
            FeatureTracker.TrackFeature("git-diff-view");
        }

        /// <summary>
        /// Runs after initialisation and again whenever the parent re-renders with parameters, so
        /// each run re-reads git and discards expanded folds.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            await LoadDiff();
        }

        /// <summary>
        /// Scroll sync is set up once per load or view switch. LoadDiff and OnSideBySideChanged
        /// reset _scrollSyncInitialized so the next completed render passes fresh element
        /// references.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Waiting for !_isLoading and no error ensures the panes and their captured references
            // exist in the render that just completed.
            if (_sideBySide && !_scrollSyncInitialized && !_isLoading && _loadError == null)
            {
                _scrollSyncInitialized = true;
                try
                {
                    // Any JS failure is swallowed; the panes then simply scroll independently.
                    await JSRuntime.InvokeVoidAsync("initDiffScrollSync", _leftPane, _rightPane);
                }
                catch
                {
                    // Scroll sync not critical - continue without it
                }
            }
        }

        /// <summary>
        /// The event may be raised off the renderer's thread, so InvokeAsync moves StateHasChanged
        /// onto the component's dispatcher.
        /// </summary>
        private void OnSessionChanged() => InvokeAsync(StateHasChanged);

        /// <summary>
        /// Selects the comparison target: true compares HEAD with the index, false compares HEAD
        /// with the working tree.
        /// </summary>
        private bool _showStaged;
        private bool _isStaged;
        /// <summary>
        /// Also hides the view and staged toggles in the toolbar and changes the inline pane
        /// header.
        /// </summary>
        private bool _isNewFile;
        /// <summary>
        /// When not null, it holds the exception message shown by RenderError and replaces the
        /// panes.
        /// </summary>
        private string? _loadError;
        private SideBySideDiffModel? _sideBySideModel;
        private DiffPaneModel? _inlineModel;
        /// <summary>
        /// Prevents initDiffScrollSync being invoked on every render after the first successful
        /// one.
        /// </summary>
        private bool _scrollSyncInitialized;
        private ElementReference _leftPane;
        private ElementReference _rightPane;

        /// <summary>
        /// Number of unchanged lines kept around each change. Twice this value, 6, is also the
        /// largest gap BuildSections will merge across.
        /// </summary>
        private const int ContextLines = 3;
        /// <summary>
        /// An ordered, non-overlapping list of sections covering indices 0 to the line count. It is
        /// replaced as a whole by RebuildSections.
        /// </summary>
        private List<DisplaySection> _displaySections = [];
        /// <summary>
        /// Fold ids are positions in the current section list, so this set is cleared whenever that
        /// list is rebuilt from new data or a different view.
        /// </summary>
        private HashSet<int> _expandedFolds = [];

        // ── Display section model ──────────────────────────────

        private abstract record DisplaySection(int StartIndex, int EndIndex);
        /// <summary>
        /// Always rendered line by line: one merged change range plus its context.
        /// </summary>
        private record HunkSection(int StartIndex, int EndIndex) : DisplaySection(StartIndex, EndIndex);
        /// <summary>
        /// FoldId is assigned from 0 upward in section order and is the key stored in
        /// _expandedFolds.
        /// </summary>
        private record FoldSection(int FoldId, int StartIndex, int EndIndex) : DisplaySection(StartIndex, EndIndex);

        /// <summary>
        /// The new value must be set before LoadDiff, because LoadDiff reads _showStaged to choose
        /// between index and working tree.
        /// </summary>
        private async Task OnShowStagedChanged(bool value)
        {
            _showStaged = value;
            await LoadDiff();
        }

        /// <summary>
        /// Side-by-side and inline models index lines differently, so the sections must be rebuilt
        /// for the new view. Old fold ids would point at the wrong ranges.
        /// </summary>
        private void OnSideBySideChanged(bool value)
        {
            _sideBySide = value;
            _expandedFolds.Clear();
            _scrollSyncInitialized = false;
            RebuildSections();
        }

        /// <summary>
        /// Resets state and renders the spinner first, then does the git reads and diffing off the
        /// renderer's thread. Only after that does it choose the view mode and build sections.
        /// </summary>
        private async Task LoadDiff()
        {
            _isLoading = true;
            _loadError = null;
            _expandedFolds.Clear();
            _scrollSyncInitialized = false;
            // The explicit render lets the spinner appear before the background work starts,
            // instead of only after it ends.
            StateHasChanged();

            try
            {
                // Fields are assigned inside the lambda and read after the await. Nothing else
                // reads them until _isLoading goes false.
                await Task.Run(() =>
                {
                    _originalContent = GitService.GetFileAtHead(DiffState.RepoPath, DiffState.FilePath);
                    _modifiedContent = _showStaged
                        ? GitService.GetFileInIndex(DiffState.RepoPath, DiffState.FilePath)
                        : GitService.GetWorkingTreeContent(DiffState.RepoPath, DiffState.FilePath);

                    // One Differ instance serves both builders. Both models are always built, so
                    // switching views later needs no new diff.
                    var differ = new Differ();
                    var sideBuilder = new SideBySideDiffBuilder(differ);
                    _sideBySideModel = sideBuilder.BuildDiffModel(_originalContent, _modifiedContent);

                    var inlineBuilder = new InlineDiffBuilder(differ);
                    _inlineModel = inlineBuilder.BuildDiffModel(_originalContent, _modifiedContent);

                    // Status is matched by exact RelativePath equality; with no match, status is
                    // null and the file is treated as not staged.
                    var status = GitService.GetStatus(DiffState.RepoPath)
                        .FirstOrDefault(f => f.RelativePath == DiffState.FilePath);
                    _isStaged = status?.IsStaged ?? false;
                    // A file counts as new when HEAD gives empty content and the compared copy does
                    // not. A file that is empty on both sides is not treated as new.
                    _isNewFile = string.IsNullOrEmpty(_originalContent) && !string.IsNullOrEmpty(_modifiedContent);
                });

                // A new file is always shown in the inline pane; this runs before RebuildSections
                // so the sections match that pane.
                if (_isNewFile)
                    _sideBySide = false;

                RebuildSections();

                _isLoading = false;
                StateHasChanged();
            }
            catch (Exception ex)
            {
                // Any exception from git or diffing ends here. Only its message is kept, and Retry
                // reruns the whole load.
                _loadError = ex.Message;
                _isLoading = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// If neither model exists, _displaySections is left as it was.
        /// </summary>
        private void RebuildSections()
        {
            if (_sideBySide && _sideBySideModel != null)
            {
                var oldLines = _sideBySideModel.OldText;
                var newLines = _sideBySideModel.NewText;
                // Rows are counted over the longer of the two sides. An index past one side's end
                // counts as Unchanged on that side.
                var lineCount = Math.Max(oldLines.Lines.Count, newLines.Lines.Count);

                _displaySections = BuildSections(lineCount, i =>
                {
                    var oldType = i < oldLines.Lines.Count ? oldLines.Lines[i].Type : ChangeType.Unchanged;
                    var newType = i < newLines.Lines.Count ? newLines.Lines[i].Type : ChangeType.Unchanged;
                    // A row counts as changed if either side is anything but Unchanged, including
                    // padding lines, so both panes fold the same rows.
                    return oldType != ChangeType.Unchanged || newType != ChangeType.Unchanged;
                });
            }
            else if (_inlineModel != null)
            {
                _displaySections = BuildSections(_inlineModel.Lines.Count,
                    i => _inlineModel.Lines[i].Type != ChangeType.Unchanged);
            }
        }

        /// <summary>
        /// Scans for runs of changed lines, merges runs separated by 6 or fewer unchanged lines,
        /// then pads each merged run with up to 3 context lines. Every remaining gap becomes a
        /// fold.
        /// </summary>
        private static List<DisplaySection> BuildSections(int lineCount, Func<int, bool> isChanged)
        {
            // Identify raw change ranges
            var changeRanges = new List<(int Start, int End)>();
            var i = 0;
            while (i < lineCount)
            {
                if (isChanged(i))
                {
                    var hunkStart = i;
                    while (i < lineCount && isChanged(i)) i++;
                    changeRanges.Add((hunkStart, i));
                }
                else
                {
                    i++;
                }
            }

            // With no changes the whole file is one fold (fold id 0), and zero lines yield an
            // empty list.
            if (changeRanges.Count == 0)
            {
                return lineCount > 0
                    ? [new FoldSection(0, 0, lineCount)]
                    : [];
            }

            // Merge nearby change ranges (gap <= 6 unchanged lines)
            var mergedRanges = new List<(int Start, int End)> { changeRanges[0] };
            for (var j = 1; j < changeRanges.Count; j++)
            {
                var last = mergedRanges[^1];
                // The gap is End of the previous range to Start of the next, i.e. the unchanged
                // lines between them. For example, (5,7) and (10,11) have gap 3 and merge into
                // (5,11).
                if (changeRanges[j].Start - last.End <= ContextLines * 2)
                    mergedRanges[^1] = (last.Start, changeRanges[j].End);
                else
                    mergedRanges.Add(changeRanges[j]);
            }

            // Build sections with context
            var sections = new List<DisplaySection>();
            var pos = 0;
            int foldId = 0;

            foreach (var (hunkStart, hunkEnd) in mergedRanges)
            {
                // Math.Max with pos stops a hunk's leading context from overlapping the previous
                // hunk's trailing context. For example, ranges (5,7) and (14,15) give contexts
                // ending at 10 and starting at 11, leaving a one-line fold (10,11).
                var ctxStart = Math.Max(pos, hunkStart - ContextLines);
                // Clamped to lineCount so trailing context never runs past the last line.
                var ctxEnd = Math.Min(lineCount, hunkEnd + ContextLines);

                // A fold is emitted only when at least one unchanged line lies outside both
                // contexts. For (5,11) in 20 lines this gives fold (0,2) and then hunk (2,14).
                if (ctxStart > pos)
                    sections.Add(new FoldSection(foldId++, pos, ctxStart));

                sections.Add(new HunkSection(ctxStart, ctxEnd));
                pos = ctxEnd;
            }

            // Any lines after the last hunk's context become a final fold; for the 20-line example
            // that is (14,20).
            if (pos < lineCount)
                sections.Add(new FoldSection(foldId++, pos, lineCount));

            return sections;
        }

        /// <summary>
        /// Expansion is one-way; there is no collapse. The set is cleared only by a reload or a
        /// view switch.
        /// </summary>
        private void ExpandFold(int foldId)
        {
            _expandedFolds.Add(foldId);
        }

        /// <summary>
        /// Imaginary marks DiffPlex padding lines, which are dimmed by the diff-imaginary style;
        /// any other type maps to an empty class.
        /// </summary>
        private static string GetLineClass(ChangeType type) => type switch
        {
            ChangeType.Inserted => "diff-added",
            ChangeType.Deleted => "diff-removed",
            ChangeType.Modified => "diff-modified",
            ChangeType.Imaginary => "diff-imaginary",
            _ => ""
        };

        /// <summary>
        /// Padding and unchanged lines both get a blank prefix so the text column stays aligned.
        /// </summary>
        private static string GetLinePrefix(ChangeType type) => type switch
        {
            ChangeType.Inserted => "+",
            ChangeType.Deleted => "-",
            ChangeType.Modified => "~",
            _ => " "
        };

        /// <summary>
        /// The file-name checks run first, then substring checks on the directory in a fixed order,
        /// and the first match wins. For example, "definition/tables/Sales.tmdl" yields "Table:
        /// Sales", and a name of "model" gives "Model Definition" wherever it sits.
        /// </summary>
        private string GetTmdlContext()
        {
            var fileName = Path.GetFileNameWithoutExtension(DiffState.FilePath);
            var dir = Path.GetDirectoryName(DiffState.FilePath) ?? "";

            if (fileName.Equals("model", StringComparison.OrdinalIgnoreCase))
                return "Model Definition";
            if (fileName.Equals("database", StringComparison.OrdinalIgnoreCase))
                return "Database Settings";
            if (dir.Contains("tables", StringComparison.OrdinalIgnoreCase))
                return $"Table: {fileName}";
            if (dir.Contains("roles", StringComparison.OrdinalIgnoreCase))
                return $"Role: {fileName}";
            if (dir.Contains("perspectives", StringComparison.OrdinalIgnoreCase))
                return $"Perspective: {fileName}";
            if (dir.Contains("cultures", StringComparison.OrdinalIgnoreCase))
                return $"Translation: {fileName}";

            return fileName;
        }

        /// <summary>
        /// The diff is not reloaded after staging; only the Stage button state changes. The catch
        /// also covers exceptions raised by the OnFileStaged handler, which are reported as a
        /// staging failure.
        /// </summary>
        private async Task StageFile()
        {
            try
            {
                GitService.StageFile(DiffState.RepoPath, DiffState.FilePath);
                _isStaged = true;
                Notifications.Add($"Staged: {Path.GetFileName(DiffState.FilePath)}", Severity.Success);
                await OnFileStaged.InvokeAsync();
            }
            catch (Exception ex)
            {
                Notifications.Add($"Failed to stage file: {ex.Message}", Severity.Error);
            }
        }

        private async Task RevertFile()
        {
            var confirm = await DialogService.ShowMessageBoxAsync(
                "Revert Changes",
                $"Are you sure you want to revert all changes to '{Path.GetFileName(DiffState.FilePath)}'? This cannot be undone.",
                "Revert",
                cancelText: "Cancel");

            // A dismissed dialog returns null, which is treated the same as Cancel.
            if (confirm != true) return;

            try
            {
                GitService.RevertFile(DiffState.RepoPath, DiffState.FilePath);

                // Auto-reload model if reverted file belongs to the loaded project
                var fullPath = Path.GetFullPath(Path.Combine(DiffState.RepoPath, DiffState.FilePath));
                var isActiveModelFile = SessionService.OpenModels.Any(m =>
                    !string.IsNullOrEmpty(m.FilePath) &&
                    (string.Equals(fullPath, Path.GetFullPath(m.FilePath), StringComparison.OrdinalIgnoreCase)
                     || fullPath.StartsWith(Path.GetFullPath(m.FilePath) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)));
                // The reload happens only when an open model contains the file and a project is
                // active.
                if (isActiveModelFile && ProjectService.ActiveProject != null)
                {
                    await ProjectService.ReloadActiveProjectAsync();
                    Notifications.Add("Model reloaded from disk.", Severity.Info);
                }

                Notifications.Add($"Reverted: {Path.GetFileName(DiffState.FilePath)}", Severity.Success);
                // The catch covers the revert, the reload and both callbacks, so a failure in any
                // of them shows the same revert error message.
                await OnClose.InvokeAsync();
            }
            catch (Exception ex)
            {
                Notifications.Add($"Failed to revert changes: {ex.Message}", Severity.Error);
            }
        }

        private async Task Close()
        {
            await OnClose.InvokeAsync();
        }

        /// <summary>
        /// Detaches the handler added in OnInitialized so the session service no longer calls into
        /// this component.
        /// </summary>
        public void Dispose()
        {
            SessionService.SessionChanged -= OnSessionChanged;
        }
    }
}
