/*
 * Pulls a deployed model from a chosen environment, diffs it file by file in TMDL form against the
 * session's local model, and lets the user pick which files to take. OnInitialized fills the
 * environment list, then FetchRemoteAsync loads the remote Database over Fabric or XMLA and seeds
 * the diff list with every file selected. The remote database, diff list and selection set are
 * shared state that BackToEnvironments resets. AcceptRemote closes the dialog with either the
 * remote database or a per-file merge as its result. RenderDiffContent draws the two side-by-side
 * panes for one file.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AnalysisServices.Tabular;
using MudBlazor;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components.Dialogs;

public partial class SyncFromRemoteDialog : ComponentBase
{
    [Inject] private DebugLogService DebugLogService { get; set; } = null!;
    [Inject] private NotificationService Notifications { get; set; } = null!;
    [Inject] private IModelDiffService DiffService { get; set; } = null!;
    [Inject] private IDeploymentService DeploymentService { get; set; } = null!;
    [Inject] private IImportService ImportService { get; set; } = null!;
    [Inject] private ModelSessionService SessionService { get; set; } = null!;
    [Inject] private IEnvironmentService EnvironmentService { get; set; } = null!;
    /// <summary>
    /// The cascaded dialog instance; AcceptRemote closes it with an Ok result and Cancel closes it
    /// without one.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    private Guid? _selectedEnvironmentId;
    /// <summary>
    /// The environment set's active profile, kept apart from the user's current choice in
    /// _selectedEnvironmentId.
    /// </summary>
    private Guid? _activeEnvironmentId;
    private List<EnvironmentProfile> _environments = [];
    private EnvironmentProfile? _selectedEnvironment;
    private bool _isFetching;
    private string? _fetchError;
    private string _fetchStatus = "";

    // Diff state
    private bool _hasFetched;
    private Database? _remoteDatabase;
    private List<ModelFileDiff> _diffs = [];
    /// <summary>
    /// File names are compared case-insensitively, matching how the selection is seeded from
    /// ModelFileDiff.FileName during a fetch.
    /// </summary>
    private HashSet<string> _selectedFiles = new(StringComparer.OrdinalIgnoreCase);
    private string? _applyError;
    private int _selectedFileIndex;

    /// <summary>
    /// True only when there are diffs and the selection count equals the diff count. For example, 3
    /// diffs with 3 selected gives true, and 0 diffs always gives false.
    /// </summary>
    private bool AllSelected => _diffs.Count > 0 && _selectedFiles.Count == _diffs.Count;

    /// <summary>
    /// Fetching needs an environment with a publish target and no fetch already running.
    /// </summary>
    private bool CanFetch => _selectedEnvironment?.PublishTarget != null && !_isFetching;

    protected override void OnInitialized()
    {
        // With no active model the environment list stays empty and nothing is preselected.
        if (SessionService.ActiveModel == null)
            return;

        var envSet = EnvironmentService.GetEnvironments(SessionService.ActiveModel);
        if (envSet != null)
        {
            _environments = envSet.Profiles;
            _activeEnvironmentId = envSet.ActiveProfileId;

            if (_activeEnvironmentId != null)
            {
                _selectedEnvironmentId = _activeEnvironmentId;
                // FirstOrDefault can return null if the active id is not in the profile list,
                // which leaves CanFetch false.
                _selectedEnvironment = _environments.FirstOrDefault(e => e.Id == _activeEnvironmentId);
            }
            else if (_environments.Count > 0)
            {
                // With no active profile, the first profile is preselected.
                _selectedEnvironmentId = _environments[0].Id;
                _selectedEnvironment = _environments[0];
            }
        }
    }

    private void SelectEnvironment(EnvironmentProfile env)
    {
        // Profiles without a publish target cannot be selected, so the click is ignored.
        if (env.PublishTarget == null)
            return;

        _selectedEnvironmentId = env.Id;
        _selectedEnvironment = env;
        _fetchError = null;
    }

    private async Task FetchRemoteAsync()
    {
        // A second guard, because the fetch also needs a loaded local TOM database to diff
        // against.
        if (_selectedEnvironment?.PublishTarget == null || SessionService.ActiveModel?.TomModel == null)
            return;

        _isFetching = true;
        _fetchError = null;
        _fetchStatus = "Connecting...";
        // Renders before the first await so the busy state and "Connecting..." appear straight
        // away.
        StateHasChanged();

        try
        {
            var publishTarget = _selectedEnvironment.PublishTarget;

            // Status reports may arrive outside the renderer's context, so the re-render goes
            // through InvokeAsync.
            var progress = new Progress<string>(status =>
            {
                _fetchStatus = status;
                InvokeAsync(StateHasChanged);
            });

            Database remoteDatabase;

            // Power BI Service targets are resolved by workspace and model ids, and all other
            // targets are read over XMLA by server URL and database name.
            if (publishTarget.WorkspaceType == WorkspaceType.PowerBIService)
            {
                remoteDatabase = await FetchFromFabricAsync(publishTarget, progress);
            }
            else
            {
                remoteDatabase = await ImportService.FetchFromXmlaAsync(
                    publishTarget.ServerUrl,
                    GetTargetDatabaseName(),
                    progress);
            }

            _remoteDatabase = remoteDatabase;

            // Role members are pulled separately for Fabric-published models.
            if (publishTarget.WorkspaceType == WorkspaceType.PowerBIService
                && (_remoteDatabase.Model?.Roles.Count ?? 0) > 0)
            {
                // A failure here is logged and swallowed, so the diff still runs on a model whose
                // roles lack members.
                try
                {
                    await DeploymentService.PullRoleMembersAsync(
                        _remoteDatabase.Model,
                        publishTarget.ServerUrl,
                        GetTargetDatabaseName(),
                        progress);
                }
                catch (Exception pullEx)
                {
                    DebugLogService.LogError("SyncFromRemote", $"Pulling role members failed (continuing without them): {pullEx.Message}", pullEx.ToString());
                }
            }

            // Compute diff; seed every file as selected by default.
            _fetchStatus = "Comparing models...";
            StateHasChanged();

            var localDatabase = SessionService.ActiveModel.TomModel!;
            // One diff entry per TMDL file, and every file starts out selected.
            _diffs = DiffService.DiffAsTmdl(localDatabase, _remoteDatabase);
            _selectedFiles = _diffs.Select(d => d.FileName).ToHashSet(StringComparer.OrdinalIgnoreCase);
            _applyError = null;
            // Each fetch resets the apply error and the highlighted file to start fresh.
            _selectedFileIndex = 0;
            _hasFetched = true;
        }
        catch (Exception ex)
        {
            // On failure _hasFetched stays unchanged and the message is shown as the fetch error.
            DebugLogService.LogError("SyncFromRemote", $"Fetch failed: {ex.Message}", ex.ToString());
            _fetchError = ex.Message;
        }
        finally
        {
            // The finally block clears the busy flag on both success and failure.
            _isFetching = false;
            StateHasChanged();
        }
    }

    private async Task<Database> FetchFromFabricAsync(
        PublishTargetConfig publishTarget,
        IProgress<string> progress)
    {
        // Everything after "myorg/" is taken as the workspace name. For example,
        // ".../myorg/Sales%20Team/" yields "Sales%20Team/", which becomes "Sales Team" after
        // trimming and unescaping.
        var match = Regex.Match(
            publishTarget.ServerUrl,
            @"powerbi://api\.powerbi\.com/v1\.0/myorg/(.+)",
            RegexOptions.IgnoreCase);

        if (!match.Success)
            throw new InvalidOperationException(
                $"Cannot extract workspace name from URL: {publishTarget.ServerUrl}");

        var workspaceName = Uri.UnescapeDataString(match.Groups[1].Value.TrimEnd('/'));

        progress.Report($"Resolving workspace '{workspaceName}'...");

        // The first workspace whose name matches case-insensitively wins, and no match throws,
        // which FetchRemoteAsync reports as a fetch error.
        var workspaces = await DeploymentService.GetWorkspacesAsync();
        var workspace = workspaces.FirstOrDefault(w =>
            w.Name.Equals(workspaceName, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"Workspace '{workspaceName}' not found.");

        var targetDbName = GetTargetDatabaseName();

        progress.Report($"Finding model '{targetDbName}'...");
        var fabricModels = await ImportService.ListFabricModelsAsync(workspace.Id);
        // The model is looked up by the same target name used for XMLA, again case-insensitively.
        var fabricModel = fabricModels.FirstOrDefault(m =>
            m.Name.Equals(targetDbName, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException(
                $"Model '{targetDbName}' not found in workspace '{workspaceName}'.");

        // The listed model's own Name is passed on, not the possibly differently cased target
        // name.
        return await ImportService.FetchFromFabricAsync(
            workspace.Id, fabricModel.Id, fabricModel.Name, progress);
    }

    // ── Diff interactions ──

    private void ToggleFile(string fileName, bool selected)
    {
        // Any change to the selection clears a stale apply error.
        if (selected) _selectedFiles.Add(fileName);
        else _selectedFiles.Remove(fileName);
        _applyError = null;
    }

    private void ToggleSelectAll(bool selectAll)
    {
        // Select all rebuilds the set from the current diffs instead of adding to it, so no names
        // outside the diff list remain.
        if (selectAll)
            _selectedFiles = _diffs.Select(d => d.FileName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        else
            _selectedFiles.Clear();

        _applyError = null;
    }

    private void BackToEnvironments()
    {
        // Returns to the environment list and drops fetched data but keeps the chosen environment.
        // Clear empties the existing list and set in place.
        _hasFetched = false;
        _remoteDatabase = null;
        _diffs.Clear();
        _selectedFiles.Clear();
        _applyError = null;
        _fetchError = null;
    }

    private void AcceptRemote()
    {
        // Nothing happens until a fetch has succeeded and a local model is loaded.
        if (_remoteDatabase == null || SessionService.ActiveModel?.TomModel == null)
            return;

        try
        {
            // Every file selected means the remote model replaces the local one
            // wholesale — use remote untouched. A partial selection merges the
            // remote definition into the local model per-file.
            var merged = _selectedFiles.Count == _diffs.Count
                ? _remoteDatabase
                : DiffService.BuildMergedModel(
                    SessionService.ActiveModel.TomModel,
                    _remoteDatabase,
                    _selectedFiles.ToList());
            // The result carries the chosen Database, either the remote one or the merge.
            // Selecting nothing while diffs exist still calls BuildMergedModel, with an empty
            // list.
            MudDialog.Close(DialogResult.Ok(merged));
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("SyncFromRemote", $"Merge of selected changes failed: {ex.Message}", ex.ToString());
            // On a merge failure the dialog stays open and shows this message.
            _applyError = "The selected changes can't be applied together — they reference " +
                          "model objects you didn't include (for example, adding or removing a " +
                          "table without also selecting the model file that lists it). Include " +
                          "the related files, or use Select all.";
        }
    }

    private void Cancel() => MudDialog.Cancel();

    private string GetTargetDatabaseName()
    {
        // A non-blank TargetDatabaseName on the publish target wins. Otherwise the name falls back
        // to the local TOM model name, then the session display name, then "Unknown".
        if (!string.IsNullOrWhiteSpace(_selectedEnvironment?.PublishTarget?.TargetDatabaseName))
            return _selectedEnvironment.PublishTarget.TargetDatabaseName;

        return SessionService.ActiveModel?.TomModel?.Model?.Name
            ?? SessionService.ActiveModel?.DisplayName
            ?? "Unknown";
    }

    /// <summary>
    /// Maps a profile color name to a CSS class, and any unknown name falls back to the blue class.
    /// </summary>
    private static string GetColorClass(string color) => color switch
    {
        "Blue" => "env-blue",
        "Green" => "env-green",
        "Orange" => "env-orange",
        "Red" => "env-red",
        "Purple" => "env-purple",
        _ => "env-blue"
    };

    /// <summary>
    /// Returns inner SVG markup for the change icon, with a separate fallback shape for any other
    /// change type.
    /// </summary>
    private static string GetChangeIcon(DiffChangeType changeType) => changeType switch
    {
        DiffChangeType.Added => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>",
        DiffChangeType.Deleted => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13H5v-2h14v2z\"/>",
        DiffChangeType.Modified => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>",
        _ => "<g><rect fill=\"none\" fill-rule=\"evenodd\" height=\"24\" width=\"24\"/><rect fill-rule=\"evenodd\" height=\"2\" width=\"16\" x=\"4\" y=\"11\"/></g>"
    };

    /// <summary>
    /// Maps the change type to a MudBlazor color, with Default for any other type.
    /// </summary>
    private static Color GetChangeColor(DiffChangeType changeType) => changeType switch
    {
        DiffChangeType.Added => Color.Success,
        DiffChangeType.Deleted => Color.Error,
        DiffChangeType.Modified => Color.Warning,
        _ => Color.Default
    };

    private RenderFragment RenderDiffContent(ModelFileDiff diff) => builder =>
    {
        // Content is split on '\n' only, so an empty string gives one empty line.
        var localLines = diff.LocalContent.Split('\n');
        var remoteLines = diff.RemoteContent.Split('\n');
        // Both panes render maxLines rows so they line up. If local has 3 lines and remote has 5,
        // the local pane gets 2 trailing empty rows.
        var maxLines = Math.Max(localLines.Length, remoteLines.Length);

        // Two vertical panes: Local | Remote
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "diff-panes");

        // Local pane
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "diff-pane");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "diff-pane-header");
        builder.OpenComponent<MudText>(6);
        builder.AddComponentParameter(7, "Typo", Typo.caption);
        builder.AddComponentParameter(8, "Color", Color.Secondary);
        // Sequence numbers are fixed per call site. The loops reuse the same numbers for every
        // row, and rows are matched by order.
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(child => child.AddContent(10, "Local")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(11, "pre");
        builder.AddAttribute(12, "class", "diff-pre");
        for (int i = 0; i < maxLines; i++)
        {
            var localLine = i < localLines.Length ? localLines[i] : "";
            var remoteLine = i < remoteLines.Length ? remoteLines[i] : "";
            // isLocal is true, so a differing line gets the removed style on this side.
            var cssClass = GetLineCssClass(localLine, remoteLine, diff.ChangeType, true, i, localLines.Length, remoteLines.Length);
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", cssClass);
            builder.AddContent(15, localLine);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Remote pane
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "diff-pane");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "diff-pane-header");
        builder.OpenComponent<MudText>(20);
        builder.AddComponentParameter(21, "Typo", Typo.caption);
        builder.AddComponentParameter(22, "Color", Color.Secondary);
        builder.AddAttribute(23, "ChildContent", (RenderFragment)(child => child.AddContent(24, "Remote")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(25, "pre");
        builder.AddAttribute(26, "class", "diff-pre");
        for (int i = 0; i < maxLines; i++)
        {
            var localLine = i < localLines.Length ? localLines[i] : "";
            var remoteLine = i < remoteLines.Length ? remoteLines[i] : "";
            // The same comparison with isLocal false, so a differing line gets the added style on
            // this side.
            var cssClass = GetLineCssClass(localLine, remoteLine, diff.ChangeType, false, i, localLines.Length, remoteLines.Length);
            builder.OpenElement(27, "span");
            builder.AddAttribute(28, "class", cssClass);
            builder.AddContent(29, remoteLine);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    };

    /// <summary>
    /// Picks the CSS class for one row of one pane from the file's change type and a line-by-line
    /// comparison.
    /// </summary>
    private static string GetLineCssClass(
        string localLine, string remoteLine,
        DiffChangeType changeType, bool isLocal,
        int lineIndex, int localCount, int remoteCount)
    {
        if (changeType == DiffChangeType.Added)
        {
            // New file: all lines green on remote side, ghost on local side
            return isLocal ? "diff-line" : "diff-line diff-added";
        }

        // Whole-file cases ignore line content entirely.
        if (changeType == DiffChangeType.Deleted)
        {
            // Deleted file: all lines red on local side, ghost on remote side
            return isLocal ? "diff-line diff-removed" : "diff-line";
        }

        // Modified or Unchanged — compare line content
        if (isLocal && lineIndex >= localCount) return "diff-line";   // ghost (local shorter)
        if (!isLocal && lineIndex >= remoteCount) return "diff-line";  // ghost (remote shorter)

        // Lines are compared by index, not aligned, so one inserted line shifts and flags every
        // later pair.
        if (localLine != remoteLine)
            return isLocal ? "diff-line diff-removed" : "diff-line diff-added";

        return "diff-line";
    }
}
