/*
 * Renders a Git side panel for the repository tied to the active model or to a manually opened
 * folder, and runs that repository's Git actions through IGitService. RefreshStatusCore fills the
 * shared state fields: path, branch, remote URL, ahead/behind counts, the three change lists,
 * recent commits, unpushed SHAs and the error memo. The Build* render methods only read those
 * fields. Handlers that change the repository call RefreshStatus afterwards so the lists follow
 * the disk. SessionChanged and RepositoryChanged are subscribed in OnInitialized and removed in
 * Dispose; both lead to UpdateRepoInfo, which starts a refresh only when the resolved path
 * differs. Push, sync and commit-and-push first pass an authentication preflight, and pull, sync
 * and discard reload open models from disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BelveFen.TelemetryForge.Desktop;
using MudBlazor;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.UI.Services;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.UI.Components
{
    public partial class GitPanel : ComponentBase, IDisposable
    {
        /// <summary>
        /// The DI container fills these injected services before OnInitialized runs. The null!
        /// initializer only silences nullable warnings, so none of them can be used from a
        /// constructor or a field initializer.
        /// </summary>
        [Inject] private IJSRuntime JS { get; set; } = null!;
        [Inject] private DebugLogService DebugLogService { get; set; } = null!;
        [Inject] private ProjectLauncher ProjectLauncher { get; set; } = null!;
        [Inject] private ProjectService ProjectService { get; set; } = null!;
        [Inject] private UIStateService UIState { get; set; } = null!;
        [Inject] private INativeDialogService NativeDialogs { get; set; } = null!;
        [Inject] private NotificationService Notifications { get; set; } = null!;
        [Inject] private IDialogService DialogService { get; set; } = null!;
        /// <summary>
        /// SessionService supplies the active model, the open-model list with dirty flags, and the
        /// SessionChanged event. The panel subscribes to that event in OnInitialized, and calls
        /// NotifySessionChanged itself after opening or closing a repository.
        /// </summary>
        [Inject] private ModelSessionService SessionService { get; set; } = null!;
        /// <summary>
        /// Each network action calls Resolve again with the current remote URL and active project
        /// id. The panel holds no credentials of its own between operations.
        /// </summary>
        [Inject] private GitCredentialsResolver CredentialsResolver { get; set; } = null!;
        /// <summary>
        /// Every read in RefreshStatusCore and every stage, commit, push, pull, reset and discard
        /// goes through this service. Its RepositoryChanged event is what drives
        /// OnRepositoryChanged.
        /// </summary>
        [Inject] private IGitService GitService { get; set; } = null!;
        [Inject] private IFeatureTracker FeatureTracker { get; set; } = null!;

        /// <summary>
        /// A null path means "no repository": the render switches to the empty state and every
        /// action handler returns at its first line. UpdateRepoInfo, InitRepo and OpenRepo set it,
        /// and CloseRepository clears it. RefreshStatusCore compares its snapshot against this
        /// field after the background work, so results for a repository the user has left are
        /// thrown away.
        /// </summary>
        private string? _repoPath;
        /// <summary>
        /// Null when GetCurrentBranch returned no branch; the header chip then shows "HEAD"
        /// instead.
        /// </summary>
        private string? _currentBranch;
        private string? _remoteUrl;
        /// <summary>
        /// Both counts come from GetAheadBehind on the last successful refresh. The header shows
        /// them only when nonzero (ahead 2, behind 0 renders just "2↑"). SyncChanges reads them
        /// only as a cheap hint before fetching fresh values.
        /// </summary>
        private int _ahead;
        private int _behind;
        /// <summary>
        /// Set by RefreshStatusCore and by the fetch, pull, push and sync handlers. While true, the
        /// commit box and all lists are replaced by a spinner, and Refresh, Fetch, Sync, Pull and
        /// Push are disabled.
        /// </summary>
        private bool _isLoading;

        /// <summary>
        /// Bound two-way with Immediate, so CanCommit is re-evaluated on every keystroke. Commit
        /// clears it only after CreateCommit succeeds; a failed commit keeps the text.
        /// </summary>
        private string _commitMessage = "";
        /// <summary>
        /// Starts expanded. Only the Recent Commits header click flips it, and nothing else resets
        /// it, so the choice survives refreshes and repository switches.
        /// </summary>
        private bool _showRecentCommits = true;

        /// <summary>
        /// RefreshStatusCore always assigns new List instances and never edits these in place. A
        /// foreach in a handler over the old list is therefore unaffected by a refresh it starts.
        /// </summary>
        private List<GitFileStatus> _stagedFiles = new();
        private List<GitFileStatus> _unstagedFiles = new();
        /// <summary>
        /// Holds only entries whose State is Untracked. They are kept out of _unstagedFiles so the
        /// "Commit All" sweep and "stage all changes" do not pick them up; they need their own
        /// stage action.
        /// </summary>
        private List<GitFileStatus> _untrackedFiles = new();
        /// <summary>
        /// Filled with at most 50 entries, the count passed to GetRecentCommits; it renders "No
        /// commits yet" when empty.
        /// </summary>
        private List<GitCommitInfo> _recentCommits = new();

        // OIDs of local commits not yet on the remote tracking branch (highlighted in the list)
        private HashSet<string> _unpushedShas = new();

        // Friendly message + Git's own text + the command the user can run to fix it
        private sealed record RepoAccessError(string Title, string Detail, string? FixCommand);

        // Icons
        private const string NoRepoIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M20,6h-8l-2-2H4C2.9,4,2.01,4.9,2.01,6L2,18c0,1.1,0.9,2,2,2h16c1.1,0,2-0.9,2-2V8C22,6.9,21.1,6,20,6z M20,18L4,18V6h5.17 l2,2H20V18z M18,12H6v-2h12V12z M14,16H6v-2h8V16z\"/></g>";
        /// <summary>
        /// Each icon constant is inner SVG markup passed as the string Icon parameter of a
        /// MudBlazor component. An edit must keep the text a valid SVG fragment, because it is
        /// injected as markup rather than text.
        /// </summary>
        private const string AddIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>";
        private const string FolderOpenIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 6h-8l-2-2H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2zm0 12H4V8h16v10z\"/>";
        private const string CloneIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M5,20h14v-2H5V20z M19,9h-4V3H9v6H5l7,7L19,9z\"/></g>";
        private const string BranchIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M22 11V3h-7v3H9V3H2v8h7V8h2v10h4v3h7v-8h-7v3h-2V8h2v3z\"/>";
        private const string RefreshIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";
        private const string FetchIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4 9.11 4 6.6 5.64 5.35 8.04 2.34 8.36 0 10.91 0 14c0 3.31 2.69 6 6 6h13c2.76 0 5-2.24 5-5 0-2.64-2.05-4.78-4.65-4.96zM17 13l-5 5-5-5h3V9h4v4h3z\"/>";
        private const string SyncIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 4V1L8 5l4 4V6c3.31 0 6 2.69 6 6 0 1.01-.25 1.97-.7 2.8l1.46 1.46C19.54 15.03 20 13.57 20 12c0-4.42-3.58-8-8-8zm0 14c-3.31 0-6-2.69-6-6 0-1.01.25-1.97.7-2.8L5.24 7.74C4.46 8.97 4 10.43 4 12c0 4.42 3.58 8 8 8v3l4-4-4-4v3z\"/>";
        private const string MenuIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 18h18v-2H3v2zm0-5h18v-2H3v2zm0-7v2h18V6H3z\"/>";
        private const string PullIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 12l-1.41-1.41L13 16.17V4h-2v12.17l-5.58-5.59L4 12l8 8 8-8z\"/>";
        private const string PushIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M4 12l1.41 1.41L11 7.83V20h2V7.83l5.58 5.59L20 12l-8-8-8 8z\"/>";
        private const string RemoteIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4 9.11 4 6.6 5.64 5.35 8.04 2.34 8.36 0 10.91 0 14c0 3.31 2.69 6 6 6h13c2.76 0 5-2.24 5-5 0-2.64-2.05-4.78-4.65-4.96z\"/>";
        private const string InfoIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-6h2v6zm0-8h-2V7h2v2z\"/>";
        private const string DiscardAllIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15 16h4v2h-4zm0-8h7v2h-7zm0 4h6v2h-6zM3 18c0 1.1.9 2 2 2h6c1.1 0 2-.9 2-2V8H3v10zM14 5h-3l-1-1H6L5 5H2v2h12z\"/>";
        private const string CloseRepoIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M5 17h14v2H5zm7-12L5.33 15h13.34L12 5zm0 3.6l2.93 4.4H9.07L12 8.6z\"/>";
        private const string CopyIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16 1H4c-1.1 0-2 .9-2 2v14h2V3h12V1zm3 4H8c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h11c1.1 0 2-.9 2-2V7c0-1.1-.9-2-2-2zm0 16H8V7h11v14z\"/>";
        private const string CheckIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z\"/>";
        private const string DropDownIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M7 10l5 5 5-5z\"/>";
        private const string CommitPushIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4 9.11 4 6.6 5.64 5.35 8.04 2.34 8.36 0 10.91 0 14c0 3.31 2.69 6 6 6h13c2.76 0 5-2.24 5-5 0-2.64-2.05-4.78-4.65-4.96zM14 13v4h-4v-4H7l5-5 5 5h-3z\"/>";
        private const string RemoveIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13H5v-2h14v2z\"/>";
        private const string UndoIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12.5 8c-2.65 0-5.05.99-6.9 2.6L2 7v9h9l-3.62-3.62c1.39-1.16 3.16-1.88 5.12-1.88 3.54 0 6.55 2.31 7.6 5.5l2.37-.78C21.08 11.03 17.15 8 12.5 8z\"/>";
        private const string NoChangesIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";
        private const string ExpandedIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16.59 8.59L12 13.17 7.41 8.59 6 10l6 6 6-6z\"/>";
        private const string CollapsedIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M10 6L8.59 7.41 13.17 12l-4.58 4.59L10 18l6-6z\"/>";
        private const string UnpushedIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4c-1.48 0-2.85.43-4.01 1.17l1.46 1.46C10.21 6.23 11.08 6 12 6c3.04 0 5.5 2.46 5.5 5.5v.5H19c1.66 0 3 1.34 3 3 0 1.13-.64 2.11-1.56 2.62l1.45 1.45C23.16 18.16 24 16.68 24 15c0-2.64-2.05-4.78-4.65-4.96zM3 5.27l2.75 2.74C2.56 8.15 0 10.77 0 14c0 3.31 2.69 6 6 6h11.73l2 2L21 20.73 4.27 4 3 5.27zM7.73 10l8 8H6c-2.21 0-4-1.79-4-4s1.79-4 4-4h1.73z\"/>";

        // State
        private bool CanCommit => !string.IsNullOrWhiteSpace(_commitMessage) && (_stagedFiles.Count > 0 || _unstagedFiles.Count > 0);

        // "Commit" behaves differently when there's already staged work: with staged changes we
        // commit ONLY those (never sweeping up other unstaged edits — splitting commits is the whole
        // point of the staging area); with nothing staged we commit everything.
        private bool HasStagedChanges => _stagedFiles.Count > 0;

        /// <summary>
        /// True only when GetRemoteUrl returned a URL for the remote named "origin", so a
        /// repository whose only remote has another name counts as having none. It gates Fetch,
        /// Sync, Pull and Push and shows the "No remote configured" alert.
        /// </summary>
        private bool _hasRemote { get { return !string.IsNullOrEmpty(_remoteUrl); } }

        // A directory that isn't readable as a git repo can make libgit2 throw on every refresh; the error
        // would then repeat for as long as the model stays open. Remember which folder failed and show a
        // friendly message instead (e.g. a folder owned by another user trips Git's "dubious ownership"
        // protection). A forced refresh retries; other triggers (repository watcher) skip the doomed retry.
        private string? _erroredRepoPath;

        /// <summary>
        /// Rendered as the red alert whenever non-null. It is set in the same catch block as
        /// _erroredRepoPath, and both are cleared together by a forced refresh or a successful one.
        /// </summary>
        private RepoAccessError? _repoError;

        /// <summary>
        /// The render tree is built by hand. Each builder call carries a constant sequence number
        /// so Blazor's diff can match frames between renders. A number may repeat inside a loop
        /// body, but a new call site needs its own unused constant, and existing numbers should not
        /// be shuffled. The helper methods use separate ranges: header 45–163, error alert 164–201,
        /// commit box 228–275, lists 276–425, commits 426–470.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "git-panel");
            // There are exactly two top-level layouts: the empty state with init, open and clone
            // buttons when no repository is resolved, or the full panel otherwise.
            if (_repoPath == null)
            {
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "no-repo-state");
                builder.OpenComponent<MudIcon>(4);
                builder.AddComponentParameter(5, "Icon", NoRepoIcon);
                builder.AddComponentParameter(6, "Size", Size.Large);
                builder.AddComponentParameter(7, "Color", Color.Secondary);
                builder.CloseComponent();
                builder.OpenComponent<MudText>(9);
                builder.AddComponentParameter(10, "Typo", Typo.body2);
                builder.AddComponentParameter(11, "Color", Color.Secondary);
                builder.AddComponentParameter(12, "Class", "mt-2");
                // The empty-state caption depends on whether a model is active: without one there
                // is nothing to detect a repository from; with one, the model simply has no
                // repository.
                builder.AddAttribute(13, "ChildContent", (RenderFragment)(text =>
                {
                    if (SessionService.ActiveModel == null)
                        text.AddMarkupContent(14, "<span>No repository open</span>");
                    else
                        text.AddMarkupContent(15, "<span>No Git repository detected for this model</span>");
                }));
                builder.CloseComponent();
                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "no-repo-actions");
                // "Initialize Repository" is offered only with an active model, because InitRepo
                // derives its target folder from that model's FilePath and returns early without
                // one.
                if (SessionService.ActiveModel != null)
                {
                    builder.OpenComponent<MudButton>(19);
                    builder.AddComponentParameter(20, "Variant", Variant.Outlined);
                    builder.AddComponentParameter(21, "Color", Color.Primary);
                    builder.AddComponentParameter(22, "Size", Size.Small);
                    builder.AddComponentParameter(23, "StartIcon", AddIcon);
                    builder.AddComponentParameter(24, "FullWidth", true);
                    // Creating the callback with this as receiver makes Blazor re-render the panel
                    // after the handler's task completes, which is how results of async handlers
                    // reach the screen.
                    builder.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, InitRepo));
                    builder.AddAttribute(26, "ChildContent", (RenderFragment)(text => text.AddContent(27, "Initialize Repository")));
                    builder.CloseComponent();
                }
                builder.OpenComponent<MudButton>(28);
                builder.AddComponentParameter(29, "Variant", Variant.Outlined);
                builder.AddComponentParameter(30, "Size", Size.Small);
                builder.AddComponentParameter(31, "StartIcon", FolderOpenIcon);
                builder.AddComponentParameter(32, "FullWidth", true);
                builder.AddComponentParameter(33, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenRepo));
                builder.AddAttribute(34, "ChildContent", (RenderFragment)(text => text.AddContent(35, "Open Repository")));
                builder.CloseComponent();
                builder.OpenComponent<MudButton>(37);
                builder.AddComponentParameter(38, "Variant", Variant.Outlined);
                builder.AddComponentParameter(39, "Size", Size.Small);
                builder.AddComponentParameter(40, "StartIcon", CloneIcon);
                builder.AddComponentParameter(41, "FullWidth", true);
                builder.AddComponentParameter(42, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloneRepo));
                builder.AddAttribute(43, "ChildContent", (RenderFragment)(text => text.AddContent(44, "Clone Repository")));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // The header renders even when the repository errored, so the Refresh button and
                // Close Repository stay reachable from the error state.
                BuildHeader(builder);

                // The alert sits above the other sections. After a failed refresh those sections
                // still render from the emptied lists, so the user sees the alert and "No changes
                // to commit" together.
                if (_repoError != null)
                {
                    builder.OpenComponent<MudAlert>(164);
                    builder.AddComponentParameter(165, "Severity", Severity.Error);
                    builder.AddComponentParameter(166, "Class", "mx-2 mt-2 repo-error-alert");
                    builder.AddAttribute(167, "ChildContent", (RenderFragment)(alert =>
                    {
                        alert.OpenComponent<MudText>(168);
                        alert.AddComponentParameter(169, "Typo", Typo.subtitle2);
                        alert.AddComponentParameter(170, "Class", "mb-1");
                        alert.AddAttribute(171, "ChildContent", (RenderFragment)(text => text.AddContent(172, _repoError!.Title)));
                        alert.CloseComponent();
                        alert.OpenComponent<MudText>(174);
                        alert.AddComponentParameter(175, "Typo", Typo.body2);
                        alert.AddComponentParameter(176, "Class", "mb-2");
                        alert.AddComponentParameter(177, "Style", "white-space: pre-line;");
                        alert.AddAttribute(178, "ChildContent", (RenderFragment)(text => text.AddContent(179, _repoError!.Detail)));
                        alert.CloseComponent();
                        // Only the ownership branch in RefreshStatusCore supplies a FixCommand, so
                        // the copyable command line appears only for that error.
                        if (_repoError!.FixCommand != null)
                        {
                            alert.OpenElement(180, "div");
                            alert.AddAttribute(181, "class", "repo-error-fix");
                            alert.OpenElement(182, "code");
                            alert.AddContent(183, _repoError.FixCommand);
                            alert.CloseElement();
                            alert.OpenComponent<MudTooltip>(185);
                            alert.AddComponentParameter(186, "Text", "Copy command");
                            alert.AddAttribute(187, "ChildContent", (RenderFragment)(tip =>
                            {
                                tip.OpenComponent<MudIconButton>(188);
                                tip.AddComponentParameter(189, "Icon", CopyIcon);
                                tip.AddComponentParameter(190, "Size", Size.Small);
                                tip.AddComponentParameter(191, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyRepoErrorFix));
                                tip.CloseComponent();
                            }));
                            alert.CloseComponent();
                            alert.CloseElement();
                        }
                        alert.OpenElement(192, "div");
                        alert.AddAttribute(193, "class", "repo-error-actions");
                        alert.OpenComponent<MudButton>(194);
                        alert.AddComponentParameter(195, "Size", Size.Small);
                        alert.AddComponentParameter(196, "Variant", Variant.Filled);
                        alert.AddComponentParameter(197, "Color", Color.Error);
                        alert.AddComponentParameter(198, "StartIcon", RefreshIcon);
                        // Retry and the header Refresh button are the two call sites here that
                        // pass force: true. They are the only way to get past the _erroredRepoPath
                        // memo for a repository that already failed.
                        alert.AddComponentParameter(199, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RefreshStatus(true)));
                        alert.AddAttribute(200, "ChildContent", (RenderFragment)(text => text.AddContent(201, "Retry")));
                        alert.CloseComponent();
                        alert.CloseElement();
                    }));
                    builder.CloseComponent();
                }

                // Driven by _hasRemote, which reads "origin" only. The "Add remote" link opens the
                // same dialog as the menu's Configure Remote item.
                if (!_hasRemote)
                {
                    builder.OpenComponent<MudAlert>(202);
                    builder.AddComponentParameter(203, "Severity", Severity.Info);
                    builder.AddComponentParameter(204, "Dense", true);
                    builder.AddComponentParameter(205, "Class", "mx-2 mt-2");
                    builder.AddAttribute(206, "ChildContent", (RenderFragment)(alert =>
                    {
                        alert.OpenComponent<MudText>(207);
                        alert.AddComponentParameter(208, "Typo", Typo.caption);
                        alert.AddAttribute(209, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddContent(210, "No remote configured. ");
                            text.OpenComponent<MudLink>(211);
                            text.AddComponentParameter(212, "Typo", Typo.caption);
                            text.AddComponentParameter(213, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenRemoteConfig));
                            text.AddAttribute(214, "ChildContent", (RenderFragment)(link => link.AddContent(215, "Add remote")));
                            text.CloseComponent();
                            text.AddContent(216, " to push/pull changes.");
                        }));
                        alert.CloseComponent();
                    }));
                    builder.CloseComponent();
                }

                // The typed commit message survives while the spinner replaces the commit box,
                // because it lives in _commitMessage and not in the text field.
                if (_isLoading)
                {
                    builder.OpenElement(217, "div");
                    builder.AddAttribute(218, "class", "loading-state");
                    builder.OpenComponent<MudProgressCircular>(219);
                    builder.AddComponentParameter(220, "Indeterminate", true);
                    builder.AddComponentParameter(221, "Size", Size.Small);
                    builder.CloseComponent();
                    builder.OpenComponent<MudText>(223);
                    builder.AddComponentParameter(224, "Typo", Typo.caption);
                    builder.AddComponentParameter(225, "Class", "ml-2");
                    builder.AddAttribute(226, "ChildContent", (RenderFragment)(text => text.AddContent(227, "Loading...")));
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                else
                {
                    // Section order is fixed: commit box, then change groups, then recent commits.
                    BuildCommitSection(builder);
                    BuildFileChanges(builder);
                    BuildRecentCommits(builder);
                }
            }
            builder.CloseElement();
            // The style block is appended after the root div on every render, with a sequence
            // number outside every other range.
            builder.AddMarkupContent(472, Styles);
        }

        /// <summary>
        /// Builds the header with three parts: the branch chip, the ahead/behind caption, and the
        /// action cluster (three icon buttons plus the overflow menu). It uses sequence numbers
        /// 45–163.
        /// </summary>
        private void BuildHeader(RenderTreeBuilder builder)
        {
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "git-header");
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "branch-info");
            builder.OpenComponent<MudChip<string>>(49);
            builder.AddComponentParameter(50, "Icon", BranchIcon);
            builder.AddComponentParameter(51, "Size", Size.Small);
            builder.AddComponentParameter(52, "Color", Color.Secondary);
            // A detached or unresolved branch leaves _currentBranch null, so the chip falls back
            // to the literal "HEAD".
            builder.AddAttribute(53, "ChildContent", (RenderFragment)(chip => chip.AddContent(54, _currentBranch ?? "HEAD")));
            builder.CloseComponent();
            // Rendered only when something differs from upstream; with ahead 0 and behind 3 it
            // shows just "3↓".
            if (_ahead > 0 || _behind > 0)
            {
                builder.OpenComponent<MudText>(55);
                builder.AddComponentParameter(56, "Typo", Typo.caption);
                builder.AddComponentParameter(57, "Color", Color.Secondary);
                builder.AddComponentParameter(58, "Class", "sync-status");
                builder.AddAttribute(59, "ChildContent", (RenderFragment)(text =>
                {
                    if (_ahead > 0)
                    {
                        text.OpenElement(60, "span");
                        text.AddContent(61, _ahead);
                        text.AddMarkupContent(62, "↑");
                        text.CloseElement();
                    }
                    if (_behind > 0)
                    {
                        text.OpenElement(63, "span");
                        text.AddContent(64, _behind);
                        text.AddMarkupContent(65, "↓");
                        text.CloseElement();
                    }
                }));
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "header-actions");
            builder.OpenComponent<MudTooltip>(69);
            builder.AddComponentParameter(70, "Text", "Refresh");
            builder.AddAttribute(71, "ChildContent", (RenderFragment)(tip =>
            {
                tip.OpenComponent<MudIconButton>(72);
                tip.AddComponentParameter(73, "Icon", RefreshIcon);
                tip.AddComponentParameter(74, "Size", Size.Small);
                // The manual Refresh forces a refresh, which clears a remembered error before
                // retrying.
                tip.AddComponentParameter(75, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RefreshStatus(true)));
                tip.AddComponentParameter(76, "Disabled", _isLoading);
                tip.CloseComponent();
            }));
            builder.CloseComponent();
            builder.OpenComponent<MudTooltip>(78);
            builder.AddComponentParameter(79, "Text", "Fetch");
            builder.AddAttribute(80, "ChildContent", (RenderFragment)(tip =>
            {
                tip.OpenComponent<MudIconButton>(81);
                tip.AddComponentParameter(82, "Icon", FetchIcon);
                tip.AddComponentParameter(83, "Size", Size.Small);
                tip.AddComponentParameter(84, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, FetchChanges));
                // All four network actions share this gate: disabled while loading or when no
                // "origin" URL is known. Configure Remote is never disabled, since it is how a
                // missing remote gets added.
                tip.AddComponentParameter(85, "Disabled", _isLoading || !_hasRemote);
                tip.CloseComponent();
            }));
            builder.CloseComponent();
            builder.OpenComponent<MudTooltip>(87);
            builder.AddComponentParameter(88, "Text", "Sync with Remote");
            builder.AddAttribute(89, "ChildContent", (RenderFragment)(tip =>
            {
                tip.OpenComponent<MudIconButton>(90);
                tip.AddComponentParameter(91, "Icon", SyncIcon);
                tip.AddComponentParameter(92, "Size", Size.Small);
                tip.AddComponentParameter(93, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SyncChanges));
                tip.AddComponentParameter(94, "Disabled", _isLoading || !_hasRemote);
                tip.CloseComponent();
            }));
            builder.CloseComponent();
            builder.OpenComponent<MudMenu>(96);
            builder.AddComponentParameter(97, "Icon", MenuIcon);
            builder.AddComponentParameter(98, "Size", Size.Small);
            builder.AddComponentParameter(99, "AnchorOrigin", Origin.BottomRight);
            builder.AddComponentParameter(100, "TransformOrigin", Origin.TopRight);
            builder.AddAttribute(101, "ChildContent", (RenderFragment)(menu =>
            {
                menu.OpenComponent<MudMenuItem>(102);
                menu.AddComponentParameter(103, "Icon", PullIcon);
                menu.AddComponentParameter(104, "Disabled", _isLoading || !_hasRemote);
                menu.AddComponentParameter(105, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PullChanges));
                menu.AddAttribute(106, "ChildContent", (RenderFragment)(item => item.AddContent(107, "Pull")));
                menu.CloseComponent();

                menu.OpenComponent<MudMenuItem>(109);
                menu.AddComponentParameter(110, "Icon", PushIcon);
                menu.AddComponentParameter(111, "Disabled", _isLoading || !_hasRemote);
                menu.AddComponentParameter(112, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PushChanges));
                menu.AddAttribute(113, "ChildContent", (RenderFragment)(item => item.AddContent(114, "Push")));
                menu.CloseComponent();

                menu.OpenComponent<MudDivider>(116);
                menu.CloseComponent();

                menu.OpenComponent<MudMenuItem>(118);
                menu.AddComponentParameter(119, "Icon", RemoteIcon);
                menu.AddComponentParameter(120, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenRemoteConfig));
                menu.AddAttribute(121, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudText>(122);
                    // Tinted as a warning while no remote is configured, to point the user at the
                    // fix.
                    item.AddComponentParameter(123, "Color", _hasRemote ? Color.Default : Color.Warning);
                    item.AddAttribute(124, "ChildContent", (RenderFragment)(text => text.AddContent(125, "Configure Remote")));
                    item.CloseComponent();
                }));
                menu.CloseComponent();

                menu.OpenComponent<MudDivider>(127);
                menu.CloseComponent();

                menu.OpenComponent<MudMenuItem>(129);
                menu.AddComponentParameter(130, "Icon", InfoIcon);
                // This item has no OnClick; it only displays the git config hint for setting a
                // commit identity.
                menu.AddAttribute(131, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenElement(132, "div");
                    item.OpenComponent<MudText>(133);
                    item.AddComponentParameter(134, "Typo", Typo.body2);
                    item.AddAttribute(135, "ChildContent", (RenderFragment)(text => text.AddContent(136, "Git Identity")));
                    item.CloseComponent();
                    item.OpenComponent<MudText>(138);
                    item.AddComponentParameter(139, "Typo", Typo.caption);
                    item.AddComponentParameter(140, "Color", Color.Secondary);
                    item.AddComponentParameter(141, "Style", "font-family: monospace; font-size: 0.7rem;");
                    item.AddAttribute(142, "ChildContent", (RenderFragment)(text => text.AddContent(143, "git config --global user.name \"Name\"")));
                    item.CloseComponent();
                    item.CloseElement();
                }));
                menu.CloseComponent();

                menu.OpenComponent<MudDivider>(145);
                menu.CloseComponent();

                menu.OpenComponent<MudMenuItem>(147);
                menu.AddComponentParameter(148, "Icon", DiscardAllIcon);
                // Disabled when all three lists are empty. DiscardAllChanges also re-checks the
                // total and returns on zero.
                menu.AddComponentParameter(149, "Disabled", !HasAnyChanges);
                menu.AddComponentParameter(150, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DiscardAllChanges));
                menu.AddAttribute(151, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudText>(152);
                    item.AddComponentParameter(153, "Color", Color.Error);
                    item.AddAttribute(154, "ChildContent", (RenderFragment)(text => text.AddContent(155, "Discard All Changes")));
                    item.CloseComponent();
                }));
                menu.CloseComponent();

                menu.OpenComponent<MudDivider>(157);
                menu.CloseComponent();

                menu.OpenComponent<MudMenuItem>(159);
                menu.AddComponentParameter(160, "Icon", CloseRepoIcon);
                menu.AddComponentParameter(161, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseRepository));
                menu.AddAttribute(162, "ChildContent", (RenderFragment)(item => item.AddContent(163, "Close Repository")));
                menu.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Builds the commit message box and the split button. The main button and the dropdown
        /// share the CanCommit gate: a non-blank message plus at least one staged or unstaged file.
        /// Untracked files alone leave both disabled until they are staged.
        /// </summary>
        private void BuildCommitSection(RenderTreeBuilder builder)
        {
            builder.OpenElement(228, "div");
            builder.AddAttribute(229, "class", "commit-section");
            builder.OpenComponent<MudTextField<string>>(230);
            builder.AddComponentParameter(231, "Placeholder", "Commit message...");
            builder.AddComponentParameter(232, "Variant", Variant.Outlined);
            builder.AddComponentParameter(233, "Lines", 3);
            builder.AddComponentParameter(234, "Margin", Margin.Dense);
            builder.AddComponentParameter(235, "Immediate", true);
            builder.AddComponentParameter(236, "Class", "commit-message");
            builder.AddComponentParameter(237, "Value", _commitMessage);
            // The lambda only assigns the field. Because the callback targets this component,
            // Blazor re-renders afterwards and CanCommit and the button labels update.
            builder.AddComponentParameter(238, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _commitMessage = value));
            builder.CloseComponent();

            builder.OpenElement(240, "div");
            builder.AddAttribute(241, "class", "commit-actions");
            builder.OpenComponent<MudButtonGroup>(242);
            builder.AddComponentParameter(243, "Variant", Variant.Filled);
            builder.AddComponentParameter(244, "Color", Color.Primary);
            builder.AddComponentParameter(245, "Size", Size.Small);
            builder.AddComponentParameter(246, "Style", "height: 30px; width: 100%;");
            builder.AddAttribute(247, "ChildContent", (RenderFragment)(group =>
            {
                group.OpenComponent<MudButton>(248);
                group.AddComponentParameter(249, "StartIcon", CheckIcon);
                group.AddComponentParameter(250, "Disabled", !CanCommit);
                group.AddComponentParameter(251, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Commit));
                group.AddComponentParameter(252, "Style", "height: 30px; flex: 1;");
                // The label reflects what Commit will actually do: "Commit" for the index only,
                // "Commit All" when nothing is staged and the unstaged files will be staged first.
                group.AddAttribute(253, "ChildContent", (RenderFragment)(text => text.AddContent(254, HasStagedChanges ? "Commit" : "Commit All")));
                group.CloseComponent();

                group.OpenComponent<MudMenu>(256);
                group.AddComponentParameter(257, "Icon", DropDownIcon);
                group.AddComponentParameter(258, "Size", Size.Small);
                group.AddComponentParameter(259, "Disabled", !CanCommit);
                group.AddComponentParameter(260, "AnchorOrigin", Origin.BottomRight);
                group.AddComponentParameter(261, "TransformOrigin", Origin.TopRight);
                group.AddComponentParameter(262, "PopoverClass", "compact-menu");
                group.AddComponentParameter(263, "Style", "height: 30px; min-height: 30px;");
                group.AddAttribute(264, "ChildContent", (RenderFragment)(menu =>
                {
                    menu.OpenComponent<MudMenuItem>(265);
                    menu.AddComponentParameter(266, "Icon", CheckIcon);
                    // This uses the same handler as the main button. Its bool result is ignored
                    // here; only CommitAndPush reads it.
                    menu.AddComponentParameter(267, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Commit));
                    menu.AddAttribute(268, "ChildContent", (RenderFragment)(item => item.AddContent(269, HasStagedChanges ? "Commit" : "Commit All")));
                    menu.CloseComponent();

                    menu.OpenComponent<MudMenuItem>(271);
                    menu.AddComponentParameter(272, "Icon", CommitPushIcon);
                    menu.AddComponentParameter(273, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CommitAndPush));
                    menu.AddAttribute(274, "ChildContent", (RenderFragment)(item => item.AddContent(275, HasStagedChanges ? "Commit & Push" : "Commit All & Push")));
                    menu.CloseComponent();
                }));
                group.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Builds up to three groups (staged, unstaged, untracked), each only when its list is
        /// non-empty, plus an empty state when all three are empty. Clicking a row opens its diff.
        /// Each row's action span stops click propagation, so its buttons do not also open the
        /// diff.
        /// </summary>
        private void BuildFileChanges(RenderTreeBuilder builder)
        {
            builder.OpenElement(276, "div");
            builder.AddAttribute(277, "class", "file-changes");

            if (_stagedFiles.Count > 0)
            {
                builder.OpenElement(278, "div");
                builder.AddAttribute(279, "class", "changes-group");
                builder.OpenElement(280, "div");
                builder.AddAttribute(281, "class", "group-header");
                builder.OpenComponent<MudText>(282);
                builder.AddComponentParameter(283, "Typo", Typo.body2);
                builder.AddAttribute(284, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(285, "Staged Changes (");
                    text.AddContent(286, _stagedFiles.Count);
                    text.AddContent(287, ")");
                }));
                builder.CloseComponent();
                builder.OpenComponent<MudIconButton>(289);
                builder.AddComponentParameter(290, "Icon", RemoveIcon);
                builder.AddComponentParameter(291, "Size", Size.Small);
                builder.AddComponentParameter(292, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, UnstageAll));
                builder.AddComponentParameter(293, "Class", "group-action");
                builder.CloseComponent();
                builder.CloseElement();
                builder.OpenElement(295, "div");
                builder.AddAttribute(296, "class", "file-list");
                foreach (var file in _stagedFiles)
                {
                    builder.OpenElement(297, "div");
                    builder.AddAttribute(298, "class", "file-row");
                    // The lambda captures the foreach variable. C# gives each iteration its own
                    // variable, so each row opens and stages its own file.
                    builder.AddAttribute(299, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDiff(file)));
                    builder.AddAttribute(300, "title", file.RelativePath);
                    builder.OpenComponent<MudChip<string>>(301);
                    builder.AddComponentParameter(302, "Size", Size.Small);
                    builder.AddComponentParameter(303, "Class", GetStatusClass(file.State));
                    builder.AddAttribute(304, "ChildContent", (RenderFragment)(chip => chip.AddContent(305, GetStatusChar(file.State))));
                    builder.CloseComponent();
                    builder.OpenElement(307, "span");
                    builder.AddAttribute(308, "class", "file-path");
                    builder.AddContent(309, file.RelativePath);
                    builder.CloseElement();
                    builder.OpenElement(311, "span");
                    builder.AddAttribute(312, "class", "file-actions");
                    // Without stopping propagation, a click on stage or unstage would bubble to
                    // the row's onclick and open the diff as well.
                    builder.AddEventStopPropagationAttribute(313, "onclick", true);
                    builder.OpenComponent<MudIconButton>(314);
                    builder.AddComponentParameter(315, "Icon", RemoveIcon);
                    builder.AddComponentParameter(316, "Size", Size.Small);
                    builder.AddComponentParameter(317, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UnstageFile(file)));
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            // The header count uses the raw list while the loop below filters out Untracked.
            // RefreshStatusCore already keeps Untracked out of _unstagedFiles, so the two numbers
            // agree.
            if (_unstagedFiles.Count > 0)
            {
                builder.OpenElement(318, "div");
                builder.AddAttribute(319, "class", "changes-group");
                builder.OpenElement(320, "div");
                builder.AddAttribute(321, "class", "group-header");
                builder.OpenComponent<MudText>(322);
                builder.AddComponentParameter(323, "Typo", Typo.body2);
                builder.AddAttribute(324, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(325, "Changes (");
                    text.AddContent(326, _unstagedFiles.Count);
                    text.AddContent(327, ")");
                }));
                builder.CloseComponent();
                builder.OpenElement(329, "div");
                builder.AddAttribute(330, "class", "group-actions");
                builder.OpenComponent<MudTooltip>(331);
                builder.AddComponentParameter(332, "Text", "Discard all changes");
                builder.AddAttribute(333, "ChildContent", (RenderFragment)(tip =>
                {
                    tip.OpenComponent<MudIconButton>(334);
                    tip.AddComponentParameter(335, "Icon", UndoIcon);
                    tip.AddComponentParameter(336, "Size", Size.Small);
                    // This group button calls the same DiscardAllChanges as the menu. That handler
                    // hard-resets the whole repository, including staged and untracked files, not
                    // just the files in this group.
                    tip.AddComponentParameter(337, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DiscardAllChanges));
                    tip.AddComponentParameter(338, "Class", "group-action");
                    tip.CloseComponent();
                }));
                builder.CloseComponent();
                builder.OpenComponent<MudIconButton>(340);
                builder.AddComponentParameter(341, "Icon", AddIcon);
                builder.AddComponentParameter(342, "Size", Size.Small);
                builder.AddComponentParameter(343, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StageAllChanges));
                builder.AddComponentParameter(344, "Class", "group-action");
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(346, "div");
                builder.AddAttribute(347, "class", "file-list");
                // The filter repeats the Untracked exclusion already applied when the list was
                // built, so it has no effect on the current data.
                foreach (var file in _unstagedFiles.Where(f => f.State != GitFileState.Untracked))
                {
                    builder.OpenElement(348, "div");
                    builder.AddAttribute(349, "class", "file-row");
                    builder.AddAttribute(350, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDiff(file)));
                    builder.AddAttribute(351, "title", file.RelativePath);
                    builder.OpenComponent<MudChip<string>>(352);
                    builder.AddComponentParameter(353, "Size", Size.Small);
                    builder.AddComponentParameter(354, "Class", GetStatusClass(file.State));
                    builder.AddAttribute(355, "ChildContent", (RenderFragment)(chip => chip.AddContent(356, GetStatusChar(file.State))));
                    builder.CloseComponent();
                    builder.OpenElement(358, "span");
                    builder.AddAttribute(359, "class", "file-path");
                    builder.AddContent(360, file.RelativePath);
                    builder.CloseElement();
                    builder.OpenElement(362, "span");
                    builder.AddAttribute(363, "class", "file-actions");
                    builder.AddEventStopPropagationAttribute(364, "onclick", true);
                    builder.OpenComponent<MudIconButton>(365);
                    builder.AddComponentParameter(366, "Icon", AddIcon);
                    builder.AddComponentParameter(367, "Size", Size.Small);
                    builder.AddComponentParameter(368, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StageFile(file)));
                    builder.CloseComponent();
                    builder.OpenComponent<MudIconButton>(370);
                    builder.AddComponentParameter(371, "Icon", UndoIcon);
                    builder.AddComponentParameter(372, "Size", Size.Small);
                    // Only modified, deleted and conflicted rows get a per-file discard. Untracked
                    // rows below offer staging only.
                    builder.AddComponentParameter(373, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DiscardChanges(file)));
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            // Untracked rows use a fixed "U" chip and the status-untracked class instead of the
            // GetStatusChar/GetStatusClass lookups; their only action is staging.
            if (_untrackedFiles.Count > 0)
            {
                builder.OpenElement(374, "div");
                builder.AddAttribute(375, "class", "changes-group");
                builder.OpenElement(376, "div");
                builder.AddAttribute(377, "class", "group-header");
                builder.OpenComponent<MudText>(378);
                builder.AddComponentParameter(379, "Typo", Typo.body2);
                builder.AddAttribute(380, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(381, "Untracked Files (");
                    text.AddContent(382, _untrackedFiles.Count);
                    text.AddContent(383, ")");
                }));
                builder.CloseComponent();
                builder.OpenComponent<MudIconButton>(385);
                builder.AddComponentParameter(386, "Icon", AddIcon);
                builder.AddComponentParameter(387, "Size", Size.Small);
                builder.AddComponentParameter(388, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StageAllUntracked));
                builder.AddComponentParameter(389, "Class", "group-action");
                builder.CloseComponent();
                builder.CloseElement();
                builder.OpenElement(391, "div");
                builder.AddAttribute(392, "class", "file-list");
                foreach (var file in _untrackedFiles)
                {
                    builder.OpenElement(393, "div");
                    builder.AddAttribute(394, "class", "file-row");
                    // An untracked file's IsStaged flag sets ShowStaged in OpenDiff, which routes
                    // the diff to the working tree or the index.
                    builder.AddAttribute(395, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDiff(file)));
                    builder.AddAttribute(396, "title", file.RelativePath);
                    builder.OpenComponent<MudChip<string>>(397);
                    builder.AddComponentParameter(398, "Size", Size.Small);
                    builder.AddComponentParameter(399, "Class", "status-untracked");
                    builder.AddAttribute(400, "ChildContent", (RenderFragment)(chip => chip.AddContent(401, "U")));
                    builder.CloseComponent();
                    builder.OpenElement(403, "span");
                    builder.AddAttribute(404, "class", "file-path");
                    builder.AddContent(405, file.RelativePath);
                    builder.CloseElement();
                    builder.OpenElement(407, "span");
                    builder.AddAttribute(408, "class", "file-actions");
                    builder.AddEventStopPropagationAttribute(409, "onclick", true);
                    builder.OpenComponent<MudIconButton>(410);
                    builder.AddComponentParameter(411, "Icon", AddIcon);
                    builder.AddComponentParameter(412, "Size", Size.Small);
                    builder.AddComponentParameter(413, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StageFile(file)));
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            // Shown only when every list is empty, which includes the state right after a failed
            // refresh.
            if (_stagedFiles.Count == 0 && _unstagedFiles.Count == 0 && _untrackedFiles.Count == 0)
            {
                builder.OpenElement(414, "div");
                builder.AddAttribute(415, "class", "no-changes");
                builder.OpenComponent<MudIcon>(416);
                builder.AddComponentParameter(417, "Icon", NoChangesIcon);
                builder.AddComponentParameter(418, "Color", Color.Success);
                builder.CloseComponent();
                builder.OpenComponent<MudText>(420);
                builder.AddComponentParameter(421, "Typo", Typo.body2);
                builder.AddComponentParameter(422, "Color", Color.Secondary);
                builder.AddComponentParameter(423, "Class", "mt-2");
                builder.AddAttribute(424, "ChildContent", (RenderFragment)(text => text.AddContent(425, "No changes to commit")));
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Builds the collapsible Recent Commits list. The header flips _showRecentCommits, and the
        /// list body is emitted only while it is true. Each row is tagged as unpushed when its full
        /// SHA is in _unpushedShas.
        /// </summary>
        private void BuildRecentCommits(RenderTreeBuilder builder)
        {
            builder.OpenElement(426, "div");
            builder.AddAttribute(427, "class", "recent-commits");
            builder.OpenElement(428, "div");
            builder.AddAttribute(429, "class", "commits-header");
            // The inline toggle needs no StateHasChanged: the EventCallback targets this
            // component, so Blazor re-renders after it runs.
            builder.AddAttribute(430, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showRecentCommits = !_showRecentCommits; }));
            builder.OpenComponent<MudIcon>(431);
            builder.AddComponentParameter(432, "Icon", _showRecentCommits ? ExpandedIcon : CollapsedIcon);
            builder.AddComponentParameter(433, "Size", Size.Small);
            builder.CloseComponent();
            builder.OpenComponent<MudText>(435);
            builder.AddComponentParameter(436, "Typo", Typo.body2);
            builder.AddAttribute(437, "ChildContent", (RenderFragment)(text => text.AddContent(438, "Recent Commits")));
            builder.CloseComponent();
            builder.CloseElement();

            if (_showRecentCommits)
            {
                builder.OpenElement(439, "div");
                builder.AddAttribute(440, "class", "commits-list");
                if (_recentCommits.Count == 0)
                {
                    builder.OpenComponent<MudText>(441);
                    builder.AddComponentParameter(442, "Typo", Typo.caption);
                    builder.AddComponentParameter(443, "Color", Color.Secondary);
                    builder.AddComponentParameter(444, "Class", "pa-2");
                    builder.AddAttribute(445, "ChildContent", (RenderFragment)(text => text.AddContent(446, "No commits yet")));
                    builder.CloseComponent();
                }
                else
                {
                    foreach (var commit in _recentCommits)
                    {
                        // Each row checks the set; a commit that was pushed drops out of the set
                        // on the next refresh and loses its highlight.
                        var isUnpushed = _unpushedShas.Contains(commit.FullSha);
                        builder.OpenElement(447, "div");
                        // The class is "commit-row" plus "commit-unpushed" when the row's SHA is
                        // in the set; the CSS for that class adds the warning border and tint.
                        builder.AddAttribute(448, "class", "commit-row " + (isUnpushed ? "commit-unpushed" : ""));
                        builder.AddAttribute(449, "title", commit.Message);
                        builder.OpenComponent<MudText>(450);
                        builder.AddComponentParameter(451, "Typo", Typo.caption);
                        builder.AddComponentParameter(452, "Class", "commit-sha");
                        builder.AddAttribute(453, "ChildContent", (RenderFragment)(text => text.AddContent(454, commit.ShortSha)));
                        builder.CloseComponent();
                        builder.OpenComponent<MudText>(456);
                        builder.AddComponentParameter(457, "Typo", Typo.caption);
                        builder.AddComponentParameter(458, "Class", "commit-message-text");
                        builder.AddAttribute(459, "ChildContent", (RenderFragment)(text => text.AddContent(460, commit.Message)));
                        builder.CloseComponent();
                        if (isUnpushed)
                        {
                            builder.OpenComponent<MudIcon>(461);
                            builder.AddComponentParameter(462, "Icon", UnpushedIcon);
                            builder.AddComponentParameter(463, "Size", Size.Small);
                            builder.AddComponentParameter(464, "Class", "commit-unpushed-icon");
                            builder.CloseComponent();
                        }
                        builder.OpenComponent<MudText>(465);
                        builder.AddComponentParameter(466, "Typo", Typo.caption);
                        builder.AddComponentParameter(467, "Color", Color.Secondary);
                        builder.AddComponentParameter(468, "Class", "commit-time");
                        // The relative time is computed at render time, so "5m ago" only advances
                        // when something else causes a re-render.
                        builder.AddAttribute(469, "ChildContent", (RenderFragment)(text => text.AddContent(470, GetRelativeTime(commit.When))));
                        builder.CloseComponent();
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Subscribes to both events before the first repository resolution so no change is missed.
        /// Dispose removes exactly these two handlers; a new subscription here needs a matching
        /// removal there, or the services keep the disposed component reachable.
        /// </summary>
        protected override void OnInitialized()
        {
            SessionService.SessionChanged += OnSessionChanged;
            GitService.RepositoryChanged += OnRepositoryChanged;
            UpdateRepoInfo();
        }

        /// <summary>
        /// The session event may arrive outside the renderer's context, so the re-render is queued
        /// through InvokeAsync instead of calling StateHasChanged directly.
        /// </summary>
        private void OnSessionChanged()
        {
            UpdateRepoInfo();
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Points the panel at the repository the UI state resolves (active model, project folder,
        /// manual pick); a different repository gets a status refresh.
        /// </summary>
        private void UpdateRepoInfo()
        {
            // Resolution of which repository applies (active model, project, manual pick) lives in
            // UIState, not in the panel.
            var repoPath = UIState.GetGitRepoPath(ProjectService);
            // Returns when the path is unchanged, so switching between two models in the same
            // repository does not query Git again.
            if (repoPath == _repoPath) return;
            _repoPath = repoPath;
            // The refresh is queued on the dispatcher and not awaited, and it is not forced. A
            // path that failed earlier is re-attempted only if the memo names a different path.
            // Example: repository A errors, the user moves to B (memo still A, so B refreshes),
            // then returns to A, and A is skipped until Retry.
            _ = InvokeAsync(() => RefreshStatus());
        }

        /// <summary>
        /// The event can come from operations run elsewhere in the app. The whole body goes through
        /// InvokeAsync so field access and the refresh flags stay on the component's dispatcher.
        /// </summary>
        private void OnRepositoryChanged()
        {
            // The active repo changed (push/pull/commit/fetch from anywhere)
            // — refresh the status badges, ahead/behind counts and change lists so they never go stale.
            InvokeAsync(async () =>
            {
                // If the path changed, UpdateRepoInfo has already queued a refresh. The awaited
                // call below then either runs first or finds one running and only sets
                // _refreshQueued, so the two requests merge instead of running twice.
                UpdateRepoInfo();
                await RefreshStatus();
            });
        }

        /// <summary>
        /// The flag is sticky across merged requests: a forced request that arrives during a
        /// non-forced run is honoured by the queued rerun, because RefreshStatusCore reads and
        /// clears it at the start of each pass.
        /// </summary>
        private bool _forcePending;
        /// <summary>
        /// True while the do/while loop below is active; it is the gate that turns overlapping
        /// calls into a single queued rerun.
        /// </summary>
        private bool _refreshRunning;
        /// <summary>
        /// Set by any call that arrives while a run is active. The loop tests it after each pass.
        /// </summary>
        private bool _refreshQueued;

        /// <summary>
        /// Requests a status refresh. Concurrent requests are merged: if one is already running, a queued
        /// flag makes it re-run once afterwards (in case the trigger arrived mid-run) instead of racing two
        /// refreshes against the same _stagedFiles/_unstagedFiles lists. A forced refresh (open/toggle a repo,
        /// manual refresh) clears the error memo on its run; watcher-triggered refreshes stay merged so a
        /// retry storm against a broken repo can't happen.
        /// </summary>
        private async Task RefreshStatus(bool force = false)
        {
            // Recorded before the running check, so even a force request that is only queued still
            // clears the error memo on its pass.
            if (force)
            {
                _forcePending = true;
            }

            // Every caller reaches this on the component's dispatcher (event handlers or
            // InvokeAsync), so these plain bool flags are read and written without locks. Callers
            // that arrive mid-run return at once, before the queued pass has happened.
            if (_refreshRunning)
            {
                _refreshQueued = true;
                return;
            }

            _refreshRunning = true;
            try
            {
                do
                {
                    // The flag is reset before each pass, so any number of requests during that
                    // pass cause exactly one more pass. Three Stage clicks during one run produce
                    // a single rerun, not three.
                    _refreshQueued = false;
                    await RefreshStatusCore();
                }
                while (_refreshQueued);
            }
            finally
            {
                // Reopens the gate even if a pass throws; otherwise every later refresh would only
                // set _refreshQueued and never run.
                _refreshRunning = false;
            }
        }

        private async Task RefreshStatusCore()
        {
            // The path is snapshotted once: all Git calls in this pass use the same repository,
            // and the snapshot is compared with the field after the await to discard results if
            // the user switched away.
            var repoPath = _repoPath;
            if (repoPath == null) return;

            // The pending force flag is consumed here, so it applies to this pass only.
            var force = _forcePending;
            _forcePending = false;
            if (force)
            {
                _erroredRepoPath = null;
                _repoError = null;
            }
            else if (repoPath == _erroredRepoPath)
            {
                // Already known-broken — don't re-attempt (and re-log) on every watcher/session wake-up.
                // A forced refresh (manual refresh, Retry) still retries.
                return;
            }

            // Renders the spinner before the background work starts; the finally block below
            // always clears it again.
            _isLoading = true;
            StateHasChanged();

            try
            {
                // The results go into locals while the work runs in the background. The fields
                // change only after the await, on the dispatcher, and only if the repository is
                // still current.
                string? currentBranch = null;
                string? remoteUrl = null;
                var ahead = 0; var behind = 0;
                var status = new List<GitFileStatus>();
                var commits = new List<GitCommitInfo>();
                var unpushed = new HashSet<string>();

                // Everything below is libgit2 P/Invoke — each call is synchronous and can block for
                // hundreds of ms on a big repo, so it runs off the UI thread; the derived lists are computed
                // after the await.
                await Task.Run(() =>
                {
                    // A missing branch object yields null, which the header shows as "HEAD".
                    currentBranch = GitService.GetCurrentBranch(repoPath)?.FriendlyName;
                    // Only the "origin" remote is read. Its absence leaves remoteUrl null and
                    // disables all network actions.
                    remoteUrl = GitService.GetRemoteUrl(repoPath, "origin");
                    (ahead, behind) = GitService.GetAheadBehind(repoPath);
                    status = GitService.GetStatus(repoPath).ToList();
                    // The count here sets the length of the Recent Commits list.
                    commits = GitService.GetRecentCommits(repoPath, 50).ToList();
                    unpushed = GitService.GetUnpushedCommitShas(repoPath).ToHashSet();
                });

                // The user may have switched repos while the (possibly slow) refresh was in flight —
                // only commit the results if this repo is still the current one.
                if (repoPath != _repoPath) return;

                _currentBranch = currentBranch;
                _remoteUrl = remoteUrl;
                _ahead = ahead;
                _behind = behind;

                // The staged and unstaged filters are independent, so a partly staged file
                // (IsStaged and IsUnstaged both true) appears in both the Staged and the Changes
                // groups. Untracked entries go only to their own group.
                _stagedFiles = status.Where(f => f.IsStaged).ToList();
                _unstagedFiles = status.Where(f => f.IsUnstaged && f.State != GitFileState.Untracked).ToList();
                _untrackedFiles = status.Where(f => f.State == GitFileState.Untracked).ToList();

                _recentCommits = commits;
                _unpushedShas = unpushed;

                // A successful pass clears both error fields, so the alert disappears even after a
                // refresh that was not forced.
                _repoError = null;
                _erroredRepoPath = null;
            }
            catch (Exception ex)
            {
                // The full exception text goes to the debug log; the user sees the friendlier
                // RepoAccessError built below.
                DebugLogService.LogError("GitPanel", $"Status refresh failed: {ex.Message}", ex.ToString());
                // The lists are emptied so stage, discard and commit cannot act on entries from
                // before the failure. Branch, remote and ahead/behind keep their last values.
                _stagedFiles = new List<GitFileStatus>();
                _unstagedFiles = new List<GitFileStatus>();
                _untrackedFiles = new List<GitFileStatus>();
                _recentCommits = new List<GitCommitInfo>();
                // Remembering the failed path makes later non-forced refreshes for it return
                // before touching Git. An ownership exception gets a specific explanation plus a
                // safe.directory command built from its RepoPath; any other exception shows its
                // raw message with no fix command.
                _erroredRepoPath = repoPath;
                _repoError = ex is GitRepositoryOwnershipException own
                    ? new RepoAccessError(
                        "Git blocked this repository",
                        $"Git won't open '{own.RepoPath}' because the folder is owned by a different Windows user account — the same permissions issue that makes you run your editor as administrator. This is Git's \"dubious ownership\" protection (common on folders created by an elevated account, copied from another user, or on a network drive).\n\nFix it by marking the folder as safe (then click Retry), or open the app with the same account/elevation you use for that folder:",
                        $"git config --global --add safe.directory \"{own.RepoPath}\"")
                    : new RepoAccessError("Couldn't read this repository", ex.Message, null);
            }
            finally
            {
                // Clears the spinner whether the pass succeeded, failed or returned early after
                // the repository switched.
                _isLoading = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Writes the fix command to the clipboard through the browser clipboard API over JS
        /// interop. It returns silently when there is no command, and a failed write is only
        /// logged.
        /// </summary>
        private async Task CopyRepoErrorFix()
        {
            var cmd = _repoError?.FixCommand;
            if (cmd == null) return;
            try
            {
                await JS.InvokeVoidAsync("navigator.clipboard.writeText", cmd);
                Notifications.Add("Command copied to clipboard", Severity.Success);
            }
            catch (Exception ex)
            {
                DebugLogService.LogError("GitPanel", $"Clipboard copy failed: {ex.Message}", ex.ToString());
            }
        }

        /// <summary>
        /// Creates a repository for the active model and points the panel at it. The target is the
        /// model's folder when FilePath is a directory, otherwise the file's parent directory.
        /// </summary>
        private async Task InitRepo()
        {
            // Init whatever the live model is bound to: FilePath is either a model file or a saved-folder directory.
            var modelPath = SessionService.ActiveModel?.FilePath;
            if (string.IsNullOrEmpty(modelPath)) return;

            // If the model is a folder-source (save folder), init at that folder; otherwise at the file's directory.
            var targetDir = Directory.Exists(modelPath) ? modelPath : Path.GetDirectoryName(modelPath);
            // For a file path such as D:\work\plant.json the target is D:\work; a folder path is
            // used as is. An empty result, for example a bare file name with no directory part,
            // aborts.
            if (string.IsNullOrEmpty(targetDir)) return;

            try
            {
                // InitRepo runs synchronously on the dispatcher. _repoPath is then set directly
                // rather than through UIState, so whether the panel stays on this folder after the
                // next session event depends on what UIState.GetGitRepoPath resolves.
                GitService.InitRepo(targetDir!);
                _repoPath = targetDir;
                // A non-forced refresh; the brand-new path cannot be in the error memo unless it
                // failed before.
                await RefreshStatus();
                Notifications.Add("Git repository initialized", Severity.Success);
            }
            catch (Exception ex)
            {
                DebugLogService.LogError("GitPanel", $"Init repository failed: {ex.Message}", ex.ToString());
                Notifications.Add($"Failed to initialize repository: {ex.Message}", Severity.Error);
            }
        }

        // Close whatever repository the git panel is currently on (the live git path)
        private async Task CloseRepository()
        {
            // Asks for confirmation and shows the current path in the prompt.
            var result = await DialogService.ShowMessageBoxAsync(
                "Close Repository",
                $"Close '{_repoPath}'?",
                yesText: "Close", cancelText: "Cancel");
            // The message box yields true only for "Close"; Cancel or dismissing the box gives
            // false or null, and both leave the repository open.
            if (result != true) return;

            // An explicitly opened standalone repo → drop it so the panel goes back to "none" and stays there across refresh.
            UIState.ManualGitRepoPath = null;
            // The manual pick is cleared before notifying, so any re-resolution the notification
            // triggers no longer sees the folder the user just closed.
            _repoPath = null;
            SessionService.NotifySessionChanged();
        }

        /// <summary>
        /// Fetches from the remote using freshly resolved credentials, then refreshes so the
        /// ahead/behind counts include the new remote refs. There is no auth preflight here.
        /// </summary>
        private async Task FetchChanges()
        {
            if (_repoPath == null) return;

            _isLoading = true;
            StateHasChanged();

            try
            {
                // An absent remote URL becomes an empty string for the resolver; the Fetch button
                // is disabled in that state anyway.
                var credentials = CredentialsResolver.Resolve(_remoteUrl ?? "", ProjectService.ActiveProject?.Id);
                // If another refresh is already running, the following await returns at once after
                // only queuing a rerun, so "Fetch complete" can appear before the counts update.
                // RefreshStatusCore's own finally also clears _isLoading early.
                await GitService.FetchAsync(_repoPath!, credentials);
                await RefreshStatus();
                Notifications.Add("Fetch complete", Severity.Success);
            }
            catch (Exception ex)
            {
                DebugLogService.LogError("GitPanel", $"Fetch failed: {ex.Message}", ex.ToString());
                Notifications.Add($"Fetch failed: {ex.Message}", Severity.Error);
            }
            finally
            {
                _isLoading = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// A pull/sync reloads the repo's models from disk via ReloadActiveProjectAsync, which silently
        /// discards unsaved edits. Guard against that: report any dirty open model so the caller can stop
        /// before the reload. Returns true if edits are pending.
        /// </summary>
        private bool HasUnsavedModelEdits(out string names)
        {
            // Collects the display names of open models with IsDirty set. Two dirty models "A" and
            // "B" give "A, B" and true; none gives an empty string and false.
            var dirty = SessionService.OpenModels.Where(m => m.IsDirty).Select(m => m.DisplayName).ToList();
            names = string.Join(", ", dirty);
            return dirty.Count > 0;
        }

        /// <summary>
        /// After a working-tree change (pull/sync/discard), reload the open models from disk so the editor
        /// picks up the new files. Without an active project the user is asked to reopen the models instead.
        /// </summary>
        private async Task ReloadModelsFromDiskAsync()
        {
            // With an active project, the whole project is reloaded through ProjectService.
            // Without one, a warning asks the user to reopen models, and only if any are open.
            // With no project and no open models, nothing happens.
            if (ProjectService.ActiveProject != null)
            {
                await ProjectService.ReloadActiveProjectAsync();
                Notifications.Add("Models reloaded from disk.", Severity.Info);
            }
            else if (SessionService.OpenModels.Count > 0)
            {
                Notifications.Add("Files changed on disk — close and reopen your models to load the new versions.", Severity.Warning);
            }
        }

        /// <summary>True when a repo-relative path belongs to one of the currently open model files
        /// (the model file itself or anything inside its folder).</summary>
        private bool PathBelongsToOpenModel(string relativePath)
        {
            // Without a repository no path can be resolved, so nothing counts as belonging to an
            // open model.
            if (_repoPath == null) return false;
            // GetFullPath normalises separators and ".." segments so the prefix test below
            // compares like with like. For repository C:\r and relative path "models/a/x.json" it
            // gives C:\r\models\a\x.json.
            var abs = Path.GetFullPath(Path.Combine(_repoPath, relativePath));
            foreach (var m in SessionService.OpenModels)
            {
                if (string.IsNullOrEmpty(m.FilePath)) continue;
                var dir = Path.GetFullPath(m.FilePath);
                // Matches the model path itself, or anything under it, case-insensitively. The
                // separator appended to the prefix keeps a model at C:\r\models\a from claiming
                // C:\r\models\ab\x.json.
                if (string.Equals(abs, dir, StringComparison.OrdinalIgnoreCase) ||
                    abs.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Pulls with a merge strategy. It refuses while any open model has unsaved edits,
        /// refreshes so conflicts show up, and reloads models only when the pull actually brought
        /// something in.
        /// </summary>
        private async Task PullChanges()
        {
            if (_repoPath == null) return;

            _isLoading = true;
            StateHasChanged();

            try
            {
                // A pull reloads the models from disk, which would drop unsaved edits — refuse until resolved.
                if (HasUnsavedModelEdits(out var pendingModels))
                {
                    // A return inside the try still runs the finally block below, so the spinner
                    // is cleared on the refusal path too.
                    Notifications.Add($"Save or discard your unsaved changes first ({pendingModels}) — pulling reloads the models from disk.", Severity.Warning);
                    return;
                }
                var credentials = CredentialsResolver.Resolve(_remoteUrl ?? "", ProjectService.ActiveProject?.Id);
                // The merge strategy is fixed here; SyncChanges passes the same value.
                var pullResult = await GitService.PullAsync(_repoPath!, credentials, MergeStrategy.Merge);
                // Refreshing before inspecting the result is what puts conflicted files into the
                // lists with their '!' chip before the error toast appears.
                await RefreshStatus();
                // On conflicts no reload happens and no success toast is shown; the user resolves
                // the files and commits, and Commit blocks until no Conflict entries remain.
                if (pullResult.Status == GitPullStatus.Conflicts)
                {
                    // The merge stopped mid-way: conflicted files are on disk and marked '!' in Changes.
                    // The user resolves them, then commits to complete the merge.
                    Notifications.Add($"Pull hit merge conflicts in {pullResult.ConflictedFiles.Count} file(s) — they're marked '!' in Changes. Resolve them before committing.", Severity.Error);
                    return;
                }
                // An up-to-date pull changed nothing on disk, so reloading would only cost time.
                if (pullResult.Status != GitPullStatus.UpToDate)
                {
                    // Something came in: reload the models.
                    await ReloadModelsFromDiskAsync();
                }
                Notifications.Add("Pull complete", Severity.Success);
            }
            catch (Exception ex)
            {
                DebugLogService.LogError("GitPanel", $"Pull failed: {ex.Message}", ex.ToString());
                Notifications.Add($"Pull failed: {ex.Message}", Severity.Error);
            }
            finally
            {
                _isLoading = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Preflight for Push / Sync / Commit-and-Push: checks that a remote exists, is reachable, and that the
        /// resolved auth actually works against it BEFORE the real network op runs. Returns false — and gives the
        /// user a friendly, actionable message + the right remedy (configure remote / update token) — when the
        /// check doesn't succeed, so an expired PAT yields a clear prompt instead of a raw libgit2 error.
        /// </summary>
        private async Task<bool> EnsureRemoteAuthAsync(GitCredentials credentials)
        {
            // Runs a connection test before any push. Every non-Connected outcome informs the user
            // itself (a dialog, a toast and, for most, a warning log), so callers only need to
            // return when this yields false.
            if (_repoPath == null) return false;
            var test = await GitService.TestRemoteConnectionAsync(_repoPath!, credentials);
            switch (test.Status)
            {
                case GitConnectionStatus.Connected:
                    return true;
                case GitConnectionStatus.AuthFailed:
                    DebugLogService.LogWarning("GitPanel", "Remote authentication failed", test.Message);
                    var goToSettings = await DialogService.ShowMessageBoxAsync(
                        "Git Authentication Failed",
                        "Your access token (PAT) was rejected by the remote. Update it in Remote Settings, then try again.",
                        yesText: "Open Remote Settings", cancelText: "Cancel");
                    // Opening Remote Settings waits for that dialog but still returns false, so
                    // the original push or sync is not re-run automatically with the new token.
                    if (goToSettings == true) await OpenRemoteConfig();
                    return false;
                case GitConnectionStatus.NoRemote:
                    Notifications.Add("No remote is configured for this repository.", Severity.Warning);
                    return false;
                case GitConnectionStatus.Unreachable:
                    DebugLogService.LogWarning("GitPanel", "Remote unreachable", test.Message);
                    Notifications.Add("Couldn't reach the remote. Check your network connection and try again.", Severity.Error);
                    return false;
                default: // Error (or unknown) — the remote couldn't be verified, so the operation is not attempted
                    DebugLogService.LogWarning("GitPanel", "Remote connection check failed", test.Message);
                    Notifications.Add($"Couldn't verify the remote: {test.Message}", Severity.Error);
                    return false;
            }
        }

        /// <summary>
        /// Resolves credentials, passes the auth preflight, pushes, then refreshes so the ahead
        /// count and unpushed highlights drop. The feature is recorded only after a successful
        /// push.
        /// </summary>
        private async Task PushChanges()
        {
            if (_repoPath == null) return;

            _isLoading = true;
            StateHasChanged();

            try
            {
                var credentials = CredentialsResolver.Resolve(_remoteUrl ?? "", ProjectService.ActiveProject?.Id);
                // A failed preflight has already informed the user; returning inside the try still
                // clears the spinner in finally.
                if (!await EnsureRemoteAuthAsync(credentials)) return;
                await GitService.PushAsync(_repoPath!, credentials);
                await RefreshStatus();
                FeatureTracker.TrackFeature("git-push");
                Notifications.Add("Push complete", Severity.Success);
            }
            catch (Exception ex)
            {
                DebugLogService.LogError("GitPanel", $"Push failed: {ex.Message}", ex.ToString());
                Notifications.Add($"Push failed: {ex.Message}", Severity.Error);
            }
            finally
            {
                _isLoading = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Lets the user pick any folder and climbs to its enclosing repository root. Open models
        /// are closed after confirmation, and the root is stored as the manual pick before the
        /// panel refreshes and the app is notified.
        /// </summary>
        private async Task OpenRepo()
        {
            // Pick any folder — the git repo need not be at the folder itself, since repo roots
            // nest (a model folder may sit inside a bigger repository)
            var folderPath = await NativeDialogs.ShowFolderPickerAsync("Select Git Repository Folder");
            // A cancelled picker yields an empty or null path and changes nothing.
            if (string.IsNullOrEmpty(folderPath)) return;

            // Walk UP to the nearest repository root like git itself does. No repo at all → tell the user
            // to initialize one instead.
            var repoRoot = GitService.FindRepoRoot(folderPath!);
            // No enclosing repository: only an explanatory box is shown, and the panel keeps its
            // current repository and open models.
            if (repoRoot == null)
            {
                await DialogService.ShowMessageBoxAsync(
                    "No Repository Found",
                    "The selected folder does not contain a Git repository. " +
                    "To track your model with Git, use Initialize Repository instead.",
                    yesText: "OK");
                return;
            }

            // Changing repos resets the project: any open models are closed (with a warning that unsaved
            // changes are lost) before the new repository is opened.
            if (SessionService.OpenModels.Count > 0)
            {
                // The count only feeds the wording: one open model reads "1 open model", three
                // read "3 open models".
                var openCount = SessionService.OpenModels.Count;
                var modelWord = openCount == 1 ? "model" : "models";
                var confirmed = await DialogService.ShowMessageBoxAsync(
                    "Close Open Models?",
                    $"Opening this repository will close {openCount} open {modelWord}. Any unsaved changes will be lost. Continue?",
                    yesText: "Open Repository", cancelText: "Cancel");
                if (confirmed != true) return;
                // The ids are copied to a list first so the loop does not enumerate OpenModels
                // while CloseModel changes it.
                foreach (var m in SessionService.OpenModels.Select(m => m.Id).ToList())
                    SessionService.CloseModel(m);
            }

            // Point the panel at this repository — it stays until explicitly closed (or another repo is opened).
            UIState.ManualGitRepoPath = repoRoot;
            // The field is set directly so the refresh below runs against the new root
            // immediately, without waiting for any session event.
            _repoPath = repoRoot;
            // The refresh completes before NotifySessionChanged, so the panel already shows the
            // new repository when the rest of the app reacts.
            await RefreshStatus();
            // Let the rest of the app pick up the newly opened repository.
            SessionService.NotifySessionChanged();
            Notifications.Add($"Opened repository at {repoRoot}", Severity.Success);
        }

        /// <summary>
        /// Delegates to the launcher's clone-from-Git flow and then re-resolves the repository. The
        /// panel refreshes only if that flow leaves UIState resolving a different path.
        /// </summary>
        private async Task CloneRepo()
        {
            // Route through ProjectLauncher so the SAME clone flow runs here as in the launcher — not a drifting copy of it.
            await ProjectLauncher.NewProjectFromGitAsync();
            UpdateRepoInfo();
        }

        /// <summary>
        /// Stages one path synchronously, then starts a refresh without awaiting it. The handler
        /// returns once staging is done, and the lists update when the refresh pass finishes.
        /// </summary>
        private void StageFile(GitFileStatus file)
        {
            if (_repoPath == null) return;
            try
            {
                GitService.StageFile(_repoPath, file.RelativePath);
                RefreshStatus();
            }
            catch (Exception ex)
            {
                DebugLogService.LogError("GitPanel", $"Stage file failed: {ex.Message}", ex.ToString());
                Notifications.Add($"Failed to stage file: {ex.Message}", Severity.Error);
            }
        }

        /// <summary>
        /// The mirror of StageFile: removes one path from the index, then starts an un-awaited
        /// refresh.
        /// </summary>
        private void UnstageFile(GitFileStatus file)
        {
            if (_repoPath == null) return;
            try
            {
                GitService.UnstageFile(_repoPath, file.RelativePath);
                RefreshStatus();
            }
            catch (Exception ex)
            {
                DebugLogService.LogError("GitPanel", $"Unstage file failed: {ex.Message}", ex.ToString());
                Notifications.Add($"Failed to unstage file: {ex.Message}", Severity.Error);
            }
        }

        /// <summary>Header "stage all" — stages every unstaged (modified/deleted) file.</summary>
        private void StageAllChanges()
        {
            // Stages the unstaged entries one call at a time. If a call throws partway, the files
            // before it stay staged and the refresh is skipped, so the lists show the old state
            // until the next refresh.
            if (_repoPath == null) return;
            try
            {
                foreach (var file in _unstagedFiles)
                    GitService.StageFile(_repoPath, file.RelativePath);
                RefreshStatus();
            }
            catch (Exception ex)
            {
                DebugLogService.LogError("GitPanel", $"Stage all failed: {ex.Message}", ex.ToString());
                Notifications.Add($"Failed to stage changes: {ex.Message}", Severity.Error);
            }
        }

        /// <summary>
        /// The same one-by-one pattern for the untracked group. It reads _untrackedFiles, so it
        /// stages nothing that is merely modified.
        /// </summary>
        private void StageAllUntracked()
        {
            if (_repoPath == null) return;
            try
            {
                foreach (var file in _untrackedFiles)
                    GitService.StageFile(_repoPath, file.RelativePath);
                RefreshStatus();
            }
            catch (Exception ex)
            {
                DebugLogService.LogError("GitPanel", $"Stage selected failed: {ex.Message}", ex.ToString());
                Notifications.Add($"Failed to stage files: {ex.Message}", Severity.Error);
            }
        }

        /// <summary>Header "unstage all" — removes every staged file from the index.</summary>
        private void UnstageAll()
        {
            // Unstages each staged entry in turn. A partly staged file then has its index changes
            // undone but keeps its working-tree edits.
            if (_repoPath == null) return;
            try
            {
                foreach (var file in _stagedFiles)
                    GitService.UnstageFile(_repoPath, file.RelativePath);
                RefreshStatus();
            }
            catch (Exception ex)
            {
                DebugLogService.LogError("GitPanel", $"Unstage selected failed: {ex.Message}", ex.ToString());
                Notifications.Add($"Failed to unstage files: {ex.Message}", Severity.Error);
            }
        }

        // Any change at all — staged, unstaged or untracked.
        private bool HasAnyChanges => _stagedFiles.Count > 0 || _unstagedFiles.Count > 0 || _untrackedFiles.Count > 0;

        /// <summary>
        /// "Discard all" — resets the working tree to HEAD (modified/deleted files revert, staged files
        /// included) and removes untracked files. Confirm-gated; if models are open, they are reloaded from
        /// disk so the editor doesn't keep serving discarded content.
        /// </summary>
        private async Task DiscardAllChanges()
        {
            // Hard-resets the repository after a confirmation that states the file count and warns
            // about reloading open models. The reset runs on a worker thread, models reload before
            // the refresh, and the success toast reports the count from before the reset.
            if (_repoPath == null) return;
            // The total adds all three lists; 2 staged + 3 modified + 1 untracked gives "6
            // file(s)". A partly staged file counts twice because it sits in two lists.
            var total = _stagedFiles.Count + _unstagedFiles.Count + _untrackedFiles.Count;
            if (total == 0) return;

            // Any open model triggers the reload here, whether or not its files are among the
            // changes; the per-file discard checks the path instead.
            var affectsOpenModel = SessionService.OpenModels.Count > 0;
            var message = $"Discard ALL changes ({total} file(s))? Every modified file is reverted and untracked files are deleted. This cannot be undone.";
            if (affectsOpenModel)
                message += " Open models will be reloaded from disk (unsaved edits are lost).";

            var confirmed = await DialogService.ShowMessageBoxAsync(
                "Discard All Changes", message, yesText: "Discard All", cancelText: "Cancel");
            if (confirmed != true) return;

            try
            {
                // Off the UI thread: a hard reset can be slow on a big repository.
                await Task.Run(() => GitService.ResetHard(_repoPath!));
                // Models reload before the refresh so the editor stops showing the discarded
                // content as soon as possible.
                if (affectsOpenModel) await ReloadModelsFromDiskAsync();
                await RefreshStatus();
                Notifications.Add($"Discarded all changes ({total} file(s))", Severity.Success);
            }
            catch (Exception ex)
            {
                DebugLogService.LogError("GitPanel", $"Discard all failed: {ex.Message}", ex.ToString());
                Notifications.Add($"Failed to discard all changes: {ex.Message}", Severity.Error);
            }
        }

        /// <summary>
        /// Per-file discard — reverts a single working-tree file.
        /// Confirm-gated (irreversible); if the file belongs to an open model, that model is reloaded from disk
        /// so the live editor matches, then the lists are refreshed.
        /// </summary>
        private async Task DiscardChanges(GitFileStatus file)
        {
            // Reverts one file after a confirmation. Models reload only when the file lies under
            // an open model's path, then the lists refresh.
            if (_repoPath == null) return;

            // The ownership check runs before the dialog so the prompt can warn when unsaved model
            // edits will be lost.
            var affectsOpenModel = PathBelongsToOpenModel(file.RelativePath);
            var message = $"Are you sure you want to discard changes to '{file.RelativePath}'? This cannot be undone.";
            if (affectsOpenModel)
                message += " The open model will be reloaded from disk (unsaved edits are lost).";

            var result = await DialogService.ShowMessageBoxAsync(
                "Discard Changes", message, yesText: "Discard", cancelText: "Cancel");

            if (result != true) return;

            try
            {
                // The discard runs synchronously on the dispatcher, unlike the hard reset in
                // DiscardAllChanges, which uses Task.Run.
                GitService.DiscardChanges(_repoPath!, file.RelativePath);
                if (affectsOpenModel)
                    await ReloadModelsFromDiskAsync();
                await RefreshStatus();
                Notifications.Add("Changes discarded", Severity.Success);
            }
            catch (Exception ex)
            {
                DebugLogService.LogError("GitPanel", $"Discard failed: {ex.Message}", ex.ToString());
                Notifications.Add($"Failed to discard changes: {ex.Message}", Severity.Error);
            }
        }

        /// <summary>
        /// Commits either the index alone or, when nothing is staged, every unstaged file after
        /// staging it. It refuses while conflicts exist, refreshes, closes a diff whose file is no
        /// longer changed, and returns whether the commit happened so CommitAndPush can stop.
        /// </summary>
        private async Task<bool> Commit()
        {
            // CanCommit is checked again because the dropdown item and CommitAndPush can reach
            // this method without the main button's disabled gate.
            if (_repoPath == null || !CanCommit) return false;

            // A merge is still unresolved while conflicted files remain — committing would carry the conflict
            // MARKERS into history. Stop and make the user resolve them first.
            if (_stagedFiles.Concat(_unstagedFiles).Any(f => f.State == GitFileState.Conflict))
            {
                // Conflict entries can sit in either list depending on their flags, so both are
                // searched. Any one blocks the commit.
                Notifications.Add("There are unresolved merge conflicts. Resolve them (the files marked '!') before committing.", Severity.Error);
                return false;
            }

            try
            {
                // Remember the open diff; after the commit it is closed if its file is no longer changed.
                var openDiffPath = UIState.OpenDiff?.FilePath;

                // Stage all changes if nothing is staged
                if (_stagedFiles.Count == 0 && _unstagedFiles.Count > 0)
                {
                    // Only _unstagedFiles is swept, so untracked files are left out. With 0
                    // staged, 2 modified and 1 untracked, this stages and commits the 2, and the
                    // untracked file remains afterwards.
                    foreach (var file in _unstagedFiles)
                    {
                        GitService.StageFile(_repoPath!, file.RelativePath);
                    }
                }

                // The message is passed as typed. CanCommit has already rejected an empty or
                // all-whitespace message.
                GitService.CreateCommit(_repoPath!, _commitMessage);
                // Cleared only after CreateCommit returns; if it throws, the catch leaves the
                // message in the box for a retry.
                _commitMessage = "";
                await RefreshStatus();

                // The diff path was captured before committing. If, after the refresh, that path
                // is in none of the three lists, the diff shows nothing pending and is closed. A
                // file that still has unstaged edits keeps its diff open.
                if (openDiffPath != null && !CurrentChangedPaths().Contains(openDiffPath))
                    CloseOpenDiff();

                // Recorded only on the success path, after the refresh and the diff cleanup.
                FeatureTracker.TrackFeature("git-commit");
                Notifications.Add("Changes committed", Severity.Success);
                return true;
            }
            catch (Exception ex)
            {
                DebugLogService.LogError("GitPanel", $"Commit failed: {ex.Message}", ex.ToString());
                Notifications.Add($"Commit failed: {ex.Message}", Severity.Error);
                return false;
            }
        }

        /// <summary>
        /// Resolves credentials and runs the preflight before committing, so a bad token stops the
        /// flow before any local commit exists. It then commits and pushes; this handler never sets
        /// _isLoading itself.
        /// </summary>
        private async Task CommitAndPush()
        {
            if (_repoPath == null) return;

            // Reads the origin URL straight from Git instead of using _remoteUrl, so a remote
            // added since the last refresh is still used.
            var remoteUrl = GitService.GetRemoteUrl(_repoPath!, "origin");
            var credentials = CredentialsResolver.Resolve(remoteUrl ?? "", ProjectService.ActiveProject?.Id);
            if (!await EnsureRemoteAuthAsync(credentials)) return; // fail before committing, not after a long push

            // Commit has already shown its own error or conflict message when it returns false, so
            // nothing more is reported here.
            if (!await Commit()) return;
            if (_repoPath == null) return; // repo closed mid-run (belt & braces)

            try
            {
                // If the push fails, the commit stays local, and the next successful refresh shows
                // it highlighted as unpushed.
                await GitService.PushAsync(_repoPath!, credentials);
                await RefreshStatus();
                FeatureTracker.TrackFeature("git-push");
                Notifications.Add("Changes pushed", Severity.Success);
            }
            catch (Exception ex)
            {
                DebugLogService.LogError("GitPanel", $"Push failed: {ex.Message}", ex.ToString());
                Notifications.Add($"Push failed: {ex.Message}", Severity.Error);
            }
        }

        /// <summary>
        /// Fetches, pulls when behind and pushes when ahead, in that order. A branch with no counts
        /// and no upstream goes straight to a push. The preflight runs first so an auth failure
        /// never leaves a half-done sync.
        /// </summary>
        private async Task SyncChanges()
        {
            if (_repoPath == null) return;

            _isLoading = true;
            StateHasChanged();

            try
            {
                // Like CommitAndPush, this reads the origin URL directly rather than trusting the
                // possibly stale _remoteUrl.
                var remoteUrl = GitService.GetRemoteUrl(_repoPath!, "origin");
                var credentials = CredentialsResolver.Resolve(remoteUrl ?? "", ProjectService.ActiveProject?.Id);
                if (!await EnsureRemoteAuthAsync(credentials)) return; // fail before the local pull, not after

                // The cached counts only choose the path. With ahead 0, behind 0 and no upstream
                // (a new local branch), the else branch pushes directly; otherwise the counts are
                // measured again after a fetch.
                if (_ahead > 0 || _behind > 0 || HasTrackingBranch())
                {
                    await GitService.FetchAsync(_repoPath!, credentials);
                    // The fresh counts replace the cached fields for the decisions below. For
                    // example, cached behind 0 but behind 2 after the fetch still leads to a pull.
                    var (ahead, behind) = GitService.GetAheadBehind(_repoPath!);

                    // Pulling first means the later push sends the merged history. The ahead value
                    // used for that push was measured before the pull.
                    if (behind > 0)
                    {
                        if (HasUnsavedModelEdits(out var pendingModels))
                        {
                            Notifications.Add($"Save or discard your unsaved changes first ({pendingModels}) — syncing reloads the models from disk.", Severity.Warning);
                            return;
                        }
                        var pullResult = await GitService.PullAsync(_repoPath!, credentials, MergeStrategy.Merge);
                        if (pullResult.Status == GitPullStatus.Conflicts)
                        {
                            // The refresh runs before returning so the conflicted files appear
                            // marked '!'. The finally below clears the spinner, and nothing is
                            // pushed.
                            await RefreshStatus();
                            Notifications.Add($"Sync stopped: merge conflicts in {pullResult.ConflictedFiles.Count} file(s) — resolve them (marked '!') before syncing again.", Severity.Error);
                            return;
                        }
                        // Any pull that did not stop on conflicts reloads the models here, since
                        // behind > 0 means incoming commits.
                        await ReloadModelsFromDiskAsync();
                    }

                    // Nothing is pushed when the branch was only behind; the pull alone completes
                    // the sync.
                    if (ahead > 0)
                    {
                        await GitService.PushAsync(_repoPath!, credentials);
                    }
                }
                else
                {
                    await GitService.PushAsync(_repoPath!, credentials);
                }

                await RefreshStatus();
                FeatureTracker.TrackFeature("git-sync");
                Notifications.Add("Sync complete", Severity.Success);
            }
            catch (Exception ex)
            {
                DebugLogService.LogError("GitPanel", $"Sync failed: {ex.Message}", ex.ToString());
                Notifications.Add($"Sync failed: {ex.Message}", Severity.Error);
            }
            finally
            {
                _isLoading = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Opens the Remote Configuration dialog for the current repository. Only a confirmed
        /// result triggers a refresh, which re-reads origin so the no-remote alert and the network
        /// buttons update.
        /// </summary>
        private async Task OpenRemoteConfig()
        {
            if (_repoPath == null) return;

            var parameters = new DialogParameters { ["RepoPath"] = _repoPath };
            var options = new DialogOptions { MaxWidth = MaxWidth.Small, CloseButton = true };
            // The dialog receives the repository path as its RepoPath parameter and is sized small
            // with a close button.
            var dialog = await DialogService.ShowAsync<RemoteConfigDialog>("Configure Remote", parameters, options);
            var result = await dialog.Result;

            // A null or cancelled result means nothing was saved, so Git is not queried again.
            if (result != null && !result.Canceled)
            {
                await RefreshStatus();
            }
        }

        /// <summary>
        /// Publishes the diff request through the shared UIState; the panel does not render the
        /// diff itself.
        /// </summary>
        private void OpenDiff(GitFileStatus file)
        {
            if (_repoPath == null) return;

            // Opens the diff for this file. ShowStaged routes the diff to the index (staged) or the working tree (unstaged).
            UIState.OpenDiff = new DiffViewState { RepoPath = _repoPath, FilePath = file.RelativePath, ShowStaged = file.IsStaged };
        }

        /// <summary>Working-tree paths changed right now (staged + unstaged + untracked).</summary>
        private IEnumerable<string> CurrentChangedPaths() =>
            _stagedFiles.Concat(_unstagedFiles).Concat(_untrackedFiles).Select(f => f.RelativePath);

        /// <summary>Close the diff if it is open.</summary>
        private void CloseOpenDiff()
        {
            // OpenDiff is set to null only if it is currently set, so an already-closed diff is
            // not assigned again.
            if (UIState.OpenDiff != null)
                UIState.OpenDiff = null;
        }

        /// <summary>
        /// Maps each file state to the one-letter chip text. Typechanged shows "A", Missing shows
        /// "D", Unreadable shows "R", and any unlisted state shows "?".
        /// </summary>
        private static string GetStatusChar(GitFileState state) => state switch
        {
            GitFileState.Modified => "M",
            GitFileState.Added or GitFileState.Typechanged => "A",
            GitFileState.Deleted or GitFileState.Missing => "D",
            GitFileState.Renamed or GitFileState.Unreadable => "R",
            GitFileState.Untracked => "U",
            GitFileState.Conflict => "!", // unmerged/merge-conflicted entry
            _ => "?"
        };

        /// <summary>
        /// Picks the chip's CSS class. The default arm gives status-untracked, so Untracked and any
        /// unlisted state share the orange style defined in Styles.
        /// </summary>
        private static string GetStatusClass(GitFileState state) => state switch
        {
            GitFileState.Modified or GitFileState.Typechanged => "status-modified",
            GitFileState.Added => "status-added",
            GitFileState.Deleted or GitFileState.Missing => "status-deleted",
            GitFileState.Renamed or GitFileState.Unreadable => "status-renamed",
            GitFileState.Conflict => "status-conflict", // bright D32F2F + bold "!", distinct from ordinary deletions
            _ => "status-untracked"
        };

        /// <summary>
        /// Formats a commit time against the local clock, truncating at each step. 90 minutes gives
        /// "1h ago", 30 hours gives "1d ago", and 10 days falls back to a "MMM d" date in the
        /// current culture. A timestamp in the future gives a negative difference, which reads
        /// "just now".
        /// </summary>
        private static string GetRelativeTime(DateTimeOffset when)
        {
            var diff = DateTimeOffset.Now - when;
            if (diff.TotalMinutes < 1) return "just now";
            if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}m ago";
            if (diff.TotalHours < 24) return $"{(int)diff.TotalHours}h ago";
            if (diff.TotalDays < 7) return $"{(int)diff.TotalDays}d ago";
            return when.ToString("MMM d");
        }

        /// <summary>True when the current branch already tracks an upstream remote branch.</summary>
        private bool HasTrackingBranch()
        {
            // Any exception reading the branch counts as "no upstream", which sends SyncChanges
            // down its plain-push path instead of failing the sync.
            if (_repoPath == null) return false;
            try
            {
                return GitService.GetCurrentBranch(_repoPath!)?.HasUpstream == true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes the two handlers added in OnInitialized, so the services do not keep calling
        /// into a panel that has been removed from the page.
        /// </summary>
        public void Dispose()
        {
            SessionService.SessionChanged -= OnSessionChanged;
            GitService.RepositoryChanged -= OnRepositoryChanged;
        }

        /// <summary>
        /// One style block, emitted after the panel markup on every render. Its class names must
        /// match the strings used in the builder calls; renaming either side silently drops that
        /// styling.
        /// </summary>
        private const string Styles = """
<style>
    .git-panel {
        display: flex;
        flex-direction: column;
        height: 100%;
        overflow: hidden;
    }

    .no-repo-state {
        display: flex;
        flex-direction: column;
        align-items: center;
        justify-content: center;
        padding: 32px 16px;
        text-align: center;
        height: 100%;
    }

    .no-repo-actions {
        display: flex;
        flex-direction: column;
        gap: 8px;
        margin-top: 12px;
        width: 220px;
    }

    .git-header {
        display: flex;
        align-items: center;
        justify-content: space-between;
        padding: 8px;
        border-bottom: 1px solid var(--mud-palette-lines-default);
    }

    .branch-info {
        display: flex;
        align-items: center;
        gap: 8px;
    }

    .sync-status {
        display: flex;
        gap: 4px;
    }

    .header-actions {
        display: flex;
        gap: 4px;
    }

    .loading-state {
        display: flex;
        align-items: center;
        justify-content: center;
        padding: 24px;
    }

    .file-changes {
        flex-grow: 1;
        overflow-y: auto;
        padding: 8px;
    }

    .changes-group {
        margin-bottom: 8px;
    }

    .group-header {
        display: flex;
        align-items: center;
        justify-content: space-between;
        width: 100%;
    }

    .group-actions {
        display: flex;
        align-items: center;
        gap: 2px;
    }

    .repo-error-fix {
        display: flex;
        align-items: center;
        gap: 4px;
        margin-bottom: 8px;
    }

    .repo-error-fix code {
        flex: 1;
        font-family: monospace;
        font-size: 0.72rem;
        background: rgba(0, 0, 0, 0.25);
        padding: 4px 6px;
        border-radius: 4px;
        overflow-x: auto;
        white-space: nowrap;
    }

    .repo-error-actions {
        display: flex;
        justify-content: flex-end;
    }

    .group-action {
        opacity: 0;
        transition: opacity 0.15s;
    }

    .group-header:hover .group-action {
        opacity: 1;
    }

    .file-row {
        display: flex;
        align-items: center;
        gap: 8px;
        padding: 2px 8px;
        cursor: pointer;
        border-radius: 4px;
    }

    .file-row:hover {
        background-color: var(--mud-palette-action-default-hover);
    }

    /* Keep file rows as compact as the Recent Commits rows — the status chip and the (invisible-until-
       hover) action buttons otherwise drive the row height well past the text. */
    .file-row .mud-chip {
        height: 16px;
        min-height: 16px;
        margin: 0;
        padding: 0 6px;
        font-size: 10px;
    }

    .file-row .mud-icon-button {
        height: 20px;
        width: 20px;
        padding: 0;
    }

    .file-row .mud-icon-button .mud-icon-root {
        font-size: 16px;
    }

    .file-path {
        flex-grow: 1;
        font-size: 12px;
        white-space: nowrap;
        overflow: hidden;
        text-overflow: ellipsis;
    }

    .file-actions {
        display: flex;
        opacity: 0;
        transition: opacity 0.15s;
    }

    .file-row:hover .file-actions {
        opacity: 1;
    }

    .status-modified { background-color: #1976D2 !important; color: white !important; }
    .status-added { background-color: #388E3C !important; color: white !important; }
    .status-deleted { background-color: #D32F2F !important; color: white !important; }
    .status-renamed { background-color: #7B1FA2 !important; color: white !important; }
    .status-conflict { background-color: #D32F2F !important; color: white !important; font-weight: 700 !important; }
    /* Loud on purpose — gray undersold "this file is NOT checked in" (matches the Models tree) */
    .status-untracked { background-color: #EF6C00 !important; color: white !important; font-weight: 700 !important; }

    .no-changes {
        display: flex;
        flex-direction: column;
        align-items: center;
        padding: 32px;
    }

    .commit-section {
        padding: 8px;
        border-bottom: 1px solid var(--mud-palette-lines-default);
    }

    .commit-message {
        margin-bottom: 8px;
    }

    .commit-actions {
        display: flex;
        gap: 8px;
    }

    .recent-commits {
        border-top: 1px solid var(--mud-palette-lines-default);
    }

    .commits-header {
        display: flex;
        align-items: center;
        gap: 4px;
        padding: 8px;
        cursor: pointer;
        user-select: none;
    }

    .commits-header:hover {
        background-color: var(--mud-palette-action-default-hover);
    }

    .commits-list {
        padding: 0 8px 8px;
        max-height: 220px;
        overflow-y: auto;
    }

    .commit-row {
        display: flex;
        align-items: center;
        gap: 8px;
        padding: 4px 8px;
        font-size: 12px;
    }

    .commit-sha {
        font-family: monospace;
        color: var(--mud-palette-primary);
    }

    /* Local commits that haven't been pushed yet — visually distinct so a fresh commit doesn't
       look identical to already-pushed history. */
    .commit-unpushed {
        border-left: 2px solid var(--mud-palette-warning);
        background-color: rgba(var(--mud-palette-warning-rgb), 0.06);
    }

    .commit-unpushed .commit-sha {
        color: var(--mud-palette-warning);
    }

    .commit-unpushed-icon {
        color: var(--mud-palette-warning);
        flex-shrink: 0;
    }

    .commit-message-text {
        flex-grow: 1;
        white-space: nowrap;
        overflow: hidden;
        text-overflow: ellipsis;
    }

    .commit-time {
        flex-shrink: 0;
    }

    .branch-panel {
        border-bottom: 1px solid var(--mud-palette-lines-default);
        background-color: var(--mud-palette-background-grey);
        display: flex;
        flex-direction: column;
        max-height: 300px;
    }

    .branch-panel-header {
        display: flex;
        align-items: center;
        justify-content: space-between;
        padding: 4px 8px 4px 12px;
        border-bottom: 1px solid var(--mud-palette-lines-default);
    }

    .branch-panel-search {
        padding: 6px 8px;
        border-bottom: 1px solid var(--mud-palette-lines-default);
    }

    .branch-search-input {
        width: 100%;
        background: var(--mud-palette-surface);
        border: 1px solid var(--mud-palette-lines-default);
        border-radius: 4px;
        padding: 4px 8px;
        font-size: 12px;
        color: var(--mud-palette-text-primary);
        outline: none;
        box-sizing: border-box;
    }

    .branch-search-input:focus {
        border-color: var(--mud-palette-primary);
    }

    .branch-list-scroll {
        flex-grow: 1;
        overflow-y: auto;
        padding: 4px 0;
    }

    .branch-loading {
        display: flex;
        justify-content: center;
        padding: 12px;
    }

    .branch-row-item {
        display: flex;
        align-items: center;
        gap: 6px;
        padding: 5px 12px;
        cursor: pointer;
        font-size: 13px;
    }

    .branch-row-item:hover {
        background-color: var(--mud-palette-action-default-hover);
    }

    .branch-row-item.branch-current {
        background-color: var(--mud-palette-primary-hover);
    }

    .branch-name-text {
        flex-grow: 1;
        white-space: nowrap;
        overflow: hidden;
        text-overflow: ellipsis;
    }

    .branch-group-label {
        font-size: 12px;
        opacity: 0.55;
        padding: 8px 8px 2px;
    }

    .branch-row-item.branch-remote .branch-name-text {
        opacity: 0.85;
    }

    .fetch-spinner {
        display: inline-flex;
        align-items: center;
        justify-content: center;
        width: 30px;
        height: 30px;
    }

    .branch-del-wrap {
        display: flex;
        opacity: 0;
        transition: opacity 0.15s;
    }

    .branch-row-item:hover .branch-del-wrap {
        opacity: 1;
    }

    .branch-inline-confirm {
        margin: 4px 8px;
        padding: 8px;
        background-color: var(--mud-palette-surface);
        border: 1px solid var(--mud-palette-lines-default);
        border-radius: 4px;
        font-size: 12px;
    }

    .branch-confirm-actions {
        display: flex;
        justify-content: flex-end;
        gap: 4px;
        margin-top: 6px;
    }

    .branch-panel-footer {
        border-top: 1px solid var(--mud-palette-lines-default);
        padding: 4px 4px;
    }

    .branch-panel-hint {
        border-top: 1px solid var(--mud-palette-lines-default);
        padding: 8px 10px;
        font-size: 11px;
        opacity: 0.55;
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
        min-width: 160px;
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

    .context-menu-item.danger:hover {
        background-color: color-mix(in srgb, var(--mud-palette-error) 15%, transparent);
        color: var(--mud-palette-error);
    }

    .branch-create-form {
        padding: 4px;
        display: flex;
        flex-direction: column;
        gap: 6px;
    }
</style>
""";
    }
}
