/*
 * Renders an application status bar as a hand-built Blazor render tree. The left group shows the
 * version, update and offline indicators, licence state and the git branch with ahead/behind
 * counts. The right group shows the latest notification, plus a timed toast and a message-history
 * panel. OnInitialized subscribes to service events and Dispose removes the same handlers. The
 * handlers either re-render directly through InvokeAsync or start a single-flight git refresh.
 * That refresh resolves the repository off the UI thread, writes the git fields, then re-renders.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using AldaNo.Core.Helpers;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Services;

namespace AldaNo.UI.Layout
{
    /// <summary>
    /// Implements IDisposable so the service event subscriptions made in OnInitialized can be
    /// removed when the component leaves the tree; without that the services would keep calling
    /// handlers on a dead component.
    /// </summary>
    public class StatusBar : ComponentBase, IDisposable
    {
        /// <summary>
        /// Injected services, set by the framework before OnInitialized runs, which is why the
        /// null-forgiving defaults are never read.
        /// </summary>
        [Inject] private ProjectService ProjectService { get; set; } = null!;
        [Inject] private IAppHandshakeService Handshake { get; set; } = null!;
        [Inject] private INativeAppService NativeAppService { get; set; } = null!;
        [Inject] private UpdateNotificationService UpdateService { get; set; } = null!;
        [Inject] private DebugLogService DebugLogService { get; set; } = null!;
        [Inject] private IGitService GitService { get; set; } = null!;
        [Inject] private NotificationService Notifications { get; set; } = null!;
        [Inject] private ILicensingService LicensingService { get; set; } = null!;
        [Inject] private UIStateService UIState { get; set; } = null!;
        [Inject] private ModelSessionService SessionService { get; set; } = null!;

        // App version — stripped of build metadata and pre-release tags.
        // Resolved once from the running entry assembly.
        private static readonly string _appVersion =
            (System.Reflection.Assembly.GetEntryAssembly()?
                .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?
                .InformationalVersion ?? "0.0.0").Split('+')[0].Split('-')[0];

        /// <summary>
        /// SVG inner markup passed straight to MudIcon's Icon parameter; each constant is used for
        /// one indicator or button in BuildRenderTree.
        /// </summary>
        private const string UpdateIcon = "<path d=\"M0 .5h24v24H0z\" fill=\"none\"/><path d=\"M12 16.5l4-4h-3v-9h-2v9H8l4 4zm9-13h-6v1.99h6v14.03H3V5.49h6V3.5H3c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h18c1.1 0 2-.9 2-2v-14c0-1.1-.9-2-2-2z\"/>";
        private const string OfflineIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4c-1.48 0-2.85.43-4.01 1.17l1.46 1.46C10.21 6.23 11.08 6 12 6c3.04 0 5.5 2.46 5.5 5.5v.5H19c1.66 0 3 1.34 3 3 0 1.13-.64 2.11-1.56 2.62l1.45 1.45C23.16 18.16 24 16.68 24 15c0-2.64-2.05-4.78-4.65-4.96zM3 5.27l2.75 2.74C2.56 8.15 0 10.77 0 14c0 3.31 2.69 6 6 6h11.73l2 2L21 20.73 4.27 4 3 5.27zM7.73 10l8 8H6c-2.21 0-4-1.79-4-4s1.79-4 4-4h1.73z\"/>";
        private const string BetaLicenseIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M19.8,18.4L14,10.67V6.5l1.35-1.69C15.61,4.48,15.38,4,14.96,4H9.04C8.62,4,8.39,4.48,8.65,4.81L10,6.5v4.17L4.2,18.4 C3.71,19.06,4.18,20,5,20h14C19.82,20,20.29,19.06,19.8,18.4z\"/></g>";
        private const string TrialLicenseIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><rect height=\"2\" width=\"6\" x=\"9\" y=\"1\"/><path d=\"M19.03,7.39l1.42-1.42c-0.43-0.51-0.9-0.99-1.41-1.41l-1.42,1.42C16.07,4.74,14.12,4,12,4c-4.97,0-9,4.03-9,9 c0,4.97,4.02,9,9,9s9-4.03,9-9C21,10.88,20.26,8.93,19.03,7.39z M13,14h-2V8h2V14z\"/></g></g>";
        private const string LicenseKeyIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12.65 10C11.83 7.67 9.61 6 7 6c-3.31 0-6 2.69-6 6s2.69 6 6 6c2.61 0 4.83-1.67 5.65-4H17v4h4v-4h2v-4H12.65zM7 14c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2z\"/>";
        private const string GitBranchIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M22 11V3h-7v3H9V3H2v8h7V8h2v10h4v3h7v-8h-7v3h-2V8h2v3z\"/>";
        private const string CloseIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z\"/>";

        /// <summary>
        /// Git indicator state, written only by RefreshGitInfoAsync; a null or empty branch hides
        /// the whole git span.
        /// </summary>
        private string? _gitBranch;
        private int _gitAhead;
        private int _gitBehind;
        /// <summary>
        /// Toggled by ToggleHistory; while true the backdrop and message-history panel are
        /// rendered.
        /// </summary>
        private bool _historyOpen;

        // Toast popup state
        private NotificationMessage? _toast;
        /// <summary>
        /// True for the last 300 ms of a toast's life, adding the toast-dismissing class so the
        /// fade-out animation runs before the toast is removed.
        /// </summary>
        private bool _toastDismissing;
        /// <summary>
        /// Cancels the pending auto-dismiss of the current toast; replaced on every ShowToast so an
        /// older timer can't clear a newer toast.
        /// </summary>
        private CancellationTokenSource? _toastCts;
        /// <summary>
        /// Created in OnInitialized; the null-conditional calls in the handlers cover events raised
        /// before it exists.
        /// </summary>
        private SingleFlightRefresher? _gitRefresher;

        /// <summary>
        /// Sequence numbers are fixed literals, one per source position, and the renderer's diff
        /// matches frames by them. A new element needs its own unused number rather than a shifted
        /// range. Inside the history loop the same numbers repeat on every iteration, as compiled
        /// Razor does for loops.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "status-bar-left");

            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", "status-item");
            builder.AddAttribute(4, "style", "font-weight: 600;");
            // "v" and the version are separate text frames, so "1.4.2" renders as "v1.4.2".
            builder.AddContent(5, "v");
            builder.AddContent(6, _appVersion);
            builder.CloseElement();

            // Shown only while the update service reports an update. Clicking runs OpenDownloads
            // and the tooltip names the latest version.
            if (UpdateService.UpdateAvailable)
            {
                builder.OpenElement(7, "span");
                builder.AddAttribute(8, "class", "status-item status-update");
                // Creating the callback with this as receiver makes the framework re-render
                // StatusBar after the handler finishes; the same holds for every EventCallback
                // built here.
                builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenDownloads));
                builder.AddAttribute(10, "title", $"Version {UpdateService.LatestVersion} is available — click to download");
                builder.OpenComponent<MudBlazor.MudIcon>(11);
                builder.AddComponentParameter(12, "Icon", UpdateIcon);
                builder.AddComponentParameter(13, "Size", MudBlazor.Size.Small);
                builder.CloseComponent();
                builder.AddMarkupContent(14, " Update available ");
                builder.CloseElement();
            }

            // Offline badge, visible only while the licensing endpoint is flagged unreachable. It
            // opens the same settings view as the licence item, and its tooltip carries the
            // handshake's message.
            if (Handshake.IsLicensingUnreachable)
            {
                builder.OpenElement(15, "span");
                builder.AddAttribute(16, "class", "status-item status-unreachable");
                builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenLicenseSettings));
                builder.AddAttribute(18, "title", Handshake.UnreachableMessage);
                builder.OpenComponent<MudBlazor.MudIcon>(19);
                builder.AddComponentParameter(20, "Icon", OfflineIcon);
                builder.AddComponentParameter(21, "Size", MudBlazor.Size.Small);
                builder.CloseComponent();
                builder.AddMarkupContent(22, " Offline ");
                builder.CloseElement();
            }

            // The licence item is always rendered. Only its icon varies with status, while the
            // tooltip and visible text both use StatusDisplay.
            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "status-item status-license");
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenLicenseSettings));
            builder.AddAttribute(26, "title", LicensingService.StatusDisplay);
            // Beta and Trial get their own icons; every other status, including a valid licence,
            // falls through to the key icon.
            if (LicensingService.Status == Core.Models.LicenseStatus.Beta)
            {
                builder.OpenComponent<MudBlazor.MudIcon>(27);
                builder.AddComponentParameter(28, "Icon", BetaLicenseIcon);
                builder.AddComponentParameter(29, "Size", MudBlazor.Size.Small);
                builder.CloseComponent();
            }
            else if (LicensingService.Status == Core.Models.LicenseStatus.Trial)
            {
                builder.OpenComponent<MudBlazor.MudIcon>(30);
                builder.AddComponentParameter(31, "Icon", TrialLicenseIcon);
                builder.AddComponentParameter(32, "Size", MudBlazor.Size.Small);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<MudBlazor.MudIcon>(33);
                builder.AddComponentParameter(34, "Icon", LicenseKeyIcon);
                builder.AddComponentParameter(35, "Size", MudBlazor.Size.Small);
                builder.CloseComponent();
            }
            builder.AddContent(36, LicensingService.StatusDisplay);
            builder.CloseElement();

            // Requires both an active model and a resolved branch. A project with no model open,
            // or a folder outside any repository, shows nothing.
            if (SessionService.ActiveModel != null && !string.IsNullOrEmpty(_gitBranch))
            {
                builder.OpenElement(37, "span");
                builder.AddAttribute(38, "class", "status-item status-git");
                builder.OpenComponent<MudBlazor.MudIcon>(39);
                builder.AddComponentParameter(40, "Icon", GitBranchIcon);
                builder.AddComponentParameter(41, "Size", MudBlazor.Size.Small);
                builder.CloseComponent();
                builder.AddMarkupContent(42, " ");
                builder.AddContent(43, _gitBranch);
                // Badges appear only for non-zero counts. Ahead 2 and behind 0 renders "↑2" with
                // no down arrow.
                if (_gitAhead > 0)
                {
                    builder.OpenElement(44, "span");
                    builder.AddAttribute(45, "class", "git-badge");
                    builder.AddMarkupContent(46, "↑");
                    builder.AddContent(47, _gitAhead);
                    builder.CloseElement();
                }
                if (_gitBehind > 0)
                {
                    builder.OpenElement(48, "span");
                    builder.AddAttribute(49, "class", "git-badge");
                    builder.AddMarkupContent(50, "↓");
                    builder.AddContent(51, _gitBehind);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            // Whitespace between the left and right groups, matching what Razor emits for blank
            // lines between elements.
            builder.AddMarkupContent(52, "\r\n\r\n");

            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "status-bar-right");
            // Read once so the null check and the later uses see the same message even if the
            // collection changes mid-render.
            var latest = Notifications.Latest;
            if (latest != null)
            {
                builder.OpenElement(55, "span");
                // Severity is lowercased into a class name, e.g. Warning becomes
                // "status-notification-warning", which the style block matches for the prefix
                // glyph.
                builder.AddAttribute(56, "class", "status-notification status-notification-" + latest.Severity.ToString().ToLower());
                builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleHistory));
                builder.AddAttribute(58, "title", "Click to view message history");
                builder.OpenComponent<MudBlazor.MudIcon>(59);
                builder.AddComponentParameter(60, "Icon", GetSeverityIcon(latest.Severity));
                builder.AddComponentParameter(61, "Size", MudBlazor.Size.Small);
                builder.CloseComponent();
                builder.AddMarkupContent(62, " ");
                builder.OpenElement(63, "span");
                builder.AddAttribute(64, "class", "status-notification-text");
                builder.AddContent(65, latest.Text);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // The toast renders outside both groups; its fixed positioning in the style block
            // places it above the bar regardless of DOM position.
            if (_toast != null)
            {
                builder.OpenElement(66, "div");
                // When not dismissing, the class list ends in a trailing space, which browsers
                // ignore.
                builder.AddAttribute(67, "class", "toast-popup toast-" + _toast.Severity.ToString().ToLower() + " " + (_toastDismissing ? "toast-dismissing" : ""));
                builder.OpenComponent<MudBlazor.MudIcon>(68);
                builder.AddComponentParameter(69, "Icon", GetSeverityIcon(_toast.Severity));
                builder.AddComponentParameter(70, "Size", MudBlazor.Size.Small);
                builder.AddComponentParameter(71, "Class", "toast-icon");
                builder.CloseComponent();
                builder.AddMarkupContent(72, " ");
                builder.OpenElement(73, "span");
                builder.AddAttribute(74, "class", "toast-text");
                builder.AddContent(75, _toast.Text);
                builder.CloseElement();
                builder.AddMarkupContent(76, " ");
                builder.OpenComponent<MudBlazor.MudIconButton>(77);
                builder.AddComponentParameter(78, "Icon", CloseIcon);
                builder.AddComponentParameter(79, "Size", MudBlazor.Size.Small);
                // The callback's receiver is StatusBar, not the button, so DismissToast's field
                // changes are rendered without an explicit StateHasChanged.
                builder.AddComponentParameter(80, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissToast));
                builder.AddComponentParameter(81, "Class", "toast-close");
                builder.CloseComponent();
                builder.CloseElement();
            }

            if (_historyOpen)
            {
                // A full-screen fixed backdrop sits just below the panel in z-order, so any click
                // outside the panel hits it and closes the history.
                builder.OpenElement(82, "div");
                builder.AddAttribute(83, "class", "msg-history-backdrop");
                builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleHistory));
                builder.CloseElement();
                builder.AddMarkupContent(85, " ");

                builder.OpenElement(86, "div");
                builder.AddAttribute(87, "class", "msg-history-panel");

                builder.OpenElement(88, "div");
                builder.AddAttribute(89, "class", "msg-history-header");
                builder.AddMarkupContent(90, "<span>Message History</span> ");
                builder.OpenComponent<MudBlazor.MudIconButton>(91);
                builder.AddComponentParameter(92, "Icon", CloseIcon);
                builder.AddComponentParameter(93, "Size", MudBlazor.Size.Small);
                builder.AddComponentParameter(94, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleHistory));
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(95, " ");

                builder.OpenElement(96, "div");
                builder.AddAttribute(97, "class", "msg-history-list");
                // Messages are reversed so the newest appears first. The list is rebuilt on every
                // render while the panel is open.
                foreach (var message in Notifications.Messages.AsEnumerable().Reverse())
                {
                    builder.OpenElement(98, "div");
                    builder.AddAttribute(99, "class", "msg-history-item msg-history-" + message.Severity.ToString().ToLower());
                    builder.OpenComponent<MudBlazor.MudIcon>(100);
                    builder.AddComponentParameter(101, "Icon", GetSeverityIcon(message.Severity));
                    builder.AddComponentParameter(102, "Size", MudBlazor.Size.Small);
                    builder.AddComponentParameter(103, "Class", "msg-history-icon");
                    builder.CloseComponent();
                    builder.AddMarkupContent(104, " ");
                    builder.OpenElement(105, "div");
                    builder.AddAttribute(106, "class", "msg-history-body");
                    builder.OpenElement(107, "div");
                    builder.AddAttribute(108, "class", "msg-history-text");
                    builder.AddContent(109, message.Text);
                    builder.CloseElement();
                    builder.AddMarkupContent(110, " ");
                    builder.OpenElement(111, "div");
                    builder.AddAttribute(112, "class", "msg-history-time");
                    // Only the time of day is shown, so messages from different days with the same
                    // clock time look identical.
                    builder.AddContent(113, message.Timestamp.ToString("HH:mm:ss"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            // The stylesheet is re-emitted as markup on every render. Its class names must stay in
            // step with the strings used above.
            builder.AddMarkupContent(114, StatusBarStyles);
        }

        /// <summary>
        /// Subscribes six event handlers, which Dispose removes in the same set. Each handler that
        /// touches rendering goes through InvokeAsync, so events raised on other threads are
        /// marshalled to the renderer.
        /// </summary>
        protected override void OnInitialized()
        {
            SessionService.SessionChanged += OnSessionChanged;
            GitService.RepositoryChanged += OnGitRepositoryChanged;
            Notifications.MessageAdded += OnMessageAdded;
            LicensingService.StatusChanged += OnLicenseChanged;
            UpdateService.Changed += OnUpdateAvailable;
            // Reachability flip re-renders the Offline indicator.
            Handshake.LicensingUnreachableChanged += OnUnreachableChanged;

            // Exceptions from a refresh go to the error callback and are logged as a warning with
            // the full exception text. They do not reach the event that triggered the refresh.
            _gitRefresher = new SingleFlightRefresher(
                RefreshGitInfoAsync,
                ex => DebugLogService.LogWarning("StatusBar", $"Git info refresh failed: {ex.Message}", ex.ToString()));
            // Initial refresh so a model that is already open shows its branch without waiting for
            // a session or repository event.
            _gitRefresher.Trigger();

            // The returned task is discarded, so initialization doesn't wait for the check. The
            // indicator reads UpdateAvailable on each render.
            UpdateService.CheckAsync();
        }

        private void OnUnreachableChanged() => InvokeAsync(StateHasChanged);

        private void OnUpdateAvailable() => InvokeAsync(StateHasChanged);

        /// <summary>
        /// Delegates opening the downloads page to the native host rather than navigating inside
        /// the app.
        /// </summary>
        private async Task OpenDownloads()
        {
            await NativeAppService.OpenUrlAsync("https://www.app-vendor.example/downloads");
        }

        private void OnLicenseChanged()
        {
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Switches the main UI to the settings activity; shared by the licence item and the
        /// offline badge.
        /// </summary>
        private void OpenLicenseSettings()
        {
            UIState.ShowActivity(Core.Models.ActivityType.Settings);
        }

        private void OnSessionChanged()
        {
            // Session swap → re-query git for the new model/project, then
            // re-render the indicator. Triggered (single-flight) instead of
            // awaited so burst events can't pile up concurrent git queries.
            _gitRefresher?.Trigger();
            // Re-renders immediately, before the refresh completes. The git span reflects the new
            // ActiveModel at once but may show the previous branch until RefreshGitInfoAsync
            // writes the new values.
            InvokeAsync(StateHasChanged);
        }

        private void OnGitRepositoryChanged()
        {
            // No render here; the refresh re-renders itself once the new branch and counts are
            // stored.
            _gitRefresher?.Trigger();
        }

        /// <summary>
        /// Toast update and re-render run together on the renderer. A render therefore never sees a
        /// new Latest without its toast.
        /// </summary>
        private void OnMessageAdded()
        {
            InvokeAsync(() =>
            {
                // Always shows Latest, not the specific message that fired the event. If Latest is
                // null the toast is simply cleared.
                ShowToast(Notifications.Latest);
                StateHasChanged();
            });
        }

        /// <summary>
        /// Cancelling the old token first stops the earlier timer from hiding this toast. Example:
        /// message A at 0 s and B at 3 s; A's timer is cancelled and B stays until about 7.3 s.
        /// </summary>
        private void ShowToast(NotificationMessage? message)
        {
            _toastCts?.Cancel();
            _toastCts = new CancellationTokenSource();
            _toast = message;
            _toastDismissing = false;
            // Fire-and-forget; the task handles its own cancellation, so nothing awaits or
            // observes it.
            _ = AutoDismissToastAsync(_toastCts.Token);
        }

        /// <summary>
        /// Two-stage removal: after 4000 ms it marks the toast dismissing and renders the fade.
        /// After a further 300 ms, matching the 0.3 s toast-fade-out animation, it clears the
        /// toast.
        /// </summary>
        private async Task AutoDismissToastAsync(CancellationToken ct)
        {
            try
            {
                // Cancellation during either delay throws TaskCanceledException, caught below. The
                // toast is then left exactly as the newer ShowToast, DismissToast or Dispose set
                // it.
                await Task.Delay(4000, ct);
                _toastDismissing = true;
                await InvokeAsync(StateHasChanged);
                await Task.Delay(300, ct);
                _toast = null;
                _toastDismissing = false;
                await InvokeAsync(StateHasChanged);
            }
            catch (TaskCanceledException) { }
        }

        /// <summary>
        /// Cancels the pending timer so it can't run its fade and clear steps later, then hides the
        /// toast at once with no fade-out.
        /// </summary>
        private void DismissToast()
        {
            _toastCts?.Cancel();
            _toast = null;
            _toastDismissing = false;
        }

        /// <summary>
        /// Bound to the notification span, the backdrop and the panel's close button, so any of
        /// them opens or closes the panel.
        /// </summary>
        private void ToggleHistory()
        {
            _historyOpen = !_historyOpen;
        }

        /// <summary>
        /// Snapshots the model path, project folder and manual repo path before leaving the calling
        /// thread. The background work then uses one consistent set of inputs.
        /// </summary>
        private async Task RefreshGitInfoAsync()
        {
            var modelPath = SessionService.ActiveModel?.FilePath;
            var projectFolder = ProjectService.ActiveProject?.FolderPath;
            var manualRepo = UIState.ManualGitRepoPath;

            // Repository lookup and branch queries run on the thread pool to keep file-system and
            // git work off the renderer.
            var (branch, ahead, behind) = await Task.Run<(string?, int, int)>(() =>
            {
                // Resolve the repo from whichever source has one — a manual pick wins
                // because it's the one the user explicitly asked for.
                string? repoPath = null;
                if (!string.IsNullOrEmpty(manualRepo))
                    repoPath = GitService.FindRepoRoot(manualRepo);
                else if (!string.IsNullOrEmpty(modelPath))
                    repoPath = GitService.FindRepoRoot(
                        System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(modelPath)));
                else if (!string.IsNullOrEmpty(projectFolder))
                    repoPath = GitService.FindRepoRoot(
                        System.IO.Path.GetFullPath(projectFolder));

                // No repository found yields a null branch and zero counts, which hides the git
                // indicator on the next render.
                if (repoPath == null) return (null, 0, 0);

                // A null branch from GetCurrentBranch also hides the indicator through the
                // IsNullOrEmpty check in BuildRenderTree.
                var b = GitService.GetCurrentBranch(repoPath)?.FriendlyName;
                (int Ahead, int Behind)? status = GitService.GetAheadBehind(repoPath);
                // A null ahead/behind result is shown as zero on both sides, so no badges appear.
                return (b, status?.Ahead ?? 0, status?.Behind ?? 0);
            });

            _gitBranch = branch;
            _gitAhead = ahead;
            _gitBehind = behind;

            // Re-render is marshalled through InvokeAsync because the fields are written after
            // awaiting background work.
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Success, Error and Warning have dedicated icons. Any other severity, such as Info or
        /// Normal, gets the default icon.
        /// </summary>
        private static string GetSeverityIcon(MudBlazor.Severity severity) => severity switch
        {
            MudBlazor.Severity.Success => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>",
            MudBlazor.Severity.Error => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z\"/>",
            MudBlazor.Severity.Warning => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M1 21h22L12 2 1 21zm12-3h-2v-2h2v2zm0-4h-2v-4h2v4z\"/>",
            _ => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-6h2v6zm0-8h-2V7h2v2z\"/>",
        };

        /// <summary>
        /// Detaches the same six handlers added in OnInitialized.
        /// </summary>
        public void Dispose()
        {
            SessionService.SessionChanged -= OnSessionChanged;
            GitService.RepositoryChanged -= OnGitRepositoryChanged;
            Notifications.MessageAdded -= OnMessageAdded;
            LicensingService.StatusChanged -= OnLicenseChanged;
            UpdateService.Changed -= OnUpdateAvailable;
            Handshake.LicensingUnreachableChanged -= OnUnreachableChanged;
            // Cancelling first stops a pending auto-dismiss before the token source is disposed;
            // the cancelled delay then ends quietly in its catch.
            _toastCts?.Cancel();
            _toastCts?.Dispose();
        }

        /// <summary>
        /// Raw string literal emitted by BuildRenderTree. Z-order runs backdrop 9998, history panel
        /// 9999, toast 10000, so a toast stays visible over an open history panel. The 0.3 s fade
        /// duration must match the 300 ms delay in AutoDismissToastAsync.
        /// </summary>
        private const string StatusBarStyles = """
            <style>
                .status-bar-left {
                    display: flex;
                    align-items: center;
                    gap: 16px;
                    flex-shrink: 0;
                }

                .status-bar-right {
                    display: flex;
                    align-items: center;
                    gap: 8px;
                    flex-shrink: 0;
                    margin-left: auto;
                }

                .status-item {
                    display: flex;
                    align-items: center;
                    gap: 4px;
                    white-space: nowrap;
                    color: white;
                    opacity: 0.95;
                }

                .status-license {
                    cursor: pointer;
                    padding: 2px 8px;
                    border-radius: 3px;
                    transition: background 0.2s;
                }

                .status-license:hover {
                    background: rgba(255, 255, 255, 0.15);
                }

                .status-git .git-badge {
                    font-size: 10px;
                    margin-left: 4px;
                    opacity: 0.9;
                }

                .status-update {
                    cursor: pointer;
                    padding: 2px 8px;
                    border-radius: 3px;
                    background: rgba(255, 255, 255, 0.2);
                    font-weight: 600;
                    transition: background 0.2s;
                }

                .status-update:hover {
                    background: rgba(255, 255, 255, 0.32);
                }

                .status-unreachable {
                    cursor: pointer;
                    padding: 2px 8px;
                    border-radius: 3px;
                    background: rgba(var(--mud-palette-warning-rgb), 0.85);
                    color: #fff;
                    font-weight: 600;
                    transition: background 0.2s;
                }

                .status-unreachable:hover {
                    background: rgba(var(--mud-palette-warning-rgb), 1);
                }

                .status-notification {
                    display: flex;
                    align-items: center;
                    gap: 6px;
                    cursor: pointer;
                    padding: 2px 8px;
                    border-radius: 3px;
                    overflow: hidden;
                    min-width: 0;
                    background: rgba(255, 255, 255, 0.15);
                    color: white;
                    transition: background 0.2s;
                }

                .status-notification:hover { 
                    background: rgba(255, 255, 255, 0.25);
                }

                .status-notification-text {
                    overflow: hidden;
                    text-overflow: ellipsis;
                    white-space: nowrap;
                    max-width: 300px;
                }

                .status-notification-success .status-notification-text::before { content: "✓ "; }
                .status-notification-error .status-notification-text::before { content: "✗ "; }
                .status-notification-warning .status-notification-text::before { content: "⚠ "; }


                /* ── Message history panel ── */
                .msg-history-backdrop {
                    position: fixed;
                    inset: 0;
                    z-index: 9998;
                }

                .msg-history-panel {
                    position: fixed;
                    bottom: 28px;
                    right: 8px;
                    width: 420px;
                    max-height: 320px;
                    z-index: 9999;
                    background: var(--mud-palette-surface);
                    color: var(--mud-palette-text-primary); /* see .toast-popup — inherits white otherwise */
                    border: 1px solid var(--mud-palette-lines-default);
                    border-radius: 6px;
                    box-shadow: 0 -4px 16px rgba(0,0,0,0.3);
                    display: flex;
                    flex-direction: column;
                    overflow: hidden;
                }

                .msg-history-header {
                    display: flex;
                    align-items: center;
                    justify-content: space-between;
                    padding: 6px 10px;
                    font-size: 12px;
                    font-weight: 600;
                    border-bottom: 1px solid var(--mud-palette-lines-default);
                    flex-shrink: 0;
                }

                .msg-history-list {
                    overflow-y: auto;
                    flex: 1;
                }

                .msg-history-item {
                    display: flex;
                    align-items: flex-start;
                    gap: 8px;
                    padding: 5px 10px;
                    font-size: 12px;
                    border-bottom: 1px solid var(--mud-palette-lines-default);
                }

                .msg-history-item:last-child { border-bottom: none; }

                .msg-history-icon { flex-shrink: 0; margin-top: 1px; }

                .msg-history-body { flex: 1; min-width: 0; }

                .msg-history-text {
                    word-break: break-word;
                    line-height: 1.4;
                }

                .msg-history-time {
                    font-size: 10px;
                    opacity: 0.5;
                    margin-top: 1px;
                }

                .msg-history-success .msg-history-icon { color: var(--mud-palette-success); }
                .msg-history-error   .msg-history-icon { color: var(--mud-palette-error); }
                .msg-history-warning .msg-history-icon { color: var(--mud-palette-warning); }
                .msg-history-info    .msg-history-icon,
                .msg-history-normal  .msg-history-icon { color: var(--mud-palette-info); }

                /* ── Toast popup ── */
                .toast-popup {
                    position: fixed;
                    bottom: 30px;
                    right: 12px;
                    z-index: 10000;
                    display: flex;
                    align-items: center;
                    gap: 8px;
                    padding: 8px 12px;
                    border-radius: 6px;
                    font-size: 12px;
                    background: var(--mud-palette-surface);
                    /* Re-establish theme text color: the toast is a DOM child of the status bar (white
                       text on accent), so without this it inherited white — invisible in light mode. */
                    color: var(--mud-palette-text-primary);
                    border: 1px solid var(--mud-palette-lines-default);
                    box-shadow: 0 -2px 12px rgba(0, 0, 0, 0.25);
                    animation: toast-slide-in 0.25s ease-out;
                    max-width: 400px;
                }

                .toast-dismissing {
                    animation: toast-fade-out 0.3s ease-in forwards;
                }

                .toast-icon { flex-shrink: 0; }
                .toast-text { flex: 1; min-width: 0; word-break: break-word; line-height: 1.4; }
                .toast-close { flex-shrink: 0; opacity: 0.6; }
                .toast-close:hover { opacity: 1; }

                .toast-success .toast-icon { color: var(--mud-palette-success); }
                .toast-error   .toast-icon { color: var(--mud-palette-error); }
                .toast-warning .toast-icon { color: var(--mud-palette-warning); }
                .toast-info    .toast-icon,
                .toast-normal  .toast-icon { color: var(--mud-palette-info); }

                .toast-error { border-left: 3px solid var(--mud-palette-error); }
                .toast-warning { border-left: 3px solid var(--mud-palette-warning); }
                .toast-success { border-left: 3px solid var(--mud-palette-success); }

                @keyframes toast-slide-in {
                    from { transform: translateY(20px); opacity: 0; }
                    to   { transform: translateY(0); opacity: 1; }
                }

                @keyframes toast-fade-out {
                    from { opacity: 1; }
                    to   { opacity: 0; transform: translateY(10px); }
                }
            </style>
            """;
    }
}
