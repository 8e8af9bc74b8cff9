using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System.Xml.Linq;
using AldaNo.Core.Models;
using AldaNo.Core.Helpers;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components;

/// <summary>
/// Written as a code-only component, so markup is emitted through RenderTreeBuilder calls whose
/// sequence numbers must stay fixed per call site. IDisposable is there to detach the service
/// events attached at initialisation.
/// </summary>
public class FilesExplorer : ComponentBase, IDisposable
{
    /// <summary>
    /// The framework's [Inject] support fills these properties before OnInitialized runs. The null!
    /// initialisers only quiet nullable warnings, so none of these services can be used from a
    /// constructor or a field initialiser.
    /// </summary>
    [Inject] private IGitService GitService { get; set; } = null!;
    [Inject] private IOntologyService OntologyService { get; set; } = null!;
    [Inject] private BelveFen.TelemetryForge.Desktop.IFeatureTracker FeatureTracker { get; set; } = null!;
    [Inject] private ProjectFileService ProjectFiles { get; set; } = null!;
    [Inject] private ModelRenameService ModelRenameService { get; set; } = null!;
    [Inject] private ProjectService ProjectService { get; set; } = null!;
    [Inject] private UIStateService UIState { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private INativeDialogService NativeDialogService { get; set; } = null!;
    [Inject] private DebugLogService DebugLogService { get; set; } = null!;
    [Inject] private NotificationService Notifications { get; set; } = null!;
    [Inject] private IModelService ModelService { get; set; } = null!;
    [Inject] private ModelSessionService SessionService { get; set; } = null!;

    /// <summary>
    /// Starts true so a freshly loaded solution shows its projects. Only the solution header click
    /// flips it, and loading another solution does not reset it.
    /// </summary>
    private bool solutionExpanded = true;
    /// <summary>
    /// Non-null while a solution is loaded. It is second in render priority, so it stays hidden
    /// whenever _manifestModels is set, even while still loaded.
    /// </summary>
    private SolutionInfo? _solution;
    /// <summary>
    /// Root of the last ScanFolder pass, rendered only when there is neither a manifest list nor a
    /// solution. Every rescan rebuilds the whole node graph, so expansion state goes back to the
    /// depth-based default.
    /// </summary>
    private FolderNode? _folderTree;
    /// <summary>
    /// ScanFolder returns null for any depth greater than this. The root is depth 0, so at most six
    /// levels (0 to 5) are read, and deeper folders simply don't appear.
    /// </summary>
    private const int MaxScanDepth = 5;

    // Context menu state
    private bool _contextMenuVisible;
    /// <summary>
    /// Viewport (client) coordinates taken from the triggering mouse event. RenderContextMenu
    /// writes them straight into a position: fixed style, so the menu's top-left corner lands at
    /// the pointer.
    /// </summary>
    private double _contextMenuX;
    private double _contextMenuY;
    /// <summary>
    /// Only the Show*ContextMenu methods set these. RenderContextMenu adds a group of items for
    /// each one that is non-null, and CloseContextMenu clears all of them.
    /// </summary>
    private FileNode? _contextFileTarget;
    private string? _contextBimTarget;
    private FolderNode? _contextFolderTarget;
    private ProjectInfo? _contextProjectTarget;

    // Git file state. Relative path (forward slashes) → state, for badges on BIMs/TMDLs.
    private Dictionary<string, GitFileState> _gitStatus = new();

    // Repo root resolved from the loaded project; null when not inside a git repo
    // (badges then stay hidden).

    private string? _gitRepoPath;
    /// <summary>
    /// Both flags are read and written only inside the InvokeAsync callback in RefreshGitStatus.
    /// They are therefore touched only on the renderer's synchronization context, which is what
    /// lets two plain bools serialise the refreshes.
    /// </summary>
    private bool _gitRefreshRunning;
    private bool _gitRefreshQueued;

    // Icons used by the tree and the context menu.
    private const string SearchIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";
    /// <summary>
    /// Each icon string is raw SVG child markup handed to MudIcon as its Icon parameter, the same
    /// kind of value as the Icons.Material constants used elsewhere in this class.
    /// </summary>
    private const string WorkspacesIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M6,13c-2.2,0-4,1.8-4,4s1.8,4,4,4s4-1.8,4-4S8.2,13,6,13z M12,3C9.8,3,8,4.8,8,7s1.8,4,4,4s4-1.8,4-4S14.2,3,12,3z M18,13 c-2.2,0-4,1.8-4,4s1.8,4,4,4s4-1.8,4-4S20.2,13,18,13z\"/></g></g>";
    private const string ModelIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M10 10.02h5V21h-5zM17 21h3c1.1 0 2-.9 2-2v-9h-5v11zm3-18H5c-1.1 0-2 .9-2 2v3h19V5c0-1.1-.9-2-2-2zM3 19c0 1.1.9 2 2 2h3V10H3v9z\"/>";
    private const string MissingFileIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11 15h2v2h-2v-2zm0-8h2v6h-2V7zm.99-5C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z\"/>";
    private const string ProjectIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 6h-8l-2-2H4c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2zm-2.06 11L15 15.28 12.06 17l.78-3.33-2.59-2.24 3.41-.29L15 8l1.34 3.14 3.41.29-2.59 2.24.78 3.33z\"/>";
    private const string NotInSolutionIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M14.39 11L16 12.61V11zM17 7h-4v1.9h4c1.71 0 3.1 1.39 3.1 3.1 0 1.27-.77 2.37-1.87 2.84l1.4 1.4C21.05 15.36 22 13.79 22 12c0-2.76-2.24-5-5-5zM2 4.27l3.11 3.11C3.29 8.12 2 9.91 2 12c0 2.76 2.24 5 5 5h4v-1.9H7c-1.71 0-3.1-1.39-3.1-3.1 0-1.59 1.21-2.9 2.76-3.07L8.73 11H8v2h2.73L13 15.27V17h1.73l4.01 4.01 1.41-1.41L3.41 2.86 2 4.27z\"/>";
    private const string EmptyFolderIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 6h-8l-2-2H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2zm0 12H4V8h16v10z\"/>";
    private const string OpenIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 19H5V5h7V3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2v-7h-2v7zM14 3v2h3.59l-9.83 9.83 1.41 1.41L19 6.41V10h2V3h-7z\"/>";
    private const string RefreshIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";
    private const string DeleteIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M16 9v10H8V9h8m-1.5-6h-5l-1 1H5v2h14V4h-3.5l-1-1zM18 7H6v12c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7z\"/>";
    private const string AddModelIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M4 6H2v14c0 1.1.9 2 2 2h14v-2H4V6zm16-4H8c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zm0 14H8V4h12v12zm-7-2h2v-3h3V9h-3V6h-2v3h-3v2h3z\"/>";
    private const string RenameIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><polygon points=\"15,16 11,20 21,20 21,16\"/><path d=\"M12.06,7.19L3,16.25V20h3.75l9.06-9.06L12.06,7.19z M5.92,18H5v-0.92l7.06-7.06l0.92,0.92L5.92,18z\"/><path d=\"M18.71,8.04c0.39-0.39,0.39-1.02,0-1.41l-2.34-2.34C16.17,4.09,15.92,4,15.66,4c-0.25,0-0.51,0.1-0.7,0.29l-1.83,1.83 l3.75,3.75L18.71,8.04z\"/></g></g>";
    private const string ConvertIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M6.99 11L3 15l3.99 4v-3H14v-2H6.99v-3zM21 9l-3.99-4v3H10v2h7.01v3L21 9z\"/>";
    private const string RemoveIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M14,10H3v2h11V10z M14,6H3v2h11V6z M3,16h7v-2H3V16z M14.41,22L17,19.41L19.59,22L21,20.59L18.41,18L21,15.41L19.59,14 L17,16.59L14.41,14L13,15.41L15.59,18L13,20.59L14.41,22z\"/></g>";
    private const string DeleteModelIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M14.12 10.47L12 12.59l-2.13-2.12-1.41 1.41L10.59 14l-2.12 2.12 1.41 1.41L12 15.41l2.12 2.12 1.41-1.41L13.41 14l2.12-2.12zM15.5 4l-1-1h-5l-1 1H5v2h14V4zM6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM8 9h8v10H8V9z\"/>";
    private const string TmdlIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M4,7v2c0,0.55-0.45,1-1,1H2v4h1c0.55,0,1,0.45,1,1v2c0,1.65,1.35,3,3,3h3v-2H7c-0.55,0-1-0.45-1-1v-2 c0-1.3-0.84-2.42-2-2.83v-0.34C5.16,11.42,6,10.3,6,9V7c0-0.55,0.45-1,1-1h3V4H7C5.35,4,4,5.35,4,7z\"/><path d=\"M21,10c-0.55,0-1-0.45-1-1V7c0-1.65-1.35-3-3-3h-3v2h3c0.55,0,1,0.45,1,1v2c0,1.3,0.84,2.42,2,2.83v0.34 c-1.16,0.41-2,1.52-2,2.83v2c0,0.55-0.45,1-1,1h-3v2h3c1.65,0,3-1.35,3-3v-2c0-0.55,0.45-1,1-1h1v-4H21z\"/></g></g>";

    /// <summary>
    /// A &lt;style&gt; block that BuildRenderTree appends after the root element on every render,
    /// so the rules travel with the component. Inside this verbatim string each doubled quote
    /// stands for a single quote character in the CSS.
    /// </summary>
    private const string ExplorerStyles = @"<style>
    .model-filter {
        padding: 8px 8px 4px;
        position: sticky;
        top: 0;
        z-index: 2;
        background-color: var(--mud-palette-surface);
    }

    .files-explorer {
        /* Vertical scroll only. Rows are pane-width (not max-content) so the row menu (⋯) and badges
           stay pinned at the visible right edge at any width; long names truncate with an ellipsis. */
        flex: 1;
        min-height: 0;
        overflow-y: auto;
        overflow-x: hidden;
    }

    .files-explorer .solution-tree,
    .files-explorer .folder-tree {
        width: 100%;
        min-width: 0;
    }

    .empty-state {
        padding: 12px 16px;
        text-align: center;
    }

    .solution-tree,
    .folder-tree {
        padding: 4px;
    }

    .solution-header {
        display: flex;
        align-items: center;
        justify-content: space-between;
        gap: 4px;
    }

    .solution-header .solution-node {
        flex: 1;
    }

    .solution-header .close-button {
        flex-shrink: 0;
        opacity: 0.6;
    }

    .solution-header .close-button:hover {
        opacity: 1;
    }

    .solution-node,
    .project-node,
    .bim-node,
    .folder-node,
    .file-node {
        display: flex;
        align-items: center;
        gap: 4px;
        padding: 4px 6px;
        min-height: 26px;
        cursor: pointer;
        user-select: none;
        border-radius: 4px;
        transition: background-color 0.1s ease;
    }

    .solution-node:hover,
    .project-node:hover,
    .bim-node:hover,
    .folder-node:hover,
    .file-node:hover {
        background-color: var(--mud-palette-action-default-hover);
    }

    .project-node.incompatible {
        opacity: 0.5;
        cursor: default;
    }

    .project-node.incompatible:hover {
        background-color: transparent;
    }

    /* Indent with padding, not margins — the hover/selection background must span the full
       row width (margins shrank it to the indented box, which read as ""no hover at all""). */
    .project-section {
        margin-left: 0;
    }

    .project-section .project-node {
        padding-left: 22px;
    }

    .bim-node {
        margin-left: 0;
        padding-left: 42px;
    }

    .indent {
        width: 16px;
        flex-shrink: 0;
    }

    .expand-icon {
        flex-shrink: 0;
        font-size: 16px;
        width: 20px;
    }

    .node-icon {
        flex-shrink: 0;
    }

    .node-name {
        font-size: 13px;
        white-space: nowrap;
        overflow: hidden;
        text-overflow: ellipsis;
        /* Shrink first so the git badge and row menu (⋯) always stay visible at the right edge. */
        flex: 0 1 auto;
        min-width: 0;
    }

    /* Hover-revealed row menu (⋯) — indicates a right-click menu is available and opens it on click. */
    .row-menu-btn {
        margin-left: auto;
        flex-shrink: 0;
        display: inline-flex;
        align-items: center;
        justify-content: center;
        padding: 1px;
        border-radius: 4px;
        color: var(--mud-palette-text-secondary);
        cursor: pointer;
        opacity: 0;
        transition: opacity 0.1s ease, background-color 0.1s ease;
    }

    .solution-node:hover .row-menu-btn,
    .project-node:hover .row-menu-btn,
    .row-menu-btn.menu-open {
        opacity: 0.7;
    }

    .row-menu-btn:hover {
        opacity: 1;
        background-color: var(--mud-palette-action-default-hover);
    }

    .row-menu-btn .mud-icon-root {
        font-size: 18px;
    }

    .node-badge-icon {
        margin-left: 4px;
        font-size: 15px;
        color: var(--mud-palette-text-secondary);
        opacity: 0.7;
        flex-shrink: 0;
    }

    .solution-node .tree-node-git,
    .project-node .tree-node-git {
        flex-shrink: 0;
    }

    .context-menu-backdrop {
        position: fixed;
        top: 0;
        left: 0;
        width: 100vw;
        height: 100vh;
        z-index: 999;
    }

    .context-menu {
        position: fixed;
        z-index: 1000;
        background-color: var(--mud-palette-surface);
        border: 1px solid var(--mud-palette-lines-default);
        border-radius: 4px;
        padding: 4px 0;
        box-shadow: 0 4px 12px rgba(0, 0, 0, 0.15);
        min-width: 140px;
    }

    .context-menu-item {
        display: flex;
        align-items: center;
        gap: 8px;
        padding: 6px 12px;
        cursor: pointer;
        font-size: 13px;
    }

    .context-menu-item:hover {
        background-color: var(--mud-palette-action-default-hover);
    }

    .context-menu-item-danger {
        color: var(--mud-palette-error);
    }
</style>";

    /// <summary>
    /// Builds a complete new status map before touching any field. The repo root comes from the
    /// active project's folder, and GetStatus is enumerated on a thread-pool thread so a large
    /// repository doesn't stall rendering. Only then do _gitRepoPath and _gitStatus change,
    /// together, so a render never sees a half-filled map or a map paired with the wrong root.
    /// </summary>
    private async Task RefreshGitStatusCoreAsync()
    {
        var repoPath = GitService.FindRepoRoot(ProjectService.ActiveProject?.FolderPath);

        var fresh = new Dictionary<string, GitFileState>();
        // With no repository found, the map stays empty and _gitRepoPath becomes null, which
        // removes every badge on the next render.
        if (repoPath != null)
        {
            await Task.Run(() =>
            {
                // The indexer is used rather than Add, so a path reported twice keeps its last
                // state instead of throwing.
                foreach (var s in GitService.GetStatus(repoPath))
                    fresh[s.RelativePath] = s.State; // key = repo-relative, forward-slashed
            });
        }

        // This continuation runs back on the renderer's context, because the whole method is
        // awaited inside the InvokeAsync callback of RefreshGitStatus. That is also why
        // StateHasChanged can be called directly.
        _gitRepoPath = repoPath;
        _gitStatus = fresh;
        StateHasChanged();
    }

    // Directory-level badge for anything in the tree (model file or folder); IsClean ⇒ committed (✓ badge).
    private (string Icon, string Css, string Tip)? GetPathBadge(string? absolutePath)
    {
        // A concrete change State wins and supplies the glyph, CSS class and tooltip from
        // ModelTreeGitBadge. IsClean is consulted only when there is no State. A path for which
        // ForPath reports neither yields null, so AddGitBadge emits nothing for that row.
        var b = ModelTreeGitBadge.ForPath(_gitRepoPath, _gitStatus, absolutePath);
        if (b.State != null)
            return (ModelTreeGitBadge.Glyph(b.State.Value), ModelTreeGitBadge.CssClass(b.State.Value), ModelTreeGitBadge.Tooltip(b.State.Value));
        if (b.IsClean)
            return ("✓", "git-clean", "Committed — no uncommitted changes");
        return null;
    }

    // manifest/.smp model rows, filtered by the search box (Immediate, so each keystroke filters).
    private string _modelFilter = "";
    /// <summary>
    /// Null means the active project is not manifest-backed, or its manifest lists no models.
    /// Non-null puts the component in manifest mode, which outranks solution and folder modes in
    /// BuildRenderTree.
    /// </summary>
    private List<ManifestModelNode>? _manifestModels;
    /// <summary>
    /// Header text for manifest mode; RenderManifestTree shows "Project" when the manifest gives no
    /// name.
    /// </summary>
    private string? _manifestProjectName;

    /// <summary>
    /// When the filter is blank or whitespace, returns the stored list itself. Otherwise it trims
    /// the text and keeps models whose Name contains it, ignoring case. For example, "  sales "
    /// becomes "sales" and keeps both "Sales" and "PreSales Model". The Where is lazy and is
    /// evaluated during the render loop.
    /// </summary>
    private IEnumerable<ManifestModelNode> FilteredManifestModels()
    {
        if (_manifestModels is null) return Enumerable.Empty<ManifestModelNode>();
        if (string.IsNullOrWhiteSpace(_modelFilter)) return _manifestModels;
        var term = _modelFilter.Trim();
        return _manifestModels.Where(m =>
            m.Name.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Exactly one body is rendered, chosen in the order manifest, solution, folder tree, empty
    /// prompt. Each body uses its own range of sequence numbers (manifest in the 100s, solution in
    /// the 200s, empty state in the 300s, menu in the 400s and 500s), so the diff never matches
    /// frames from different modes.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "files-explorer");

        if (_manifestModels != null)
        {
            RenderManifestTree(builder);
        }
        else if (_solution != null)
        {
            RenderSolutionTree(builder);
        }
        else if (_folderTree != null)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "folder-tree");
            builder.AddContent(4, RenderFolderNode(_folderTree, 0));
            builder.CloseElement();
        }
        else
        {
            RenderEmptyState(builder);
        }

        // The menu and its backdrop sit inside the root div, after the tree. Both use position:
        // fixed, so they overlay the viewport regardless of how far the pane is scrolled.
        if (_contextMenuVisible)
            RenderContextMenu(builder);

        builder.CloseElement();
        // The style markup is added after the root div closes, as its sibling rather than its
        // child.
        builder.AddMarkupContent(5, ExplorerStyles);
    }

    /// <summary>
    /// Emits an optional filter box, then a header row whose right-click or ⋯ button offers "Add
    /// Model to Project…", then one row per model that passes FilteredManifestModels.
    /// _manifestModels must be non-null; BuildRenderTree only calls this in that case.
    /// </summary>
    private void RenderManifestTree(RenderTreeBuilder builder)
    {
        // The filter box appears only when the manifest lists two or more models.
        if (_manifestModels!.Count > 1)
        {
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "model-filter");
            builder.OpenComponent<MudTextField<string>>(102);
            builder.AddAttribute(103, "Immediate", true);
            builder.AddAttribute(104, "Clearable", true);
            builder.AddAttribute(105, "Placeholder", "Filter models…");
            builder.AddAttribute(106, "Variant", Variant.Outlined);
            builder.AddAttribute(107, "Margin", Margin.Dense);
            builder.AddAttribute(108, "Adornment", Adornment.Start);
            builder.AddAttribute(109, "AdornmentIcon", SearchIcon);
            builder.AddAttribute(110, "Class", "model-filter-field");
            builder.AddAttribute(111, "Value", _modelFilter);
            // Creating the callback with this as its receiver makes the component re-render after
            // each assignment. Immediate makes the field raise ValueChanged on every keystroke
            // rather than on blur, so the list narrows while typing.
            builder.AddAttribute(112, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _modelFilter = value));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(113, "div");
        builder.AddAttribute(114, "class", "solution-tree");

        // Project header: right-click (or the ⋯ button) adds models.
        builder.OpenElement(115, "div");
        builder.AddAttribute(116, "class", "solution-header");
        builder.OpenElement(117, "div");
        builder.AddAttribute(118, "class", "solution-node");
        builder.AddAttribute(119, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, ShowManifestProjectContextMenu));
        // Without preventDefault, the browser's own context menu would open over the component's
        // menu.
        builder.AddEventPreventDefaultAttribute(120, "oncontextmenu", true);
        builder.AddAttribute(121, "title", "Right-click to add a model to the project");
        AddIcon(builder, 122, WorkspacesIcon, "node-icon");
        builder.OpenElement(127, "span");
        builder.AddAttribute(128, "class", "node-name");
        builder.AddContent(129, _manifestProjectName ?? "Project");
        builder.CloseElement();
        // Passing _contextManifestProject adds the menu-open class, which keeps this row's ⋯
        // button visible while its menu is showing, even after the pointer leaves the row.
        AddRowMenuButton(builder, 130, _contextManifestProject, ShowManifestProjectContextMenu);
        builder.CloseElement();
        builder.CloseElement();

        // Every row reuses sequence numbers from 140 onward and no key is set, so rows are matched
        // by position when the filter changes the list.
        foreach (var model in FilteredManifestModels())
        {
            builder.OpenElement(140, "div");
            builder.AddAttribute(141, "class", "project-section");
            builder.OpenElement(142, "div");
            // A missing model reuses the "incompatible" class for its dimmed look. It still keeps
            // its double-click and context menu, so it can be removed or deleted, while trying to
            // open it only shows a warning.
            builder.AddAttribute(143, "class", "project-node " + (model.Exists ? "" : "incompatible"));
            builder.AddAttribute(144, "title", ManifestModelTooltip(model));
            // C# foreach gives each iteration a fresh model variable, so every row's double-click
            // and context-menu lambdas stay bound to that row's node.
            builder.AddAttribute(145, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenManifestModel(model)));
            builder.AddAttribute(146, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => ShowManifestModelContextMenu(e, model)));
            builder.AddEventPreventDefaultAttribute(147, "oncontextmenu", true);
            builder.AddMarkupContent(148, "<div class=\"expand-icon\"></div>");
            AddIcon(builder, 149, ModelIcon, "node-icon");
            builder.OpenElement(154, "span");
            builder.AddAttribute(155, "class", "node-name");
            builder.AddContent(156, model.Name);
            builder.CloseElement();

            // A row shows either the missing-file warning or a git badge, never both; no git
            // lookup is made for a model that isn't on disk.
            if (!model.Exists)
            {
                builder.OpenElement(157, "span");
                builder.AddAttribute(158, "title", "Listed in project.smp but the file is missing on disk");
                builder.AddAttribute(159, "style", "display:inline-flex;");
                AddIcon(builder, 160, MissingFileIcon, "node-badge-icon", Color.Warning);
                builder.CloseElement();
            }
            else
            {
                AddGitBadge(builder, 165, model.OpenPath);
            }

            // ReferenceEquals against the current menu target keeps the button visible only on the
            // row whose menu is open. Each manifest reload creates new node objects, so after a
            // reload no row matches the old target.
            AddRowMenuButton(builder, 170, ReferenceEquals(_contextManifestModel, model), e => ShowManifestModelContextMenu(e, model));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Renders the solution header with its close button and, when expanded, one section per
    /// project with optional .bim child rows. Assumes _solution is non-null, which BuildRenderTree
    /// checks before calling.
    /// </summary>
    private void RenderSolutionTree(RenderTreeBuilder builder)
    {
        var solution = _solution!;

        builder.OpenElement(200, "div");
        builder.AddAttribute(201, "class", "solution-tree");

        builder.OpenElement(202, "div");
        builder.AddAttribute(203, "class", "solution-header");
        builder.OpenElement(204, "div");
        builder.AddAttribute(205, "class", "solution-node");
        // Clicking the header row toggles the project list. The close button is a sibling of this
        // div, not a child, so clicking it does not also toggle.
        builder.AddAttribute(206, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSolutionExpanded));
        AddIcon(builder, 207, solutionExpanded ? Icons.Material.Filled.ExpandMore : Icons.Material.Filled.ChevronRight, "expand-icon");
        AddIcon(builder, 212, WorkspacesIcon, "node-icon");
        builder.OpenElement(217, "span");
        builder.AddAttribute(218, "class", "node-name");
        builder.AddContent(219, solution.Name);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<MudIconButton>(220);
        builder.AddAttribute(221, "Icon", Icons.Material.Filled.Close);
        builder.AddAttribute(222, "Size", Size.Small);
        builder.AddAttribute(223, "Color", Color.Default);
        builder.AddAttribute(224, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseSolution));
        builder.AddAttribute(225, "title", "Close Solution");
        builder.AddAttribute(226, "Class", "close-button");
        builder.CloseComponent();
        builder.CloseElement();

        if (solutionExpanded)
        {
            foreach (var project in solution.Projects)
            {
                builder.OpenElement(230, "div");
                builder.AddAttribute(231, "class", "project-section");

                builder.OpenElement(232, "div");
                builder.AddAttribute(233, "class", "project-node " + (project.IsCompatible ? "" : "incompatible"));
                // Only compatible .bim projects expand. A TMDL project is opened from its row and
                // has no .bim children to list, and an incompatible project has nothing to show.
                builder.AddAttribute(234, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    if (project.IsCompatible && !project.IsTmdl)
                        ToggleProjectExpanded(project);
                }));
                // The handler is a plain Action, so OpenProject is started but not awaited and the
                // event completes at once. Failures are reported by the open helpers that
                // OpenProject calls.
                builder.AddAttribute(235, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    if (project.IsCompatible)
                        _ = OpenProject(project);
                }));
                builder.AddAttribute(236, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => ShowProjectContextMenu(e, project)));
                builder.AddEventPreventDefaultAttribute(237, "oncontextmenu", true);

                // Rows that can't expand get an empty expand-icon div of the same width, so
                // project icons and names stay aligned.
                if (project.IsCompatible && !project.IsTmdl)
                    AddIcon(builder, 238, project.IsExpanded ? Icons.Material.Filled.ExpandMore : Icons.Material.Filled.ChevronRight, "expand-icon");
                else
                    builder.AddMarkupContent(243, "<div class=\"expand-icon\"></div>");

                AddIcon(builder, 244, ProjectIcon, "node-icon");
                builder.OpenElement(249, "span");
                builder.AddAttribute(250, "class", "node-name");
                builder.AddContent(251, project.Name);
                builder.AddContent(252, project.IsCompatible ? "" : " (incompatible)");
                builder.CloseElement();

                // For solution entries Path is the project file, so the badge prefers ModelFolder.
                // Projects merged from disk set both to the folder itself.
                AddGitBadge(builder, 253, project.ModelFolder ?? project.Path);

                // InSolution is false only for folders added by MergeOnDiskModels, so this icon
                // marks models found on disk that the solution file doesn't list.
                if (!project.InSolution)
                {
                    builder.OpenElement(257, "span");
                    builder.AddAttribute(258, "title", "On disk, but not registered in the solution file");
                    builder.AddAttribute(259, "style", "display:inline-flex;");
                    AddIcon(builder, 260, NotInSolutionIcon, "node-badge-icon");
                    builder.CloseElement();
                }
                builder.CloseElement();

                // Child rows list each .bim found directly in the project folder; a TMDL project
                // gets no child rows.
                if (project.IsExpanded && project.IsCompatible && !project.IsTmdl)
                {
                    foreach (var bimFile in project.BimFiles)
                    {
                        builder.OpenElement(265, "div");
                        builder.AddAttribute(266, "class", "bim-node");
                        builder.AddAttribute(267, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenBimFile(bimFile)));
                        builder.AddAttribute(268, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => ShowBimContextMenu(e, bimFile)));
                        builder.AddEventPreventDefaultAttribute(269, "oncontextmenu", true);
                        builder.AddMarkupContent(270, "<div class=\"indent\"></div>");
                        AddIcon(builder, 271, ModelIcon, "node-icon");
                        builder.OpenElement(276, "span");
                        builder.AddAttribute(277, "class", "node-name");
                        // Only the file name is shown; the full path stays in the closures for
                        // opening and for the git badge lookup.
                        builder.AddContent(278, Path.GetFileName(bimFile));
                        builder.CloseElement();
                        AddGitBadge(builder, 279, bimFile);
                        builder.CloseElement();
                    }
                }

                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Shown when no manifest, solution or folder tree is loaded; its button runs OpenSolution.
    /// </summary>
    private void RenderEmptyState(RenderTreeBuilder builder)
    {
        builder.OpenElement(300, "div");
        builder.AddAttribute(301, "class", "empty-state");

        builder.OpenComponent<MudIcon>(302);
        builder.AddAttribute(303, "Icon", EmptyFolderIcon);
        builder.AddAttribute(304, "Size", Size.Large);
        builder.AddAttribute(305, "Color", Color.Secondary);
        builder.CloseComponent();

        builder.OpenComponent<MudText>(306);
        builder.AddAttribute(307, "Typo", Typo.body2);
        builder.AddAttribute(308, "Color", Color.Secondary);
        builder.AddAttribute(309, "Class", "mt-2");
        // ChildContent is passed as an inline RenderFragment, the code-only equivalent of putting
        // text between a component's tags.
        builder.AddAttribute(310, "ChildContent", (RenderFragment)(text => text.AddContent(0, "No solution opened")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(311);
        builder.AddAttribute(312, "Variant", Variant.Outlined);
        builder.AddAttribute(313, "Color", Color.Primary);
        builder.AddAttribute(314, "Size", Size.Small);
        builder.AddAttribute(315, "StartIcon", Icons.Material.Filled.FolderOpen);
        builder.AddAttribute(316, "Class", "mt-3");
        builder.AddAttribute(317, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSolution));
        builder.AddAttribute(318, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Open Solution")));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// A full-viewport backdrop (z-index 999) sits under the menu (z-index 1000), so a left or
    /// right click anywhere outside the menu hits the backdrop and closes it. Clicking an item
    /// doesn't close the menu by itself; each item's handler calls CloseContextMenu.
    /// </summary>
    private void RenderContextMenu(RenderTreeBuilder builder)
    {
        builder.OpenElement(400, "div");
        builder.AddAttribute(401, "class", "context-menu-backdrop");
        builder.AddAttribute(402, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseContextMenu));
        builder.AddAttribute(403, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, CloseContextMenu));
        builder.AddEventPreventDefaultAttribute(404, "oncontextmenu", true);
        builder.CloseElement();

        builder.OpenElement(405, "div");
        builder.AddAttribute(406, "class", "context-menu");
        builder.AddAttribute(407, "style", $"top: {_contextMenuY}px; left: {_contextMenuX}px;");

        // Scanned files and solution-tree .bim rows share one "Open" item; OpenContextTarget tells
        // them apart by which target is set.
        if (_contextFileTarget != null || _contextBimTarget != null)
        {
            AddMenuItem(builder, 410, "context-menu-item", OpenIcon, "Open",
                EventCallback.Factory.Create<MouseEventArgs>(this, OpenContextTarget));
        }

        if (_contextFolderTarget != null)
        {
            // Refresh rescans from the tree's existing root through RefreshFolderTree, not from
            // the folder that was clicked.
            AddMenuItem(builder, 420, "context-menu-item", RefreshIcon, "Refresh",
                EventCallback.Factory.Create<MouseEventArgs>(this, RefreshFromContextMenu));
        }

        if (_contextProjectTarget != null)
        {
            // Project items appear only for compatible projects, because ShowProjectContextMenu
            // returns early for the rest.
            AddMenuItem(builder, 430, "context-menu-item", OpenIcon, "Open",
                EventCallback.Factory.Create<MouseEventArgs>(this, OpenContextProject));
            AddMenuItem(builder, 440, "context-menu-item context-menu-item-danger", DeleteIcon, "Delete",
                EventCallback.Factory.Create<MouseEventArgs>(this, DeleteContextProject));
        }

        if (_contextManifestProject)
        {
            AddMenuItem(builder, 450, "context-menu-item", AddModelIcon, "Add Model to Project…",
                EventCallback.Factory.Create<MouseEventArgs>(this, AddModelToProject));
        }

        if (_contextManifestModel != null)
        {
            AddMenuItem(builder, 460, "context-menu-item", OpenIcon, "Open",
                EventCallback.Factory.Create<MouseEventArgs>(this, OpenManifestModelFromMenu));
            AddMenuItem(builder, 470, "context-menu-item", RenameIcon, "Rename Model…",
                EventCallback.Factory.Create<MouseEventArgs>(this, RenameManifestModel));
            // The label names the other format: a TMDL model offers conversion to BIM, and a .bim
            // model offers conversion to TMDL.
            AddMenuItem(builder, 480, "context-menu-item", ConvertIcon,
                _contextManifestModel.IsTmdl ? "Convert to BIM…" : "Convert to TMDL…",
                EventCallback.Factory.Create<MouseEventArgs>(this, ConvertManifestModel));
            AddMenuItem(builder, 490, "context-menu-item", RemoveIcon, "Remove from Project",
                EventCallback.Factory.Create<MouseEventArgs>(this, RemoveModelFromProject));
            AddMenuItem(builder, 500, "context-menu-item context-menu-item-danger", DeleteModelIcon, "Delete Model",
                EventCallback.Factory.Create<MouseEventArgs>(this, DeleteManifestModel));
        }

        builder.CloseElement();
    }

    // Small MudIcon; uses sequence numbers seq..seq+4.
    private static void AddIcon(RenderTreeBuilder builder, int seq, string icon, string? cssClass = null, Color? color = null)
    {
        // Optional attributes skip their sequence numbers instead of shifting later ones, so all
        // five numbers stay reserved. Callers therefore space calls five apart, as with the icon
        // at 122 followed by the span at 127.
        builder.OpenComponent<MudIcon>(seq);
        builder.AddAttribute(seq + 1, "Icon", icon);
        builder.AddAttribute(seq + 2, "Size", Size.Small);
        if (color.HasValue)
            builder.AddAttribute(seq + 3, "Color", color.Value);
        if (cssClass != null)
            builder.AddAttribute(seq + 4, "Class", cssClass);
        builder.CloseComponent();
    }

    // Git badge for a tree row; uses sequence numbers seq..seq+3.
    private void AddGitBadge(RenderTreeBuilder builder, int seq, string? path)
    {
        // When GetPathBadge returns null nothing is emitted, and the four reserved numbers go
        // unused.
        if (GetPathBadge(path) is { } badge)
        {
            builder.OpenElement(seq, "span");
            builder.AddAttribute(seq + 1, "class", "tree-node-git " + badge.Css);
            builder.AddAttribute(seq + 2, "title", badge.Tip);
            builder.AddContent(seq + 3, badge.Icon);
            builder.CloseElement();
        }
    }

    // Hover-revealed ⋯ button that opens the row's context menu; uses sequence numbers seq..seq+9.
    private void AddRowMenuButton(RenderTreeBuilder builder, int seq, bool menuOpen, Action<MouseEventArgs> onClick)
    {
        // Stopping propagation keeps the click from also reaching the row's own onclick handler,
        // such as a toggle. This handler opens the row's menu at the pointer position.
        builder.OpenElement(seq, "span");
        builder.AddAttribute(seq + 1, "class", "row-menu-btn " + (menuOpen ? "menu-open" : ""));
        builder.AddAttribute(seq + 2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddEventStopPropagationAttribute(seq + 3, "onclick", true);
        builder.AddAttribute(seq + 4, "title", "Menu");
        // The icon takes seq+5 through seq+9, which is why this helper reserves ten numbers.
        AddIcon(builder, seq + 5, Icons.Material.Filled.MoreHoriz);
        builder.CloseElement();
    }

    // Context menu entry; uses sequence numbers seq..seq+9.
    private static void AddMenuItem(RenderTreeBuilder builder, int seq, string cssClass, string icon, string label, EventCallback<MouseEventArgs> onClick)
    {
        // The icon takes seq+3 to seq+7 and the label seq+8 and seq+9, so callers step item
        // sequence numbers by ten (410, 420, …).
        builder.OpenElement(seq, "div");
        builder.AddAttribute(seq + 1, "class", cssClass);
        builder.AddAttribute(seq + 2, "onclick", onClick);
        AddIcon(builder, seq + 3, icon);
        builder.OpenElement(seq + 8, "span");
        builder.AddContent(seq + 9, label);
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Each subscription here is matched by an unsubscription in Dispose.
        UIState.StateChanged += OnUIStateChanged;
        ProjectService.ProjectsChanged += OnProjectChanged;
        SessionService.ModelAdded += OnModelAdded;
        GitService.RepositoryChanged += OnGitRepositoryChanged;
        // The first git status load starts here, before the file tree, which waits for the first
        // render.
        RefreshGitStatus();
    }

    /// <summary>
    /// Repository events go through the coalescing path, so a burst of notifications costs at most
    /// the running pass plus one queued pass.
    /// </summary>
    private void OnGitRepositoryChanged() => RefreshGitStatus();

    // Coalesce overlapping refreshes: one runs at a time; a request during a run queues one more pass.
    private void RefreshGitStatus()
    {
        // Example: refresh A sets the running flag and awaits. Requests B and C arrive meanwhile;
        // each only sets the queued flag and returns. When A ends, the loop sees the flag, clears
        // it and runs once more, so B and C together cost one pass. The finally clears the running
        // flag even if a pass throws, so later requests aren't locked out.
        _ = InvokeAsync(async () =>
        {
            if (_gitRefreshRunning) { _gitRefreshQueued = true; return; }
            _gitRefreshRunning = true;
            try { do { _gitRefreshQueued = false; await RefreshGitStatusCoreAsync(); } while (_gitRefreshQueued); }
            finally { _gitRefreshRunning = false; }
        });
    }

    /// <summary>
    /// File I/O waits until after the first render so the pane appears at once. The returned task
    /// is discarded, and LoadFileTreeAsync calls StateHasChanged itself when it is done.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender)
        {
            // Wait for the initial render before doing file I/O.
            _ = InvokeAsync(LoadFileTreeAsync);
        }
    }

    /// <summary>
    /// TryLoadManifestModelsAsync sets _manifestModels to null when it fails, which lets whatever
    /// LoadFileTree loads become visible.
    /// </summary>
    private async Task LoadFileTreeAsync()
    {
        // A project.smp/.tmdl backed project shows its declared models directly — no folder scan,
        // no .sln parsing (the project link is filesystem-canonical).
        if (await TryLoadManifestModelsAsync())
        {
            StateHasChanged();
            return;
        }

        LoadFileTree();
        StateHasChanged();
    }

    // True when the active project folder carries a manifest and it lists at least one model.
    private async Task<bool> TryLoadManifestModelsAsync()
    {
        // Both early exits reset _manifestModels to null. A project whose manifest has gone, or
        // has become empty, therefore drops out of manifest mode on the next render.
        var folder = ProjectService.ActiveProject?.FolderPath;
        if (string.IsNullOrEmpty(folder) || !ProjectFiles.HasProjectFile(folder))
        {
            _manifestModels = null;
            return false;
        }

        var manifest = await ProjectFiles.ReadAsync(folder);
        if (manifest == null || manifest.Models.Count == 0)
        {
            _manifestModels = null;
            return false;
        }

        _manifestProjectName = manifest.Name;
        // Models are ordered by SortOrder. Each manifest path is stored with forward slashes; it
        // is converted to the platform separator, joined to the project folder and made absolute.
        // For example, folder "/work/proj" with "models/Sales/Model.bim" becomes
        // "/work/proj/models/Sales/Model.bim". GetFullPath also resolves any ".." segments.
        _manifestModels = manifest.Models
            .OrderBy(m => m.SortOrder)
            .Select(m =>
            {
                var full = Path.GetFullPath(Path.Combine(folder, m.Path.Replace('/', Path.DirectorySeparatorChar)));
                // Any Format other than "TMDL" (in any letter case) is treated as a .bim file.
                // That choice also decides whether existence is checked as a directory or as a
                // file.
                var isTmdl = string.Equals(m.Format, "TMDL", StringComparison.OrdinalIgnoreCase);
                return new ManifestModelNode
                {
                    Name = ModelPathDisplay.NameFor(full),
                    OpenPath = full,
                    IsTmdl = isTmdl,
                    Exists = isTmdl ? Directory.Exists(full) : File.Exists(full)
                };
            })
            .ToList();
        // Returns true even if every listed file is missing, which keeps manifest mode; the
        // missing models render dimmed with a warning icon.
        return true;
    }

    /// <summary>
    /// A TMDL model's OpenPath is its folder and is shown as it is. A .bim model shows the
    /// directory holding the file, or the path itself when it has no parent.
    /// </summary>
    private static string ManifestModelTooltip(ManifestModelNode model)
    {
        var location = model.IsTmdl ? model.OpenPath : (Path.GetDirectoryName(model.OpenPath) ?? model.OpenPath);
        return $"{model.Name}\n{location}\nFormat: {(model.IsTmdl ? "TMDL" : "TMSL (.bim)")}";
    }

    /// <summary>
    /// Exists is the value captured at the last manifest load. A file removed since then is only
    /// caught by the open helper's own error handling.
    /// </summary>
    private async Task OpenManifestModel(ManifestModelNode model)
    {
        if (!model.Exists)
        {
            Notifications.Add($"'{model.Name}' is listed in project.smp but its file is missing on disk.", Severity.Warning);
            return;
        }

        if (model.IsTmdl)
            await OpenTmdlFolder(model.OpenPath);
        else
            await OpenBimFile(model.OpenPath);
    }

    /// <summary>
    /// Tries three sources in turn and stops at the first that produces something: the solution
    /// path held in UI state, the active project's folder, and finally a solution found by walking
    /// up from the active model's location.
    /// </summary>
    private void LoadFileTree()
    {
        // Solution first — most common workflow
        if (!string.IsNullOrEmpty(UIState.SolutionPath))
        {
            LoadSolution(UIState.SolutionPath);
            StateHasChanged();
            return;
        }

        // Then try project folder (has model subfolders)
        if (TryLoadFolderFromProject())
        {
            StateHasChanged();
            return;
        }

        // Last resort: try to find a solution near an open model file
        if (SessionService.ActiveModel?.FilePath is { } filePath)
        {
            // A path that exists as a file starts the search in its directory. Otherwise the path
            // itself is used as the start, which covers models whose path names a folder.
            var dir = File.Exists(filePath) ? Path.GetDirectoryName(filePath) : filePath;
            if (dir != null) TryLoadSolutionFromDirectory(dir);
        }
    }

    /// <summary>
    /// Keeps _solution in step with UIState.SolutionPath. A cleared path drops the loaded solution,
    /// and a different path loads the new one; when the two already match, nothing is reloaded.
    /// </summary>
    private void OnUIStateChanged()
    {
        // Clear cached tree if solution was cleared
        if (string.IsNullOrEmpty(UIState.SolutionPath) && _solution != null)
        {
            _solution = null;
            InvokeAsync(StateHasChanged);
        }
        else if (!string.IsNullOrEmpty(UIState.SolutionPath) && (_solution == null || _solution.Path != UIState.SolutionPath))
        {
            // A solution was set externally — load it now.
            LoadSolution(UIState.SolutionPath);
            InvokeAsync(StateHasChanged);
        }
    }

    private void OnProjectChanged()
    {
        // Manifest mode is checked first, and the folder tree is rebuilt only when that fails. A
        // loaded _solution is left alone and still outranks the folder tree when rendering.
        _ = InvokeAsync(async () =>
        {
            if (!await TryLoadManifestModelsAsync()) TryLoadFolderFromProject();
            StateHasChanged();
        });
    }

    private void OnModelAdded(OpenModelState model)
    {
        // Manifest-backed project: AddModelToProject registered the model in project.smp;
        // re-list so the new row appears (don't fall through to a solution/folder scan).
        if (_manifestModels is not null || ProjectService.ActiveProject?.FolderPath is { } pf && ProjectFiles.HasProjectFile(pf))
        {
            // && binds tighter than ||, so the test is "already in manifest mode, or the active
            // folder exists and has a project file", and pf is used only when the pattern matched.
            // Either way only the manifest is re-read.
            _ = InvokeAsync(async () =>
            {
                await TryLoadManifestModelsAsync();
                StateHasChanged();
            });
            return;
        }

        // A model was opened creating its folder — re-scan the tree
        if (_solution != null && !string.IsNullOrEmpty(UIState.SolutionPath))
        {
            // Re-scan the solution root for new bim files
            LoadSolution(UIState.SolutionPath, notify: false);
        }
        else if (_folderTree != null)
        {
            // Re-scan the current folder root
            _folderTree = ScanFolder(_folderTree.FullPath, 0);
        }
        else if (!TryLoadFolderFromProject() && !string.IsNullOrEmpty(model.FilePath))
        {
            // Nothing loaded yet — try to find folder from the model path
            var dir = File.Exists(model.FilePath) ? Path.GetDirectoryName(model.FilePath) : model.FilePath;
            // Example: a model opened from "/r/Models/Sales/Model.bim" gives dir
            // "/r/Models/Sales", and the scan is rooted at its parent "/r/Models", so sibling
            // model folders appear too. A dir with no parent is scanned itself.
            if (dir != null)
            {
                // Go up one level to get the root containing the model folder
                var root = Path.GetDirectoryName(dir);
                _folderTree = ScanFolder(root ?? dir, 0);
            }
        }

        // Every branch that doesn't use the manifest ends in this one re-render, marshalled
        // through InvokeAsync.
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Removes the four handlers added in OnInitialized. Without this, the services would keep
    /// references to this instance and keep invoking its handlers after it has been removed.
    /// </summary>
    public void Dispose()
    {
        UIState.StateChanged -= OnUIStateChanged;
        ProjectService.ProjectsChanged -= OnProjectChanged;
        SessionService.ModelAdded -= OnModelAdded;
        GitService.RepositoryChanged -= OnGitRepositoryChanged;
    }

    /// <summary>
    /// If the active project has a folder on disk, load the full directory tree from it.
    /// </summary>
    private bool TryLoadFolderFromProject()
    {
        // ScanFolder returns null here only if the folder disappears between the Exists check and
        // the scan. A present folder therefore yields true even when it holds no model files, and
        // an empty root node is then shown.
        var folder = ProjectService.ActiveProject?.FolderPath;
        if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
        {
            _folderTree = ScanFolder(folder, 0);
            return _folderTree != null;
        }

        // No project folder — stay empty rather than showing a neighbouring
        // model's (or the templates') files.
        _folderTree = null;
        return false;
    }

    /// <summary>
    /// Refresh the file tree, switching to folder mode if a project folder is available.
    /// </summary>
    public void RefreshFolderTree()
    {
        // Rescans from the current root rather than from the project folder, so a tree rooted near
        // an opened model keeps that root; the project folder is used only when there is no tree
        // yet. StateHasChanged is called directly, so callers must already be on the renderer's
        // context.
        if (_folderTree != null)
        {
            _folderTree = ScanFolder(_folderTree.FullPath, 0);
        }
        else
        {
            TryLoadFolderFromProject();
        }
        StateHasChanged();
    }

    /// <summary>
    /// Generic recursive folder scanner. Discovers subfolders and files with known extensions.
    /// </summary>
    private FolderNode? ScanFolder(string path, int depth)
    {
        // Returns null past MaxScanDepth or for a missing directory. Otherwise it always returns a
        // node, which may be empty.
        if (depth > MaxScanDepth || !Directory.Exists(path))
            return null;

        // Nodes at depth 0 and 1 start expanded (depth < 2), so the root and its direct subfolders
        // are open and deeper levels start collapsed.
        var folder = new FolderNode
        {
            Name = Path.GetFileName(path) ?? path,
            FullPath = path,
            IsExpanded = depth < 2
        };

        try
        {
            // Scan files
            foreach (var file in Directory.GetFiles(path))
            {
                // The extension is lower-cased first, so ".BIM" and ".Sln" also match. Files of
                // any other type are left out of the tree entirely.
                var ext = Path.GetExtension(file).ToLowerInvariant();
                if (ext is ".sln" or ".slnx" or ".bim")
                {
                    folder.Files.Add(new FileNode
                    {
                        Name = Path.GetFileName(file),
                        FullPath = file,
                        FileType = ext switch
                        {
                            ".sln" or ".slnx" => FileNodeType.Solution,
                            ".bim" => FileNodeType.Bim,
                            _ => FileNodeType.Other
                        }
                    });
                }
            }

            // Scan subdirectories
            foreach (var dir in Directory.GetDirectories(path))
            {
                // Names that begin with a dot, plus bin, obj and node_modules, are skipped before
                // any recursion, so their contents are never read.
                var dirName = Path.GetFileName(dir);

                // Skip hidden/system directories
                if (dirName.StartsWith('.') || dirName is "bin" or "obj" or "node_modules")
                    continue;

                // A TMDL model folder shows as a single openable node, not an expandable internal
                // tree (definition/, .pbi/, ...) — files inside it carry no independent meaning.
                if (File.Exists(Path.Combine(dir, "model.tmdl"))
                    || File.Exists(Path.Combine(dir, "database.tmdl"))
                    || File.Exists(Path.Combine(dir, "definition", "model.tmdl"))
                    || File.Exists(Path.Combine(dir, "definition", "database.tmdl")))
                {
                    // A folder recognised as a TMDL model is listed among the files, with its
                    // directory as FullPath, and continue keeps the scan from descending into it.
                    folder.Files.Add(new FileNode
                    {
                        Name = dirName,
                        FullPath = dir,
                        FileType = FileNodeType.Tmdl
                    });
                    continue;
                }

                // A null result (past the depth limit) and a subfolder with neither model files
                // nor subfolders are both dropped. Only branches leading to a .sln, .slnx, .bim or
                // TMDL model survive.
                var subFolder = ScanFolder(dir, depth + 1);
                if (subFolder != null && (subFolder.Files.Count > 0 || subFolder.SubFolders.Count > 0))
                    folder.SubFolders.Add(subFolder);
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Skip inaccessible directories
            DebugLogService.LogWarning("FilesExplorer", $"Access denied scanning: {path}");
        }
        catch (Exception ex)
        {
            // An error stops the scan of this folder only. Files and subfolders collected before
            // it stay in the returned node, and a failure inside a subfolder is caught by that
            // deeper call, so its parent carries on.
            DebugLogService.LogWarning("FilesExplorer", $"Error scanning {path}: {ex.Message}");
        }

        return folder;
    }

    /// <summary>
    /// Returns a fragment that renders one folder row and, when the folder is expanded, its
    /// children. Recursive calls return nested fragments, each with its own sequence space, which
    /// is why numbering restarts at 0 here.
    /// </summary>
    private RenderFragment RenderFolderNode(FolderNode folder, int depth) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "folder-node");
        // Indentation grows by 16px per level, and a folder's files sit one level deeper: a
        // depth-2 folder gets 32px and its files get 48px.
        builder.AddAttribute(2, "style", $"padding-left: {depth * 16}px");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFolderExpanded(folder)));
        builder.AddAttribute(4, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => ShowFolderContextMenu(e, folder)));
        builder.AddEventPreventDefaultAttribute(5, "oncontextmenu", true);
        AddIcon(builder, 6, folder.IsExpanded ? Icons.Material.Filled.ExpandMore : Icons.Material.Filled.ChevronRight, "expand-icon");
        AddIcon(builder, 11, folder.IsExpanded ? Icons.Material.Filled.FolderOpen : Icons.Material.Filled.Folder, "node-icon");
        builder.OpenElement(16, "span");
        builder.AddAttribute(17, "class", "node-name");
        builder.AddContent(18, folder.Name);
        builder.CloseElement();
        AddGitBadge(builder, 19, folder.FullPath);
        builder.CloseElement();

        if (folder.IsExpanded)
        {
            // Sub-folders first
            foreach (var subFolder in folder.SubFolders.OrderBy(f => f.Name))
            {
                // Subfolders come before files, and each group is sorted by name with the default
                // string comparer. Every nested fragment is added at the same sequence number.
                builder.AddContent(23, RenderFolderNode(subFolder, depth + 1));
            }

            // Then files
            foreach (var file in folder.Files.OrderBy(f => f.Name))
            {
                // Other falls back to a generic file icon.
                var icon = file.FileType switch
                {
                    FileNodeType.Solution => WorkspacesIcon,
                    FileNodeType.Bim => ModelIcon,
                    FileNodeType.Tmdl => TmdlIcon,
                    _ => Icons.Material.Filled.InsertDriveFile
                };

                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "file-node");
                builder.AddAttribute(26, "style", $"padding-left: {(depth + 1) * 16}px");
                // Files open on double-click only; single click does nothing on a file row, since
                // only folder rows carry an onclick.
                builder.AddAttribute(27, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenFileNode(file)));
                builder.AddAttribute(28, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => ShowFileContextMenu(e, file)));
                builder.AddEventPreventDefaultAttribute(29, "oncontextmenu", true);
                builder.AddMarkupContent(30, "<div class=\"expand-icon\"></div>");
                AddIcon(builder, 31, icon, "node-icon");
                builder.OpenElement(36, "span");
                builder.AddAttribute(37, "class", "node-name");
                builder.AddContent(38, file.Name);
                builder.CloseElement();
                AddGitBadge(builder, 39, file.FullPath);
                builder.CloseElement();
            }
        }
    };

    /// <summary>
    /// Expansion state lives on the node itself, so it survives re-renders but is lost when
    /// ScanFolder rebuilds the tree. The event callback that calls this method triggers the
    /// re-render.
    /// </summary>
    private void ToggleFolderExpanded(FolderNode folder)
    {
        folder.IsExpanded = !folder.IsExpanded;
    }

    /// <summary>
    /// Acts by file type. Models are loaded through ModelService and added to the session; a
    /// solution becomes the current SolutionPath and is parsed; Other does nothing. Every failure
    /// is logged and shown, never rethrown.
    /// </summary>
    private async Task OpenFileNode(FileNode file)
    {
        try
        {
            switch (file.FileType)
            {
                case FileNodeType.Bim:
                    var model = await ModelService.OpenBimAsync(file.FullPath);
                    SessionService.AddModel(model);
                    Notifications.Add($"Opened {file.Name}", Severity.Success);
                    break;

                case FileNodeType.Tmdl:
                    var tmdlModel = await ModelService.OpenTmdlFolderAsync(file.FullPath);
                    SessionService.AddModel(tmdlModel);
                    Notifications.Add($"Opened {file.Name}", Severity.Success);
                    break;

                case FileNodeType.Solution:
                    UIState.SolutionPath = file.FullPath;
                    LoadSolution(file.FullPath);
                    Notifications.Add($"Loaded solution: {file.Name}", Severity.Success);
                    break;
            }
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("FilesExplorer", $"Failed to open {file.Name}: {ex.Message}", details: ex.ToString());
            Notifications.Add($"Failed to open: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Sets the file target and clears the .bim target. Both lead to the same "Open" item, and
    /// OpenContextTarget checks the file target first.
    /// </summary>
    private void ShowFileContextMenu(Microsoft.AspNetCore.Components.Web.MouseEventArgs e, FileNode file)
    {
        _contextFileTarget = file;
        _contextBimTarget = null;
        _contextMenuX = e.ClientX;
        _contextMenuY = e.ClientY;
        _contextMenuVisible = true;
    }

    /// <summary>
    /// The mirror of ShowFileContextMenu for .bim rows under a solution project.
    /// </summary>
    private void ShowBimContextMenu(Microsoft.AspNetCore.Components.Web.MouseEventArgs e, string bimPath)
    {
        _contextFileTarget = null;
        _contextBimTarget = bimPath;
        _contextMenuX = e.ClientX;
        _contextMenuY = e.ClientY;
        _contextMenuVisible = true;
    }

    /// <summary>
    /// Clearing both open targets keeps the "Open" item off a folder's menu and leaves only
    /// Refresh.
    /// </summary>
    private void ShowFolderContextMenu(Microsoft.AspNetCore.Components.Web.MouseEventArgs e, FolderNode folder)
    {
        _contextFileTarget = null;
        _contextBimTarget = null;
        _contextFolderTarget = folder;
        _contextMenuX = e.ClientX;
        _contextMenuY = e.ClientY;
        _contextMenuVisible = true;
    }

    private void ShowProjectContextMenu(Microsoft.AspNetCore.Components.Web.MouseEventArgs e, ProjectInfo project)
    {
        // Returning first leaves the menu closed for incompatible projects. The row's
        // preventDefault still suppresses the browser menu, so right-click shows nothing at all.
        if (!project.IsCompatible) return;
        _contextFileTarget = null;
        _contextBimTarget = null;
        _contextFolderTarget = null;
        _contextProjectTarget = project;
        _contextMenuX = e.ClientX;
        _contextMenuY = e.ClientY;
        _contextMenuVisible = true;
    }

    /// <summary>
    /// Manifest-mode targets: a flag for the project header, which has no object of its own, and
    /// the node for a model row.
    /// </summary>
    private bool _contextManifestProject;
    private ManifestModelNode? _contextManifestModel;

    private void ShowManifestProjectContextMenu(Microsoft.AspNetCore.Components.Web.MouseEventArgs e)
    {
        // ResetContextTargets clears every other target first, so only the header's item appears.
        ResetContextTargets();
        _contextManifestProject = true;
        _contextMenuX = e.ClientX;
        _contextMenuY = e.ClientY;
        _contextMenuVisible = true;
    }

    private void ShowManifestModelContextMenu(Microsoft.AspNetCore.Components.Web.MouseEventArgs e, ManifestModelNode model)
    {
        ResetContextTargets();
        _contextManifestModel = model;
        _contextMenuX = e.ClientX;
        _contextMenuY = e.ClientY;
        _contextMenuVisible = true;
    }

    private void RefreshFromContextMenu()
    {
        // The menu is closed first, so the re-render that follows the rescan no longer includes
        // it.
        CloseContextMenu();
        RefreshFolderTree();
    }

    /// <summary>
    /// Hides the menu and clears all targets. Handlers that need the target copy it into a local
    /// before calling this, because the fields are null afterwards.
    /// </summary>
    private void CloseContextMenu()
    {
        _contextMenuVisible = false;
        ResetContextTargets();
    }

    private void ResetContextTargets()
    {
        _contextFileTarget = null;
        _contextBimTarget = null;
        _contextFolderTarget = null;
        _contextProjectTarget = null;
        _contextManifestProject = false;
        _contextManifestModel = null;
    }

    private async Task OpenManifestModelFromMenu()
    {
        var model = _contextManifestModel;
        CloseContextMenu();
        if (model != null)
            await OpenManifestModel(model);
    }

    /// <summary>
    /// Lets the user pick a folder and finds every .bim or TMDL model ModelService discovers there.
    /// Only models inside the project folder are registered in the manifest; the notification
    /// reports how many were added, and the manifest is re-read so the new rows appear.
    /// </summary>
    private async Task AddModelToProject()
    {
        CloseContextMenu();

        var projectFolder = ProjectService.ActiveProject?.FolderPath;
        // Without an active project folder there is no manifest to change, so the method returns
        // silently.
        if (string.IsNullOrEmpty(projectFolder))
            return;

        var folderPath = await NativeDialogService.ShowFolderPickerAsync("Select the model folder to add");
        // A cancelled picker (null or empty result), or a folder that no longer exists, ends the
        // action without a message.
        if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath))
            return;

        var models = ModelService.DiscoverModelsInFolder(folderPath).ToList();
        if (models.Count == 0)
        {
            Notifications.Add("No model (.bim or TMDL) found in that folder.", Severity.Warning);
            return;
        }

        var added = 0;
        foreach (var model in models)
        {
            // A null project-relative path means the model lies outside the project folder, so it
            // is skipped and not counted.
            if (ProjectManifestBuilder.ToProjectRelative(projectFolder, model) == null)
                continue; // outside the project folder — the closed definition can't ship it

            await ProjectService.AddModelToManifestAsync(projectFolder, model);
            added++;
        }

        // Example: three models discovered with one outside the folder gives "Added 2 models to
        // the project." as a success. Exactly one gives "Added 1 model", and none inside gives the
        // warning text.
        Notifications.Add(
            added == 0 ? "That model is outside the project folder, so it can't be added."
                       : $"Added {added} model{(added == 1 ? "" : "s")} to the project.",
            added == 0 ? Severity.Warning : Severity.Success);

        await TryLoadManifestModelsAsync();
        StateHasChanged();
    }

    /// <summary>
    /// Unregisters the model from the manifest but leaves its files on disk; no confirmation is
    /// asked.
    /// </summary>
    private async Task RemoveModelFromProject()
    {
        var model = _contextManifestModel;
        CloseContextMenu();
        if (model == null) return;

        // ActiveProject may be null, in which case a null folder is passed on as it is.
        await ProjectService.RemoveModelFromManifestAsync(ProjectService.ActiveProject?.FolderPath, model.OpenPath);
        Notifications.Add($"Removed '{model.Name}' from the project. The file is still on disk.", Severity.Success);

        await TryLoadManifestModelsAsync();
        StateHasChanged();
    }

    /// <summary>
    /// Collects a new name through RenameModelDialog, hands the rename work to ModelRenameService,
    /// then re-reads the manifest. A cancelled dialog, a null result, non-string data or a blank
    /// name all abort without changes.
    /// </summary>
    private async Task RenameManifestModel()
    {
        var model = _contextManifestModel;
        CloseContextMenu();
        if (model == null) return;
        if (!model.Exists)
        {
            Notifications.Add($"'{model.Name}' is missing on disk and can't be renamed.", Severity.Warning);
            return;
        }

        var parameters = new DialogParameters
        {
            ["CurrentName"] = model.Name
        };
        var dialog = await DialogService.ShowAsync<RenameModelDialog>("Rename Model", parameters);
        var result = await dialog.Result;
        if (result is null || result.Canceled || result.Data is not string newName ||
            string.IsNullOrWhiteSpace(newName))
            return;

        var project = ProjectService.ActiveProject;
        var rename = await ModelRenameService.RenameModelAsync(
            project?.FolderPath, project?.SolutionPath, model.OpenPath, model.IsTmdl, newName);
        // On failure the service's Error text is shown, or a generic message when it gives none,
        // and the list is not reloaded.
        if (!rename.Success)
        {
            Notifications.Add(rename.Error ?? "Rename failed.", Severity.Error);
            return;
        }

        // The binding note is added only when the service reports at least one updated ontology
        // binding, for example " (2 ontology binding(s) updated)".
        var bindingNote = rename.OntologyBindingsUpdated > 0 ? $" ({rename.OntologyBindingsUpdated} ontology binding(s) updated)" : "";
        FeatureTracker.TrackFeature("model-rename");
        Notifications.Add($"Renamed to '{newName}'.{bindingNote}", Severity.Success);

        await TryLoadManifestModelsAsync();
        StateHasChanged();
    }

    /// <summary>
    /// Converts a model between the single-file .bim format and the TMDL folder format after
    /// confirmation. An open tab for the model is saved if dirty and then closed. Next come the
    /// on-disk conversion and the manifest update, and the model is reopened in its new format only
    /// if it had been open.
    /// </summary>
    private async Task ConvertManifestModel()
    {
        var model = _contextManifestModel;
        CloseContextMenu();
        if (model == null) return;
        if (!model.Exists)
        {
            Notifications.Add($"'{model.Name}' is missing on disk and can't be converted.", Severity.Warning);
            return;
        }

        // Example: for a TMDL model the source format is Tmdl and the dialog reads "from TMDL to
        // BIM", and a reopened tab goes through OpenBimFile. A .bim model takes the mirror path.
        var srcFormat = model.IsTmdl ? ModelFormat.Tmdl : ModelFormat.Bim;
        var srcLabel = model.IsTmdl ? "TMDL" : "TMSL (.bim)";
        var toLabel = model.IsTmdl ? "BIM" : "TMDL";
        var desc = model.IsTmdl
            ? "The folder of TMDL files becomes a single Model.bim file."
            : "The single .bim file becomes a folder of TMDL files.";

        var confirm = await DialogService.ShowMessageBoxAsync(
            $"Convert to {toLabel}",
            $"Convert \"{model.Name}\" from {srcLabel} to {toLabel}?\n\n" +
            $"{desc}\n\n" +
            "The original files are removed only after the new files are written and verified.",
            yesText: $"Convert to {toLabel}",
            cancelText: "Cancel");
        // ShowMessageBoxAsync yields a nullable bool. Only an explicit true proceeds, so
        // dismissing the dialog counts as cancel.
        if (confirm != true) return;

        var projectFolder = ProjectService.ActiveProject?.FolderPath;
        // Normalising to a full path without a trailing separator makes "/p/Sales/" and "/p/Sales"
        // equal. Here only an exact match against a tab's path counts, and only the first matching
        // tab is handled.
        var target = Path.GetFullPath(model.OpenPath).TrimEnd(Path.DirectorySeparatorChar);

        // A tab showing this model is saved if dirty and closed before the on-disk conversion,
        // then reopened from the converted files.
        var openModel = SessionService.OpenModels.FirstOrDefault(m =>
            !string.IsNullOrEmpty(m.FilePath) &&
            Path.GetFullPath(m.FilePath).TrimEnd(Path.DirectorySeparatorChar)
                .Equals(target, StringComparison.OrdinalIgnoreCase));

        // A failure while saving, closing, converting or updating the manifest is logged and
        // shown. The method then still goes on to reload the list and the git status.
        try
        {
            if (openModel is not null)
            {
                if (openModel.IsDirty)
                {
                    await ModelService.SaveAsync(openModel);
                }

                // Close the tab + release the file/workspace handles before the on-disk conversion.
                SessionService.CloseModel(openModel.Id);
            }

            // The manifest entry is repointed only after ConvertModelOnDiskAsync returns the new
            // path, so a conversion that throws leaves the manifest untouched.
            var newPath = await ModelService.ConvertModelOnDiskAsync(model.OpenPath, srcFormat, model.Name);
            await ProjectService.ConvertModelInManifestAsync(projectFolder, model.OpenPath, newPath);
            FeatureTracker.TrackFeature("model-convert-format");
            Notifications.Add($"Converted '{model.Name}' to {toLabel}.", Severity.Success);

            if (openModel is not null)
            {
                // A reopen failure is only logged; the conversion has already succeeded, so it is
                // not reported as a conversion error.
                try
                {
                    if (model.IsTmdl) await OpenBimFile(newPath);
                    else await OpenTmdlFolder(newPath);
                }
                catch (Exception openEx)
                {
                    DebugLogService.LogWarning("FilesExplorer", $"Converted but could not reopen '{model.Name}': {openEx.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("FilesExplorer", $"Convert model failed: {ex.Message}", details: ex.ToString());
            Notifications.Add($"Convert failed: {ex.Message}", Severity.Error);
        }

        // Files were replaced on disk, so both the manifest rows and the git badges are refreshed.
        await TryLoadManifestModelsAsync();
        RefreshGitStatus();
        StateHasChanged();
    }

    /// <summary>
    /// Permanently removes a model's files and its manifest entry after confirmation. When ontology
    /// bindings name the model, the confirmation also warns about them. Open tabs for the model are
    /// closed first, then the folder or file is deleted, then the manifest is updated.
    /// </summary>
    private async Task DeleteManifestModel()
    {
        var model = _contextManifestModel;
        CloseContextMenu();
        if (model == null) return;

        var projectFolder = ProjectService.ActiveProject?.FolderPath;

        // Referential-integrity guard: warn before orphaning ontology bindings.
        var warning = OntologyBindingWarning(projectFolder, model);
        // The optional warning is appended as a separate paragraph, so without bindings the
        // message is just the deletion question.
        var message = $"Permanently delete \"{model.Name}\" from disk and remove it from the project? This cannot be undone."
                      + (warning is null ? "" : $"\n\n{warning}");

        var confirmed = await DialogService.ShowMessageBoxAsync("Delete Model", message,
            yesText: "Delete", cancelText: "Cancel");
        if (confirmed != true) return;

        try
        {
            // The target is normalised the same way as in conversion, so the containment check
            // below works at separator boundaries.
            var target = Path.GetFullPath(model.OpenPath).TrimEnd(Path.DirectorySeparatorChar);

            // Close the matching tab first so the on-disk delete isn't blocked by the open Analysis Services handle
            foreach (var open in SessionService.OpenModels
                         .Where(m =>
                         {
                             if (string.IsNullOrEmpty(m.FilePath)) return false;
                             // A BIM-file model's session path can be the file INSIDE the model folder
                             // (File mode) — match at a separator boundary so sibling models survive.
                             var full = Path.GetFullPath(m.FilePath);
                             // A tab matches when its path equals the target or lies inside it.
                             // Thanks to the appended separator, target "/p/Sales" closes
                             // "/p/Sales/Model.bim" but not "/p/Sales2/Model.bim".
                             return full.TrimEnd(Path.DirectorySeparatorChar)
                                        .Equals(target, StringComparison.OrdinalIgnoreCase) ||
                                    full.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                         })
                         .ToList())
            {
                SessionService.CloseModel(open.Id);
            }

            // A TMDL model is a directory and is deleted recursively, while a .bim is a single
            // file. If neither exists any more, only the manifest entry is removed.
            if (Directory.Exists(model.OpenPath))
                Directory.Delete(model.OpenPath, recursive: true);
            else if (File.Exists(model.OpenPath))
                File.Delete(model.OpenPath);

            // The manifest is updated after the disk delete, so a delete that throws leaves the
            // manifest entry in place.
            await ProjectService.RemoveModelFromManifestAsync(projectFolder, model.OpenPath);

            Notifications.Add($"Deleted '{model.Name}'.", Severity.Success);
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("FilesExplorer", $"Delete model failed: {ex.Message}", details: ex.ToString());
            Notifications.Add($"Delete failed: {ex.Message}", Severity.Error);
        }

        // The list is re-read whether the delete succeeded or failed.
        await TryLoadManifestModelsAsync();
        StateHasChanged();
    }

    // Returns a referential-integrity warning if any ontology binding targets this model
    // (matched on its file name — the ontology's own native model reference), else null.
    private string? OntologyBindingWarning(string? projectFolder, ManifestModelNode model)
    {
        // Compares bindings to ModelPathDisplay.NameFor of the model path, ignoring case, across
        // every ontology listed for the project folder, and sums the matches over all entities. A
        // failed check is logged and treated as "no warning", so it never blocks the delete.
        if (string.IsNullOrEmpty(projectFolder)) return null;
        try
        {
            var modelName = ModelPathDisplay.NameFor(model.OpenPath);
            int count = 0;
            foreach (var o in OntologyService.List(projectFolder))
            {
                var doc = OntologyService.Load(o.FilePath);
                count += doc.Entities.Sum(e => e.Bindings.Count(b =>
                    string.Equals(b.Model, modelName, StringComparison.OrdinalIgnoreCase)));
            }
            // Example: two matching bindings in one ontology and one in another give "⚠ 3 ontology
            // binding(s) reference this model …". Zero gives null, so no extra paragraph.
            return count == 0 ? null : $"⚠ {count} ontology binding(s) reference this model — they will be left pointing at a missing file.";
        }
        catch (Exception ex)
        {
            DebugLogService.LogWarning("FilesExplorer", $"Ontology binding check failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// ModelOpenPath is the TMDL folder or the first .bim found, and projects without one do
    /// nothing. The Modeling activity is shown after the open call returns; since OpenBimFile and
    /// OpenTmdlFolder catch their own errors, it is shown even when the open did not succeed.
    /// </summary>
    private async Task OpenProject(ProjectInfo project)
    {
        if (string.IsNullOrEmpty(project.ModelOpenPath)) return;
        if (project.IsTmdl)
            await OpenTmdlFolder(project.ModelOpenPath);
        else
            await OpenBimFile(project.ModelOpenPath);

        UIState.ShowActivity(ActivityType.Modeling);
    }

    private async Task OpenContextProject()
    {
        var project = _contextProjectTarget;
        CloseContextMenu();
        if (project != null)
            await OpenProject(project);
    }

    /// <summary>
    /// Deletes a solution project's model folder after confirmation. It closes the folder's tabs,
    /// drops any matching manifest entry, then reloads the solution or the folder tree.
    /// </summary>
    private async Task DeleteContextProject()
    {
        var project = _contextProjectTarget;
        CloseContextMenu();

        // A project without a model folder, or whose folder is already gone, is ignored silently.
        if (project?.ModelFolder == null || !Directory.Exists(project.ModelFolder)) return;

        // A project whose model folder is the solution folder itself is not deleted from here.
        var solutionDir = _solution != null ? Path.GetDirectoryName(_solution.Path) : null;
        // A .sln entry whose path has no folder part resolves its model folder to the solution
        // folder itself. Deleting that folder recursively would remove the solution and every
        // sibling project, so the request is refused with a warning.
        if (!string.IsNullOrEmpty(solutionDir) &&
            Path.GetFullPath(solutionDir).TrimEnd(Path.DirectorySeparatorChar)
                .Equals(Path.GetFullPath(project.ModelFolder).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
        {
            Notifications.Add($"'{project.Name}' lives in the solution folder itself, so its folder can't be deleted.", Severity.Warning);
            return;
        }

        var confirmed = await DialogService.ShowMessageBoxAsync(
            "Delete Model",
            $"Delete \"{project.Name}\"? This permanently removes the model's files from your system. This can't be undone.",
            yesText: "Delete", cancelText: "Cancel");
        if (confirmed != true) return;

        try
        {
            // Close any tab for this model first so the on-disk delete isn't blocked by the open Analysis Services handle.
            var folderFull = Path.GetFullPath(project.ModelFolder).TrimEnd(Path.DirectorySeparatorChar);
            // Uses the same separator-aware match as DeleteManifestModel, so a tab on the folder
            // or on any file beneath it is closed.
            foreach (var open in SessionService.OpenModels
                         .Where(m =>
                         {
                             if (string.IsNullOrEmpty(m.FilePath)) return false;
                             var full = Path.GetFullPath(m.FilePath);
                             return full.TrimEnd(Path.DirectorySeparatorChar)
                                        .Equals(folderFull, StringComparison.OrdinalIgnoreCase) ||
                                    full.StartsWith(folderFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                         })
                         .ToList())
            {
                SessionService.CloseModel(open.Id);
            }

            Directory.Delete(project.ModelFolder, recursive: true);

            // Keep a manifest-backed project model in sync.
            await ProjectService.RemoveModelFromManifestAsync(
                ProjectService.ActiveProject?.FolderPath, project.ModelOpenPath ?? project.ModelFolder);

            Notifications.Add($"Deleted '{project.Name}'.", Severity.Success);

            // A loaded solution is re-parsed quietly; otherwise the folder tree is rescanned.
            if (_solution != null && !string.IsNullOrEmpty(UIState.SolutionPath))
                LoadSolution(UIState.SolutionPath, notify: false);
            else
                RefreshFolderTree();
            StateHasChanged();
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("FilesExplorer", $"Failed to delete model '{project.Name}': {ex.Message}", details: ex.ToString());
            Notifications.Add($"Delete failed: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Opens whichever "Open" target was set. A scanned file switches to the Modeling activity only
    /// when it is a model, not a solution, while a solution-tree .bim always switches.
    /// </summary>
    private async Task OpenContextTarget()
    {
        if (_contextFileTarget != null)
        {
            var file = _contextFileTarget;
            CloseContextMenu();

            // Open the file
            await OpenFileNode(file);

            // Auto-switch to appropriate activity
            if (file.FileType is FileNodeType.Bim or FileNodeType.Tmdl)
                UIState.ShowActivity(ActivityType.Modeling);
        }
        else if (_contextBimTarget != null)
        {
            var bimPath = _contextBimTarget;
            CloseContextMenu();

            await OpenBimFile(bimPath);
            UIState.ShowActivity(ActivityType.Modeling);
        }
        else
        {
            CloseContextMenu();
        }
    }

    /// <summary>
    /// Walk up from a directory to find a .sln file and load it.
    /// </summary>
    private void TryLoadSolutionFromDirectory(string directory)
    {
        // Checks the given directory and its ancestors for *.sln and then *.slnx files, and loads
        // the first match from the nearest directory that has any. The climb stops once it is more
        // than five levels above the start, so the start and up to five ancestors are searched:
        // from "/a/b/c/d/e/f/g" it checks g, f, e, d, c and b.
        var dir = directory;
        while (dir != null)
        {
            var slnFiles = Directory.GetFiles(dir, "*.sln").Concat(Directory.GetFiles(dir, "*.slnx")).ToArray();
            if (slnFiles.Length > 0)
            {
                UIState.SolutionPath = slnFiles[0];
                LoadSolution(slnFiles[0]);
                break;
            }

            dir = Path.GetDirectoryName(dir);

            // Stop after going up 5 levels
            if (dir != null && directory.Split(Path.DirectorySeparatorChar).Length - dir.Split(Path.DirectorySeparatorChar).Length > 5)
                break;
        }
    }

    /// <summary>
    /// _solution is cleared before SolutionPath, so if the UI-state handler runs in response, it
    /// finds no solution left to drop and does nothing.
    /// </summary>
    private void CloseSolution()
    {
        _solution = null;
        UIState.SolutionPath = null;
        Notifications.Add("Solution closed", Severity.Info);
    }

    private async Task OpenSolution()
    {
        // The picker returns null or empty on cancel, and the chosen file is also re-checked on
        // disk before it becomes the solution path.
        var filePath = await NativeDialogService.ShowFilePickerAsync("Select Solution File", "*.sln;*.slnx");
        if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
        {
            UIState.SolutionPath = filePath;
            LoadSolution(filePath);
        }
    }

    /// <summary>
    /// Parses the solution file with the parser chosen by extension, merges unregistered model
    /// folders found beside it, logs how many projects hold models and optionally shows a
    /// notification. A failure in reading or parsing is logged and shown, and leaves the previously
    /// loaded _solution in place.
    /// </summary>
    private void LoadSolution(string solutionPath, bool notify = true)
    {
        try
        {
            var solutionDir = Path.GetDirectoryName(solutionPath);
            // GetDirectoryName returns null for a root path, which ends the load with nothing
            // changed.
            if (solutionDir == null) return;

            DebugLogService.Log("FilesExplorer", $"Loading solution: {solutionPath}");
            List<ProjectInfo> projects;

            if (solutionPath.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase))
            {
                projects = ParseSlnxProjects(solutionPath, solutionDir);
            }
            else
            {
                projects = ParseSlnProjects(solutionPath, solutionDir);
            }

            _solution = new SolutionInfo
            {
                Name = Path.GetFileNameWithoutExtension(solutionPath),
                Path = solutionPath,
                Projects = projects
            };

            // Pick up model folders that exist on disk but aren't (yet) registered in the
            // solution file.
            MergeOnDiskModels(_solution, solutionDir);

            // Incompatible projects are solution entries whose folder holds neither a .bim nor a
            // TMDL model.
            var compatibleCount = _solution.Projects.Count(p => p.IsCompatible);
            DebugLogService.Log("FilesExplorer", $"Solution loaded: {_solution.Name} — {_solution.Projects.Count} project(s) ({compatibleCount} with .bim files)");

            if (compatibleCount == 0 && _solution.Projects.Count > 0)
                DebugLogService.LogWarning("FilesExplorer", $"No compatible projects found in solution. None of the {_solution.Projects.Count} project(s) contain .bim files.");

            // notify is false for quiet reloads, such as after a model is added or a project is
            // deleted.
            if (notify) Notifications.Add($"Loaded solution: {_solution.Name} with {_solution.Projects.Count} project(s)", Severity.Success);
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("FilesExplorer", $"Failed to load solution: {ex.Message}", details: ex.ToString());
            Notifications.Add($"Failed to load solution: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Adds model folders on disk that the solution file doesn't reference.
    /// Only folders holding a .bim or a TMDL (model/database.tmdl) count — plain folders are ignored.
    /// </summary>
    private void MergeOnDiskModels(SolutionInfo solution, string solutionDir)
    {
        // A missing solution folder means nothing is merged.
        if (!Directory.Exists(solutionDir)) return;

        // A folder counts as registered when it is the directory of some project's path. Paths are
        // compared as full paths, without a trailing separator, ignoring case. Example: with a
        // project file inside "Sales" in the solution, "/s/Sales" is registered, while an unlisted
        // "/s/Finance" holding Model.bim is added with InSolution false.
        var registered = solution.Projects
            .Select(p => Path.GetDirectoryName(p.Path))
            .Where(d => !string.IsNullOrEmpty(d))
            .Select(d => Path.GetFullPath(d!).TrimEnd(Path.DirectorySeparatorChar))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Only direct subfolders of the solution folder are looked at; nested model folders are
        // not found here.
        foreach (var dir in Directory.GetDirectories(solutionDir))
        {
            var full = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar);
            if (registered.Contains(full)) continue;

            var (bimFiles, isTmdl, firstBim, compatible) = ClassifyModelFolder(dir);
            // Folders with neither a .bim nor a TMDL model are skipped.
            if (!compatible) continue; // a plain folder — not a BIM project

            // Path and ModelFolder are both the folder itself, since there is no project file, and
            // IsExpanded keeps its default of false.
            solution.Projects.Add(new ProjectInfo
            {
                Name = Path.GetFileName(full),
                Path = full,
                BimFiles = bimFiles,
                IsTmdl = isTmdl,
                ModelOpenPath = firstBim,
                ModelFolder = full,
                IsCompatible = true,
                InSolution = false
            });
        }
    }

    /// <summary>Classifies a model folder: .bim files (TMSL) or a TMDL model/database file.</summary>
    private static (List<string> BimFiles, bool IsTmdl, string? ModelOpenPath, bool Compatible) ClassifyModelFolder(string projectDir)
    {
        // Only files directly in the folder are searched. Any .bim makes the folder a TMSL project
        // opened from the first .bim listed, even if TMDL files are also present. Otherwise a TMDL
        // layout makes it a TMDL project opened from the folder itself; otherwise it is
        // incompatible and has no open path.
        var bimFiles = Directory.GetFiles(projectDir, "*.bim").ToList();
        if (bimFiles.Count > 0)
            return (bimFiles, false, bimFiles[0], true);

        if (IsTmdlModelFolder(projectDir))
            return (new List<string>(), true, projectDir, true);

        return (new List<string>(), false, null, false);
    }

    // TMDL layout: model.tmdl or database.tmdl at the root or under definition/.
    private static bool IsTmdlModelFolder(string dir) =>
        File.Exists(Path.Combine(dir, "model.tmdl")) || File.Exists(Path.Combine(dir, "database.tmdl")) ||
        File.Exists(Path.Combine(dir, "definition", "model.tmdl")) ||
        File.Exists(Path.Combine(dir, "definition", "database.tmdl"));

    /// <summary>
    /// Reads project entries with a regular expression in which group 1 is the display name and
    /// group 2 the relative path. For example, Project("{…}") = "Sales", "Sales\Sales.proj", "{…}"
    /// yields name "Sales" and path "Sales\Sales.proj"; the GUIDs are not used.
    /// </summary>
    private List<ProjectInfo> ParseSlnProjects(string solutionPath, string solutionDir)
    {
        var projects = new List<ProjectInfo>();
        var slnContent = File.ReadAllText(solutionPath);

        var projectRegex = new System.Text.RegularExpressions.Regex(
            @"Project\(""\{[^}]+\}""\)\s*=\s*""([^""]+)""\s*,\s*""([^""]+)""",
            System.Text.RegularExpressions.RegexOptions.Multiline
        );

        var matches = projectRegex.Matches(slnContent);
        DebugLogService.Log("FilesExplorer", $"ParseSlnProjects: found {matches.Count} project reference(s) in {Path.GetFileName(solutionPath)}");

        foreach (System.Text.RegularExpressions.Match match in matches)
        {
            var projectName = match.Groups[1].Value;
            var projectRelativePath = match.Groups[2].Value;

            // Backslashes from the file are swapped for the platform separator before joining, so
            // the path also resolves where the separator is a forward slash.
            var projectPath = Path.Combine(solutionDir, projectRelativePath.Replace("\\", Path.DirectorySeparatorChar.ToString()));
            var projectDir = Path.GetDirectoryName(projectPath);

            // Entries whose directory doesn't exist are skipped with a warning and not shown.
            if (projectDir == null || !Directory.Exists(projectDir))
            {
                DebugLogService.LogWarning("FilesExplorer", $"Project '{projectName}' — directory not found: {projectDir ?? projectRelativePath}");
                continue;
            }

            var (bimFiles, isTmdl, openTarget, compatible) = ClassifyModelFolder(projectDir);

            DebugLogService.Log("FilesExplorer", $"Project '{projectName}' — {bimFiles.Count} .bim file(s){(isTmdl ? " (TMDL)" : "")} in {projectDir}");

            // Projects with .bim files start expanded, so their model rows are visible at once.
            projects.Add(new ProjectInfo
            {
                Name = projectName,
                Path = projectPath,
                BimFiles = bimFiles,
                IsTmdl = isTmdl,
                ModelOpenPath = openTarget,
                ModelFolder = projectDir,
                IsExpanded = bimFiles.Any(),
                IsCompatible = compatible   // TMDL-only projects are compatible
            });
        }

        return projects;
    }

    /// <summary>
    /// Reads the XML solution format. Every Project element anywhere in the document, including
    /// ones nested in folder elements, contributes its Path attribute, and the name is the file
    /// name without extension: "Sales/Sales.proj" gives "Sales".
    /// </summary>
    private List<ProjectInfo> ParseSlnxProjects(string solutionPath, string solutionDir)
    {
        var projects = new List<ProjectInfo>();

        var xdoc = XDocument.Load(solutionPath);
        var projectElements = xdoc.Descendants("Project").ToList();
        DebugLogService.Log("FilesExplorer", $"ParseSlnxProjects: found {projectElements.Count} project element(s) in {Path.GetFileName(solutionPath)}");

        foreach (var projectElement in projectElements)
        {
            // Elements without a Path attribute, or with an empty one, are skipped with a warning.
            var projectRelativePath = projectElement.Attribute("Path")?.Value;
            if (string.IsNullOrEmpty(projectRelativePath))
            {
                DebugLogService.LogWarning("FilesExplorer", "Skipping <Project> element with missing or empty Path attribute");
                continue;
            }

            var projectPath = Path.Combine(solutionDir, projectRelativePath.Replace("\\", Path.DirectorySeparatorChar.ToString()));
            var projectDir = Path.GetDirectoryName(projectPath);
            var projectName = Path.GetFileNameWithoutExtension(projectRelativePath);

            if (projectDir == null || !Directory.Exists(projectDir))
            {
                DebugLogService.LogWarning("FilesExplorer", $"Project '{projectName}' — directory not found: {projectDir ?? projectRelativePath}");
                continue;
            }

            var (bimFiles, isTmdl, openTarget, compatible) = ClassifyModelFolder(projectDir);

            DebugLogService.Log("FilesExplorer", $"Project '{projectName}' — {bimFiles.Count} .bim file(s){(isTmdl ? " (TMDL)" : "")} in {projectDir}");

            projects.Add(new ProjectInfo
            {
                Name = projectName,
                Path = projectPath,
                BimFiles = bimFiles,
                IsTmdl = isTmdl,
                ModelOpenPath = openTarget,
                ModelFolder = projectDir,
                IsExpanded = bimFiles.Any(),
                IsCompatible = compatible
            });
        }

        return projects;
    }

    private void ToggleSolutionExpanded()
    {
        solutionExpanded = !solutionExpanded;
    }

    private void ToggleProjectExpanded(ProjectInfo project)
    {
        project.IsExpanded = !project.IsExpanded;
    }

    /// <summary>
    /// Opens a .bim through ModelService, adds the model to the session and confirms with the file
    /// name. Failures are logged with full details and shown, never thrown to the caller.
    /// </summary>
    private async Task OpenBimFile(string bimPath)
    {
        try
        {
            var model = await ModelService.OpenBimAsync(bimPath);
            SessionService.AddModel(model);
            Notifications.Add($"Opened {Path.GetFileName(bimPath)}", Severity.Success);
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("FilesExplorer", $"Failed to open BIM: {ex.Message}", details: ex.ToString());
            Notifications.Add($"Failed to open: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Same as OpenBimFile, but for a TMDL folder; the notification uses the folder's own name.
    /// </summary>
    private async Task OpenTmdlFolder(string folderPath)
    {
        try
        {
            var model = await ModelService.OpenTmdlFolderAsync(folderPath);
            SessionService.AddModel(model);
            Notifications.Add($"Opened {Path.GetFileName(folderPath)}", Severity.Success);
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("FilesExplorer", $"Failed to open TMDL model: {ex.Message}", details: ex.ToString());
            Notifications.Add($"Failed to open: {ex.Message}", Severity.Error);
        }
    }

    #region Internal Classes

    /// <summary>
    /// Path is the solution file path, which OnUIStateChanged compares with UIState.SolutionPath to
    /// decide whether to reload.
    /// </summary>
    private class SolutionInfo
    {
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
        public List<ProjectInfo> Projects { get; set; } = new();
    }

    /// <summary>
    /// One row of the solution tree, built from a solution entry or from a model folder found on
    /// disk. Path is the project file for solution entries and the folder itself for merged ones;
    /// ModelOpenPath is what opening the row loads.
    /// </summary>
    private class ProjectInfo
    {
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
        public List<string> BimFiles { get; set; } = new();
        /// <summary>
        /// The parsers set this false when a folder holds no model. False dims the row and disables
        /// toggling, opening and the context menu.
        /// </summary>
        public bool IsCompatible { get; set; } = true;
        /// <summary>
        /// Only MergeOnDiskModels sets this false.
        /// </summary>
        public bool InSolution { get; set; } = true;
        public bool IsExpanded { get; set; }
        public bool IsTmdl { get; set; }
        public string? ModelOpenPath { get; set; }
        public string? ModelFolder { get; set; }
    }

    // One declared model in the .smp manifest, rendered without a solution or a scan.
    private class ManifestModelNode
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// Absolute path: the .bim file, or the model folder for TMDL.
        /// </summary>
        public string OpenPath { get; set; } = "";
        public bool IsTmdl { get; set; }
        /// <summary>
        /// Captured when the manifest is read and not updated until the next manifest load.
        /// </summary>
        public bool Exists { get; set; }
    }

    /// <summary>
    /// A node of the folder-scan tree. IsExpanded is UI state stored on the node, so every rescan
    /// loses it.
    /// </summary>
    private class FolderNode
    {
        public string Name { get; set; } = "";
        public string FullPath { get; set; } = "";
        public bool IsExpanded { get; set; }
        public List<FolderNode> SubFolders { get; set; } = new();
        public List<FileNode> Files { get; set; } = new();
    }

    /// <summary>
    /// FullPath names a file for Solution and Bim nodes and a directory for Tmdl nodes.
    /// </summary>
    private class FileNode
    {
        public string Name { get; set; } = "";
        public string FullPath { get; set; } = "";
        public FileNodeType FileType { get; set; }
    }

    /// <summary>
    /// Decides both the row icon and what double-clicking a file row opens.
    /// </summary>
    private enum FileNodeType
    {
        Solution,
        Bim,
        Tmdl,
        Other
    }

    #endregion
}
